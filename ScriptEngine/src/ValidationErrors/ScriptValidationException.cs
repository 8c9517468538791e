/*
 * Base of the script errors in this document. It validates and stores message, line, position,
 * hint and marker, then exposes them read-only.
 */
using System;

namespace ScriptEngine.ValidationErrors
{
    public abstract class ScriptValidationException : Exception
    {
        private readonly string __Message, __Marker, __Hint;
        private readonly int __Line, __Position;

        public ScriptValidationException(
            string message,
            int line,
            int position,
            string hint,
            string marker)
        {
            // message must be non-empty, line must be zero or more, and position must be -1 or
            // more; hint and marker may be null.
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentException("message");
            }
            if (line < 0)
            {
                throw new ArgumentException("line");
            }
            if (position < -1)
            {
                throw new ArgumentException("position");
            }

            this.__Message = message;
            this.__Line = line;
            this.__Position = position;
            this.__Hint = hint;
            this.__Marker = marker;
        }

        /// <summary>
        /// new hides Exception.Message instead of overriding it, and no message reaches the base
        /// constructor. Reading Message through an Exception reference therefore gives the default
        /// text, not this one.
        /// </summary>
        public new string Message
        {
            get { return this.__Message; }
        }

        public string Hint
        {
            get { return this.__Hint; }
        }

        public int Line
        {
            get { return this.__Line; }
        }

        public int Position
        {
            get { return this.__Position; }
        }

        public string Marker
        {
            get { return this.__Marker; }
        }
    }
}
