/*
 * Script error thrown by CompareAttribute when two parameters break their relation or their
 * difference limit.
 */
namespace ScriptEngine.ValidationErrors
{
    public class ParametersCompareException : ScriptValidationException
    {
        public ParametersCompareException(string message, int line, int position, string hint, string marker = null)
            : base(message, line, position, hint, marker)
        {

        }
    }
}
