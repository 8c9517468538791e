/*
 * Sealed ScriptValidationException subtype that adds no state; every argument, including the
 * optional marker, goes unchanged to the base.
 */
namespace ScriptEngine.ValidationErrors
{
    public sealed class UnknownVariableException : ScriptValidationException
    {
        public UnknownVariableException(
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
