/*
 * Sealed script error for an unknown or misspelled command name; every argument goes unchanged to
 * the base, with the marker optional.
 */
namespace ScriptEngine.ValidationErrors
{
    public sealed class CommandNameException : ScriptValidationException
    {
        public CommandNameException(
            string message,
            int line,
            int position,
            string hint,
            string marker = null)
            : base(message, line, position, hint, marker)
        {

        }
    }
}
