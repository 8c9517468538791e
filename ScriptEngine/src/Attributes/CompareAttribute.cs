/*
 * Checks a relation between two script parameters, with an optional bound on how far the second
 * may exceed the first. Check takes exactly two values of the same type (char, byte or long) and
 * runs Compare with the configured operation. When MaxDifference is not negative, it then tests
 * second minus first against that limit. Failures throw ParametersCompareException with zero line
 * and position; values of any other type return without a check.
 */
using System;
using Common;

namespace ScriptEngine.Attributes
{
    /// <summary>
    /// Class CompareAttribute, save two part of expression and operation of types:
    ///                                                                                  == - Equal
    ///                                                                                  <- Less
    ///                                                                                  >- More
    ///                                                                                  <=- LessOrEqual
    ///                                                                                  >=- MoreOrEqual
    /// </summary>
    public class CompareAttribute : ScriptCommandAttribute
    {
        public CompareAttribute(
            string firstParameterName,
            string secondParameterName,
            CompareOperations operation) : base(firstParameterName)
        {
            FirstParameterName = firstParameterName;
            SecondParameterName = secondParameterName;
            Operation = operation;
            // -1 marks that no difference limit applies; the other constructor stores only
            // non-negative limits.
            MaxDifference = -1;
        }

        public CompareAttribute(
            string firstParameterName,
            string secondParameterName,
            CompareOperations operation,
            long maxDifference)
            : base(firstParameterName)
        {
            FirstParameterName = firstParameterName;
            SecondParameterName = secondParameterName;
            Operation = operation;
            // Math.Abs makes a negative argument act as its magnitude, so -10 and 10 give the same
            // limit. long.MinValue makes Math.Abs throw OverflowException.
            MaxDifference = Math.Abs(maxDifference);
        }

        private ValidationErrors.ParametersCompareException CreateDifferenceException(string marker)
        {
            // The hint carries the limit and the marker carries the offending second value.
            return new ValidationErrors.ParametersCompareException(
                Str.Get("Val_NotSuiteConstraint_ExceptionMessage"),
                0, 0, string.Format(Str.Get("Val_NotSuiteConstraint_Difference_ExceptionHint"), MaxDifference),
                marker);
        }

        private static ValidationErrors.ParametersCompareException CreateCompareBiggerException(string marker, string value)
        {
            // Here the marker is the first value and the hint is built from the second.
            return new ValidationErrors.ParametersCompareException(
                Str.Get("Val_NotSuiteConstraint_ExceptionMessage"),
                0, 0, string.Format(Str.Get("Val_NotSuiteConstraint_Bigger_ExceptionHint"), value),
                marker);
        }

        /// <summary>
        /// Shared by all three type branches of Check; the IComparable constraint lets one switch
        /// serve char, byte and long.
        /// </summary>
        private bool Compare<T>(T[] vals)
            where T : IComparable<T>
        {
            if (vals.Length != 2)
            {
                throw new Exception(Str.Get("WrongParamsCount_ExceptionMessage") + vals.Length);
            }

            // Only the sign of CompareTo is used. For LessOrEqual, 3 against 3 gives 0 and passes,
            // while 4 against 3 gives a positive result and fails.
            switch (Operation)
            {
                case CompareOperations.Equal:
                    return vals[0].CompareTo(vals[1]) == 0;
                case CompareOperations.Less:
                    return vals[0].CompareTo(vals[1]) < 0;
                case CompareOperations.LessOrEqual:
                    return vals[0].CompareTo(vals[1]) == 0 || vals[0].CompareTo(vals[1]) < 0;
                case CompareOperations.More:
                    return vals[0].CompareTo(vals[1]) > 0;
                case CompareOperations.MoreOrEqual:
                    return vals[0].CompareTo(vals[1]) == 0 || vals[0].CompareTo(vals[1]) > 0;
            }

            // An Operation value outside the five handled cases throws instead of returning.
            throw new Exception(Str.Get("TypeUnhandled_ExceptionMessage") + " " + Operation);
        }

        public override void Check<T>(params T[] value)
        {
            if (value.Length != 2)
            {
                throw new Exception(Str.Get("WrongParamsCount_ExceptionMessage") + value.Length);
            }

            // The second element is cast to the first element's type, so both must share it. On a
            // mismatch, 'as' gives a null nullable and .Value throws InvalidOperationException.
            if (value[0] is char)
            {
                var vals = new[] { (value[0] as char?).Value, (value[1] as char?).Value };

                if (!Compare(vals))
                {
                    throw CreateCompareBiggerException(vals[0].ToString(), vals[1].ToString());
                }

                // The limit is checked only after the relation holds. With Less and a limit of 10,
                // the values 3 and 20 pass the comparison, but 20 - 3 = 17 exceeds 10, so the
                // difference error is raised with marker "20".
                if (MaxDifference >= 0 && vals[1] - vals[0] > MaxDifference)
                {
                    throw CreateDifferenceException(vals[1].ToString());
                }

                return;
            }

            if (value[0] is byte)
            {
                var vals = new[] { (value[0] as byte?).Value, (value[1] as byte?).Value };

                if (!Compare(vals))
                {
                    throw CreateCompareBiggerException(vals[0].ToString(), vals[1].ToString());
                }

                // byte operands are promoted to int before subtracting, so 5 - 200 gives -195 and
                // never wraps.
                if (MaxDifference >= 0 && vals[1] - vals[0] > MaxDifference)
                {
                    throw CreateDifferenceException(vals[1].ToString());
                }

                return;
            }

            if (value[0] is long)
            {
                var vals = new[] { (value[0] as long?).Value, (value[1] as long?).Value };

                if (!Compare(vals))
                {
                    throw CreateCompareBiggerException(vals[0].ToString(), vals[1].ToString());
                }

                if (MaxDifference >= 0 && vals[1] - vals[0] > MaxDifference)
                {
                    throw CreateDifferenceException(vals[1].ToString());
                }

                return;
            }
        }

        /// <summary>
        /// Holds the same name the base constructor receives.
        /// </summary>
        public string FirstParameterName { get; private set; }

        public string SecondParameterName { get; private set; }

        public CompareOperations Operation { get; private set; }

        public long MaxDifference { get; private set; }
    }
}
