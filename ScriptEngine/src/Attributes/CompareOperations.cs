/*
 * Defines five named comparison operations, numbered zero through four by default.
 */
namespace ScriptEngine.Attributes
{
    public enum CompareOperations
    {
        More,
        Less,
        Equal,
        MoreOrEqual,
        LessOrEqual
    }
}
