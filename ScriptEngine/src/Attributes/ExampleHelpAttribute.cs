/*
 * Attaches localized example text to a script command method or field, resolving the key through
 * Str.TryGet; at most one may be applied per member.
 */
using System;
using Common;

namespace ScriptEngine.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Field, AllowMultiple = false)]
    public class ExampleHelpAttribute : Attribute
    {
        public ExampleHelpAttribute(string help)
        {
            this.Help = Str.TryGet(help);

            // A missing resource fails at construction, with the key in the message.
            if (string.IsNullOrEmpty(this.Help))
            {
                throw new ArgumentNullException(
                    string.Format("ScriptEngine.ExampleHelpAttribute: Common.StringConstants.xaml: resource with key {0} was not found", help)
                );
            }
        }

        public string Help { get; private set; }


        public override string ToString()
        {
            return this.Help;
        }
    }
}
