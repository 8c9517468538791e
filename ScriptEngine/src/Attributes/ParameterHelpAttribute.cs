/*
 * Attaches localized help text to a method parameter. The constructor resolves the resource key
 * through Str.TryGet and throws ArgumentNullException when no text is found. The attribute also
 * records whether the parameter is optional.
 */
using System;
using Common;

namespace ScriptEngine.Attributes
{
    /// <summary>
    ///     This attribute is used to mark command parameters with help string
    /// </summary>
    /// <remarks>
    /// <para>This attribute could be applied only to method's parameters</para>
    /// </remarks>
    [AttributeUsage(System.AttributeTargets.Parameter, AllowMultiple = false)]
    public class ParameterHelpAttribute : Attribute
    {
        public ParameterHelpAttribute(string help)
        {
            Help = Str.TryGet(help);
            if (string.IsNullOrEmpty(Help))
            {
                throw new ArgumentNullException("ScriptEngine.ParameterHelpAttribute: Common.StringConstants.xaml: resource with key " + help + " was not found");
            }
            Optional = false;
        }

        public ParameterHelpAttribute(string optional, string help)
        {
            Help = Str.TryGet(help);
            if (string.IsNullOrEmpty(Help))
            {
                throw new ArgumentNullException("ScriptEngine.ParameterHelpAttribute: Common.StringConstants.xaml: resource with key " + help + " was not found");
            }
            // A first argument that starts with O or o marks the parameter optional, for example
            // "Optional" or "opt"; any other value, such as "Required", leaves it false.
            Optional = optional.StartsWith("O", StringComparison.InvariantCultureIgnoreCase);
        }

        public bool Optional { get; private set; }

        public string Help { get; private set; }

        /// <summary>
        /// Returns a copy of the help text with every @ character removed.
        /// </summary>
        public string MethodsBoxHelp => Help.Replace("@", "");

        public override string ToString()
        {
            return Help;
        }

    }
}
