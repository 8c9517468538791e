/*
 * Limits the length of a string parameter to the integer Value and rejects a bare quote inside the
 * text. Quoted script text that arrives as a string array, and the text given to Validate, may use
 * two extra characters for the surrounding quotes. A plain string gets no such allowance.
 */
using System;
using Common;

namespace ScriptEngine.Attributes
{
    public class MaxLengthAttribute : CommandParameterAttribute
    {
        public MaxLengthAttribute(string parameterName, int value) : base(parameterName)
        {
            Value = value;
        }

        void ThrowTooLongException<T>(T[] value)
        {
            throw new ValidationErrors.ParameterValueException(
            Str.Get("StringTooLong_ExceptionMessage", ParameterName, Value), 0, 0, "", value[0]?.ToString());
        }
        public override void Check<T>(params T[] value)
        {
            if (value.Length != 1)
            {
                throw new Exception(Str.Get("WrongParamsCount_ExceptionMessage") + value.Length);
            }

            {
                var argument = value[0];

                string[] quotedText = argument as string[];

                if (quotedText != null)
                {
                    // Each escaped quote is counted as one character, because its two characters
                    // are replaced with a single space.
                    string countedText = quotedText[0].Replace("\\\"", " ");

                    // Outer quotes are trimmed before the search, so any quote left is an
                    // unescaped one inside the text. If the text began with one quote, pos + 1 is
                    // that quote's index in countedText.
                    int pos = countedText.Trim('\"').IndexOf('\"');

                    if (pos >= 0)
                    {
                        throw new ValidationErrors.ParameterValueException(
                            Str.Get("WrongCharacter_ExceptionMessage"),
                            0, pos + 1, "");
                    }

                    // The +2 covers the outer quotes. With Value 5, a quoted hello is 7 characters
                    // and passes, while a quoted hello! is 8 and throws.
                    if (countedText.Length > (int)Value + 2)
                    {
                        ThrowTooLongException(value);
                    }

                    return;
                }

                if (argument is string)
                {
                    // A plain string is held to Value itself, with no allowance for quotes.
                    if (argument.ToString().Replace("\\\"", " ").Length > (int)Value)
                    {
                        ThrowTooLongException(value);
                    }

                    return;
                }
            }

            // A byte[] argument reaches here.
            // The hint names the array type of value, not the element's type.
            throw new ValidationErrors.UnhandledTypeException(
                        Str.Get("TypeUnhandled_ExceptionMessage"), 
                        0, 0, value.GetType().FullName);
        }

        public override string Validate(object parsedValue)
        {
            string text = parsedValue as string;

            if (text != null)
            {
                string countedText = text.Replace("\\\"", " ");

                if (countedText.Trim('\"').IndexOf('\"') >= 0)
                {
                    return Str.Get("WrongCharacter_ExceptionMessage");
                }

                if (countedText.Length > (int)Value + 2)
                {
                    return Str.Get("StringTooLong_ExceptionMessage", ParameterName, Value);
                }
            }

            // Anything that is not a string passes, and so does null.
            return string.Empty;
        }
    }
}
