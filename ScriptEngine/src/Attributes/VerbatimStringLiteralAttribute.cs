using System;

namespace ScriptEngine.Attributes
{
    /// <summary>
    /// Attribute, which describes what parameter in command is a literal string. It converts an argument
    /// to quoted, with escape-slashes string.
    /// </summary>
    public class VerbatimStringLiteralAttribute : CommandParameterAttribute
    {
        public VerbatimStringLiteralAttribute(string parameterName) : base(parameterName)
        {
        }

        public override void Check<T>(params T[] value)
        {
            if (value.Length != 1)
            {
                throw new Exception(Common.Str.Get("WrongParamsCount_ExceptionMessage") + value.Length);
            }

            // Only the type is checked; the text content is not inspected. The reported type name
            // is that of the array, not of the element.
            if (!(value[0] is string))
            {
                throw new ValidationErrors.UnhandledTypeException(Common.Str.Get("TypeUnhandled_ExceptionMessage"), 0, 0, value.GetType().FullName, null);
            }
        }

        /// <summary>
        /// Applied after parsing to turn the argument into a quoted, escaped literal.
        /// </summary>
        public string Transform(string parsedString)
        {
            return ScriptParser.ToStringLiteral(parsedString);
        }

        public override string Validate(object parsedValue)
        {
            // Always passes, since the type check in Check covers this attribute.
            return string.Empty;
        }
    }
}
