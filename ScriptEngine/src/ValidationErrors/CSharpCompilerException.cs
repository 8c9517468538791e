/*
 * Script error for C# compilation failures; its constructor always passes a null marker.
 */
namespace ScriptEngine.ValidationErrors
{
    public class CSharpCompilerException : ScriptValidationException
    {
        public CSharpCompilerException(string message, int line, int position, string hint) : base(message, line, position, hint, null)
        {
        }
    }
}
