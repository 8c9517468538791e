/*
 * Attaches localized help text to a script command method or field. The constructor resolves the
 * given resource key through Str.TryGet and reuses the same text as the tool tip.
 */
using System;
using Common;

namespace ScriptEngine.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Field)]
    public class CommandHelpAttribute : Attribute
    {
        public CommandHelpAttribute(string help)
        {
            this.Help = Str.TryGet(help);
            this.ToolTip = this.Help;

            // A key with no resource fails at construction, and the exception message names the
            // key.
            if (string.IsNullOrEmpty(this.Help))
            {
                throw new ArgumentNullException(
                    string.Format("ScriptEngine.CommandHelpAttribute: Common.StringConstants.xaml: resource with key {0} was not found", help)
                );
            }
        }

        public string Help { get; }
        public string ToolTip { get; }

        public override string ToString()
        {
            return this.Help;
        }
    }
}
