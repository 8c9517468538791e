/*
 * Sealed script error for an argument whose runtime type no check handles; callers in this
 * document put the type name in the hint.
 */
namespace ScriptEngine.ValidationErrors
{
    public sealed class UnhandledTypeException : ScriptValidationException
    {
        public UnhandledTypeException(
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
