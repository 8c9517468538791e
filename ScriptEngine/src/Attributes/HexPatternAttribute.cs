/*
 * Accepts a parameter only if, once quotes and spaces are removed, it is a non-empty run of
 * hexadecimal digits with no "0x" prefix. Check throws when the value fails, while Validate
 * returns the hint text instead.
 */
using System;
using Common;

namespace ScriptEngine.Attributes
{
    public class HexPatternAttribute : CommandParameterAttribute
    {
        public HexPatternAttribute(string parameterName) : base(parameterName)
        {
        }

        ValidationErrors.ParameterValueException CreateParameterValueException<T>(T[] value)
        {
            return CreateParameterValueException(value, "Val_Constraint_IsNotHexPattern_ExceptionHint");
        }

        private bool CheckInternal(object value)
        {
            string hex = value as string;
            // Quotes and spaces are removed anywhere in the text, so a quoted 0A FF becomes 0AFF.
            hex = hex.Trim().Replace("\"", "").Replace(" ", "");

            // Convert.ToInt64 with base 16 accepts a "0x" prefix, so the prefix is rejected here
            // explicitly.
            if (string.IsNullOrWhiteSpace(hex) || hex.StartsWith("0x"))
            {
                return false;
            }
            else
            {
                // Digits are parsed two at a time. An odd length leaves a final single digit, so
                // ABC is read as AB and C and passes.
                for (int i = 0; i < hex.Length; i+=2)
                {
                    try
                    {
                        string digits = hex[i].ToString();
                        if (i + 1 < hex.Length)
                        {
                            digits += hex[i + 1].ToString();
                        }

                        Convert.ToInt64(digits, 16);
                    }
                    catch
                    {
                        // Any pair that fails to parse, such as G1, rejects the whole value.
                        return false;
                    }
                }
            }

            return true;
        }

        public override void Check<T>(params T[] value)
        {
            if (value.Length != 1)
            {
                throw new Exception(Str.Get("WrongParamsCount_ExceptionMessage") + value.Length);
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
                return string.Empty;
            }

            return Str.Get("Val_Constraint_IsNotHexPattern_ExceptionHint");
        }
    }
}
