/*
 * Script error for an argument value that breaks a constraint, thrown by the length, range, hex
 * and allowed-value attributes.
 */
namespace ScriptEngine.ValidationErrors
{
    public class ParameterValueException : ScriptValidationException
    {
        public ParameterValueException(
            string message,
            int line,
            int position,
            string hint,
            string marker = null) :
                base(message, line, position, hint, marker)
        {

        }
    }
}
