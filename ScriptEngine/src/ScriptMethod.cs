/*
 * Turns a method name, its parameter values and return type, fixed at construction, into one line
 * of SpellCaster3 call code via Code. Code formats each parameter by its runtime type, prefixes
 * strings that name a given field with the type text, joins them with commas, and can put an
 * assignment or declaration of the return value in front.
 */
using System;
using System.Collections.Generic;

namespace ScriptEngine;

/// <summary>
///     Represents a method name and its parameters.
/// </summary>
public sealed class ScriptMethod
{
    private readonly string __RetType;
    private readonly string __Name;
    private readonly object[] __Parameters;

    /// <summary>
    ///     Constructor. Takes the name of the method and a list of parameters
    /// </summary>
    public ScriptMethod(string name, object[] parameters, string retType)
    {
        // A null retType is allowed; Code then emits no assignment.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException(nameof(name));

        __Name = name;
        __Parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
        __RetType = retType;
    }

    /// <summary>
    ///     Returns the method name
    /// </summary>
    public string Name
    {
        get => __Name;
    }

    /// <summary>
    ///     Returns the method's parameter list
    /// </summary>
    public object[] Parameters
    {
        get => __Parameters;
    }

    /// <summary>
    ///     Generates a method line to be run in SpellCaster3 with the set parameters.
    /// </summary>
    public string Code(string type, List<string> fields, bool declareVal, string retValName)
    {
        if (fields == null)
            fields = new List<string>();

        var paramList = "";
        for (var i = 0; i < __Parameters.Length; i++)
            if (__Parameters[i] is bool)
            {
                // Lowering turns "True"/"False" into true/false.
                paramList += ", " + __Parameters[i].ToString().ToLowerInvariant();
            }
            else if (__Parameters[i] is long)
            {
                // Longs get an L suffix, e.g. 5 becomes 5L.
                paramList += ", " + __Parameters[i] + "L";
            }
            else
            {
                var param = __Parameters[i].ToString();

                // The first matching field wins; in the exact-match branch the field must equal
                // the upper-cased parameter.
                foreach (var field in fields)
                    if (param.StartsWith(field + ".", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Example: type "r.", field "RES", parameter "res.Ok()" gives "ok()", then
                        // "OK()", so the parameter becomes "r.RES.OK()".
                        var funcName = param.Substring(field.Length + 1).ToLower();

                        // A bare "RES." has nothing after the dot, so the next field is tried.
                        if (string.IsNullOrWhiteSpace(funcName))
                            continue;

                        var funcNameSanitized = funcName == "ok()" ? "OK()" : ScriptParser.FirstCharToUpper(funcName);

                        param = type + field + "." + funcNameSanitized;
                        break;
                    }
                    else if (field == param.ToUpperInvariant())
                    {
                        param = type + field;
                        break;
                    }

                paramList += ", " + param;
            }

        // Drops the ", " put before the first parameter.
        paramList = paramList.TrimStart(',').Trim();

        // Example: retType "long", retValName "n", declareVal true, type "r.", name "Count" give
        // "long n = r.Count();".
        if (string.IsNullOrWhiteSpace(retValName) || __RetType == null)
            retValName = "";
        else if (declareVal)
            retValName = $"{__RetType} {retValName} = ";
        else
            retValName = $"{retValName} = ";

        return $"{retValName}{type + __Name}({paramList});";
    }
}
