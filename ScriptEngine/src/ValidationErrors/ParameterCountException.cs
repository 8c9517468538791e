/*
 * Script error for a command given too many or too few arguments; every argument goes unchanged to
 * the base.
 */
namespace ScriptEngine.ValidationErrors
{
    public class ParameterCountException : ScriptValidationException
    {
        public ParameterCountException(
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
