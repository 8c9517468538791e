/*
 * Script error for an argument of the wrong type, such as a number given for a bool; every
 * argument goes unchanged to the base.
 */
namespace ScriptEngine.ValidationErrors
{
    public class ParameterTypeException : ScriptValidationException
    {
        public ParameterTypeException(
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
