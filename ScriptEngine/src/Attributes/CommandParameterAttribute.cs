/*
 * Abstract base for parameter constraints that both throw from Check and report through Validate;
 * the subclasses in this document return an empty string from Validate when the value passes.
 */
using Common;

namespace ScriptEngine.Attributes
{
    public abstract class CommandParameterAttribute : ScriptCommandAttribute, IParameterValidator
    {
        public static string ParameterParseError
        {
            get { return Str.Get("Val_NotSuiteConstraint_ExceptionMessage"); }
        }

        public CommandParameterAttribute(string parameterName) : base(parameterName)
        {

        }

        public abstract string Validate(object parsedValue);
    }
}
