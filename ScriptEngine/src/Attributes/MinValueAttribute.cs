/*
 * Enforces a lower bound, stored in Value by the constructor, on a single command parameter value.
 * Check and Validate both rely on CheckInternal: Check throws a ParameterValueException when its
 * one argument is below the bound, while Validate returns an empty string on success or a
 * localized hint that names the bound.
 */
using Common;
using ScriptEngine.ValidationErrors;
using System;

namespace ScriptEngine.Attributes
{
    /// <summary>
    /// Attribute, which describes a minimum value for parameter.
    /// </summary>
    public class MinValueAttribute : CommandParameterAttribute
    {
        public MinValueAttribute(string parameterName, object value) :  base(parameterName)
        {
            Value = value;
        }

        private ParameterValueException CreateParameterValueException<T>(T[] value ) => CreateParameterValueException(value, "Val_NotSuiteConstraint_Smaller_ExceptionHint");

        /// <summary>
        /// Branches on the runtime type of the value and converts the bound to the same nullable
        /// type, so the bound must be boxed as exactly that type; otherwise the conversion gives
        /// null, the lifted &gt;= yields false and the value is rejected. For example, int 7
        /// against an int bound of 5 passes, but byte 7 against an int bound of 5 fails.
        /// </summary>
        private bool CheckInternal(object value)
        { 
            if (value is char) 
            {
                return (char)value >= (char)Value;
            }

            if (value is byte)
            {
                return (byte)value >= (Value as byte?);
            }

            if (value is short)
            {
                return (short)value >= (Value as short?);
            }

            if (value is int)
            {
                return (int)value >= (Value as int?);
            }

            if (value is long)
            {
                return (long)value >= (Value as long?);
            }

            if (value is float)
            {
                return (float)value >= (Value as float?);
            }

            if (value is double)
            {
                return (double)value >= (Value as double?);
            }

            throw new UnhandledTypeException(Common.Str.Get("TypeUnhandled_ExceptionMessage"), 0, 0, value.GetType().FullName, null);
        }

        /// <summary>
        /// Only a single argument is accepted; any other count throws with that count appended to
        /// the message.
        /// </summary>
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
                return string.Empty;
            }

            return Common.Str.Get("Val_NotSuiteConstraint_Smaller_ExceptionHint", new object[] { Value});
        }

    }
}
