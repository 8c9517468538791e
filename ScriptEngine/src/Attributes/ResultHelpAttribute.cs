using System;
using Common;

namespace ScriptEngine.Attributes
{
    /// <summary>
    ///     This attribute is used to mark command results with help string. 
    /// </summary>
    /// <remarks>
    /// <para>This attribute could be applied only to methods</para>
    /// </remarks>
    [AttributeUsage(System.AttributeTargets.Method, AllowMultiple = false)]
    public class ResultHelpAttribute : Attribute
    {
        public ResultHelpAttribute(string help)
        {
            // The argument is a resource key, and the resolved text is stored; an empty resolution
            // is treated as a missing resource.
            Help = Str.TryGet(help);
            if (string.IsNullOrEmpty(Help))
            {
                throw new ArgumentNullException("ScriptEngine.ResultHelpAttribute: Common.StringConstants.xaml: resource with key " + help + " was not found");
            }
        }

        public string Help { get; private set; }

        public override string ToString()
        {
            // Returning the resolved help lets the attribute be shown directly in lists or string
            // formatting.
            return Help;
        }
    }
}
