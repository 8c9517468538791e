/*
 * Rejects a numeric or char parameter above the attribute's Value; Check throws, and Validate
 * returns a message that includes the limit. CheckInternal compares only when the argument's
 * runtime type is one of seven handled types. Any other type throws UnhandledTypeException.
 */
using System;
using Common;

namespace ScriptEngine.Attributes
{
    public class MaxValueAttribute : CommandParameterAttribute
    {
        public MaxValueAttribute(string parameterName, object value) : base(parameterName)
        {
            Value = value;
        }

        ValidationErrors.ParameterValueException CreateParameterValueException<T>(T[] value)
        {
            return CreateParameterValueException(value, "Val_NotSuiteConstraint_Bigger_ExceptionHint");
        }

        private bool CheckInternal(object value)
        {
            if (value is char)
            {
                // This is a direct cast, so a Value of another type throws InvalidCastException
                // here instead of failing the check.
                return (char)value <= (char)Value;
            }

            if (value is byte)
            {
                // Value must box the same type as the argument. Otherwise 'as' yields null, and a
                // lifted <= against null is false, so the check fails. An int argument against the
                // facade's 100000000L limit fails this way, while 5L passes.
                return (byte)value <= (Value as byte?);
            }

            if (value is short)
            {
                return (short)value <= (Value as short?);
            }

            if (value is int)
            {
                return (int)value <= (Value as int?);
            }

            if (value is long)
            {
                return (long)value <= (Value as long?);
            }

            if (value is float)
            {
                return (float)value <= (Value as float?);
            }

            if (value is double)
            {
                return (double)value <= (Value as double?);
            }

            throw new ValidationErrors.UnhandledTypeException(
                        Str.Get("TypeUnhandled_ExceptionMessage"), 
                        0, 0, value.GetType().FullName);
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

            return Str.Get("Val_NotSuiteConstraint_Bigger_ExceptionHint", Value);
        }
    }
}
