/*
 * Rejects a command parameter that is not a non-empty string. CheckInternal holds the rule: Check
 * throws a ParameterValueException when its single argument fails, and Validate returns an empty
 * string on success or the localized empty-value message, which is the same text that
 * ParameterEmptyError exposes.
 */
using Common;
using ScriptEngine.ValidationErrors;
using System;

namespace ScriptEngine.Attributes
{
    /// <summary>
    /// Attribute, which describes what parameter can't be null or empty.
    /// </summary>
    public class NotEmptyString : CommandParameterAttribute
    {
        public NotEmptyString(string parameterName) : base(parameterName)
        {
        }

        public static string ParameterEmptyError => Str.Get("Val_NotSuiteConstraint_ExceptionEmpty");

        private ParameterValueException CreateParameterValueException<T>(T[] value) => CreateParameterValueException(value, "Val_NotSuiteConstraint_ExceptionEmpty");

        private bool CheckInternal(object value)
        {
            // A value that is not a string becomes null here and is therefore rejected.
            var text = value as string;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // A quoted empty literal counts as empty: "" (length 2) and a lone " (length 1) both
            // fail, while "a" with its quotes (length 3) passes.
            if (text.StartsWith("\"") && text.EndsWith("\"") && text.Length <= 2)
            {
                return false;
            }

            return true;
        }

        public override void Check<T>(params T[] value)
        {
            if (value.Length != 1)
            {
                throw new Exception(Common.Str.Get("WrongParamsCount_ExceptionMessage") + value.Length);
            }

            if (CheckInternal(value[0]))
            {
                return;
            }

            throw CreateParameterValueException(value);
        }

        public override string Validate(object parsedValue)
        {
            if (CheckInternal(parsedValue))
            {
                return String.Empty;
            }

            return Common.Str.Get("Val_NotSuiteConstraint_ExceptionEmpty");
        }
    }
}
