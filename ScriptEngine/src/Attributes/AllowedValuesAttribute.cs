/*
 * Validates one script parameter against the attribute's Value, which is either a regular
 * expression or an array of allowed strings. Check dispatches on the runtime array type: long
 * arguments are matched as decimal text against a pattern, and string arguments are matched
 * against either the allowed list or a pattern. A value that fails throws ParameterValueException
 * with zero line and position. An unsupported Value or argument type throws a general Exception or
 * UnhandledTypeException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Common;

namespace ScriptEngine.Attributes
{
    public class AllowedValuesAttribute : ScriptCommandAttribute
    {
        public AllowedValuesAttribute(string parameterName, object value) : base(parameterName)
        {
            Value = value;
        }

        /// <summary>
        /// Exactly one argument is accepted. Zero or several throw, with the actual count appended
        /// to the message.
        /// </summary>
        public override void Check<T>(params T[] value)
        {
            if (value.Length != 1)
            {
                throw new Exception(Str.Get("WrongParamsCount_ExceptionMessage") + value.Length);
            }

            // This branch applies only when T is long. The number is matched as its decimal text,
            // so 42 is tested as "42".
            long[] longValue = value as long[];
            if (longValue != null)
            {
                long opValue = longValue[0];

                string pattern = Value as string;

                if (pattern == null)
                {
                    throw new Exception(string.Format(Str.Get("TypeUnsupported_ExceptionMessage"), Value.GetType().FullName));
                }

                string valueText = opValue.ToString();

                if (!Regex.IsMatch(valueText, pattern))
                {
                    // The hint is the pattern text from the first "(?:(?:" up to the closing
                    // marker searched below, with every '?' and ':' dropped, so a prefix
                    // "(?:(?:1|2)" becomes "((1|2)".
                    int start = pattern.IndexOf("(?:(?:", StringComparison.Ordinal);
                    string hint = pattern.Substring(start, pattern.IndexOf("[\t ]*\"?[\t ]*)", StringComparison.Ordinal) - start)
                        .Replace("?", "")
                        .Replace(":", "");

                    throw new ValidationErrors.ParameterValueException(
                        Str.Get("WrongValue_ExceptionMessage"), 0, 0, hint, valueText);
                }

                return;
            }

            string[] stringValue = value as string[];
            if (stringValue != null)
            {
                string opValue = stringValue[0];
                string[] values = Value as string[];
                if (values != null)
                {
                    List<string> valuesList = new List<string>(values);

                    // Surrounding quotes and spaces are stripped first, so a quoted on is checked
                    // as on.
                    string trimmedValue = opValue.Trim(new[] { '\"', ' ' })
                        .Trim();
                    // The list is searched for the all-upper form and then the all-lower form.
                    // Case is therefore ignored only for entries written wholly in one case, and
                    // an entry such as "Yes" is never found.
                    string upCaseValue = trimmedValue.ToUpperInvariant();
                    if (!valuesList.Contains(upCaseValue) &&
                        !valuesList.Contains(upCaseValue.ToLowerInvariant()))
                    {
                        throw new ValidationErrors.ParameterValueException(
                            Str.Get("WrongValue_ExceptionMessage"),
                            0, 0, null, trimmedValue);
                    }
                }
                else
                {
                    string pattern = Value as string;

                    if (pattern != null)
                    {

                        // A pattern written as a list such as "(?:@a, @b)" is rewritten to the
                        // alternation "(?:a|b)" before matching.
                        if (pattern.Contains(", @"))
                        {
                            pattern = pattern.Replace("(?:@", "(?:").Replace(", @", "|");
                        }

                        // Unlike the list branch, the pattern is tested against the untrimmed
                        // text.
                        if(!Regex.IsMatch(opValue, pattern))
                        {
                            throw new ValidationErrors.ParameterValueException(
                                Str.Get("WrongValue_ExceptionMessage"),
                                0, 0, null, opValue);
                        }
                    }
                    else
                    {
                        throw new Exception(string.Format(Str.Get("TypeUnsupported_ExceptionMessage"), Value.GetType().FullName));
                    }
                }
                return;
            }

            // Arguments that are neither long nor string arrays end here; the hint is the
            // element's type name and the marker is its text.
            throw new ValidationErrors.UnhandledTypeException(
                Str.Get("TypeUnhandled_ExceptionMessage"),
                0, 0, value[0].GetType().FullName, value[0].ToString());
        }
    }
}
