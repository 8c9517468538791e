using System;

namespace Common
{
    //View Reference<T> for more inform (Reference is reference type that holds a reference to any other value type.
    public class Reference<T>
    {
        private readonly Func<T>   __Getter; // Will be used to get the value
        private readonly Action<T> __Setter; // Will be used to set the value

        /// <summary>
        /// Read-only form: setting Value later throws InvalidOperationException.
        /// </summary>
        public Reference(Func<T> getter)
        {
            if (getter == null) {
                throw new ArgumentNullException(nameof(getter));
            }
            __Getter = getter;
        }
        /// <summary>
        /// Null delegates are rejected here, so reading Value never calls a null getter.
        /// </summary>
        public Reference(Func<T> getter, Action<T> setter)
        {
            if (getter == null) {
                throw new ArgumentNullException(nameof(getter));
            }
            if (setter == null) {
                throw new ArgumentNullException(nameof(setter));
            }
            __Getter = getter;
            __Setter = setter;
        }

        // Call Getter method to get the value
        public T Value
        {
            get => __Getter();
            set {
                // Only the getter-only constructor leaves this null.
                if (__Setter == null) {
                    throw new InvalidOperationException($"Cannot set a value. {nameof(__Setter)} == null");
                }
                __Setter(value);
            }
        }
    }
}
