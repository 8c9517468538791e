/*
 * Holds one edited byte: its offset and its value before and after the edit. All three are set by
 * the constructor and exposed only through read-only properties, so a descriptor never changes
 * after it is created.
 */
using Point = System.Windows.Point;
using System.Windows;
using Microsoft.Win32.SafeHandles;

namespace GUILib.Controls.HexEditor
{
    public class ChangedByteDescriptor
    {
        private long __Offset;
        private byte __OriginalValue;
        private byte __NewValue;

        /// <summary>
        /// The constructor stores its arguments exactly as given, with no range check on the offset
        /// and no check that the two values differ.
        /// </summary>
        public ChangedByteDescriptor(long offset, byte originalValue, byte newValue)
        {
            this.__Offset = offset;
            this.__OriginalValue = originalValue;
            this.__NewValue = newValue;
        }

        #region public long Offset

        public long Offset
        {
            get
            {
                return this.__Offset;
            }
        }

        #endregion
        #region public byte OriginalValue

        public byte OriginalValue
        {
            get
            {
                return this.__OriginalValue;
            }
        }

        #endregion
        #region public byte NewValue

        public byte NewValue
        {
            get
            {
                return this.__NewValue;
            }
        }

        #endregion
    }
}
