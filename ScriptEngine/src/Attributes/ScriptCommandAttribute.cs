using System;
using Common;
using ScriptEngine.ValidationErrors;

namespace ScriptEngine.Attributes
{
    /// <summary>
    /// Multiple instances are allowed so one command can carry several parameter constraints.
    /// </summary>
    [AttributeUsage(System.AttributeTargets.Method, AllowMultiple = true)]
    public abstract class ScriptCommandAttribute : Attribute
    {
        /// <summary>
        /// Main check, should be override by derived classes.
        /// </summary>
        /// <param name="value">Params array, always length is one! </param>
        public abstract void Check<T>(params T[] value);

        /// <summary>
        /// Constructor for base ScriptCommandAttribute class, all descendants should call it.
        /// </summary>>
        public ScriptCommandAttribute(string parameterName)
        {
            ParameterName = parameterName;
        }

        /// <summary>
        /// The error key is used as a format string with Value as its argument, for example a
        /// minimum of 5 appears in the hint. Only the first element is reported, in line with the
        /// single-element rule of Check.
        /// </summary>
        protected ParameterValueException CreateParameterValueException<T>(T[] value, string errorMessageKey) =>
            new ParameterValueException(Common.Str.Get("Val_NotSuiteConstraint_ExceptionMessage"), 0, 0, string.Format(Common.Str.Get(errorMessageKey), Value), value[0]?.ToString());

        /// <summary>
        /// Parameter name.
        /// </summary>
        public string ParameterName { get; private set; }

        /// <summary>
        /// Attribute value.
        /// </summary>
        public object Value { get; protected set; }

    }
}
