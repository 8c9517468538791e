/*
 * Holds, for one byte of a line, the start and end of its span in the hex text and in the data
 * text, plus its byte number. The constructor fixes all five and they are exposed read-only.
 * InProcess is the only mutable member and starts false, so whatever marks a byte as in process
 * must also clear it.
 */
namespace GUILib.Controls.HexEditor
{
    /// <summary>
    /// Описывает позиции выделенного(для Hex и визуализации данных) байта в строке по индексу i
    /// </summary>
    public class HexEditorElementDescriptor
    {
        private int __HexSelectionStart;
        private int __HexSelectionEnd;
        private int __DataSelectionStart;
        private int __DataSelectionEnd;
        private int __ByteNumber;
        private bool __InProcess;
        public HexEditorElementDescriptor(int hexSelectionStart, int hexSelectionEnd, int dataSelectionStart, int dataSelectionEnd, int byteNumber)
        {
            __HexSelectionStart = hexSelectionStart;
            __HexSelectionEnd = hexSelectionEnd;
            __DataSelectionStart = dataSelectionStart;
            __DataSelectionEnd = dataSelectionEnd;
            __ByteNumber = byteNumber;
            __InProcess = false;
        }

        public int HexSelectionStart
        {
            get
            {
                return __HexSelectionStart;
            }
        }

        public int HexSelectionEnd
        {
            get
            {
                return __HexSelectionEnd;
            }
        }

        public int DataSelectionStart
        {
            get
            {
                return __DataSelectionStart;
            }
        }

        public int DataSelectionEnd
        {
            get
            {
                return __DataSelectionEnd;
            }
        }

        public int ByteNumber
        {
            get
            {
                return __ByteNumber;
            }
        }

        /// <summary>
        /// This is the only property with a setter, and nothing in this class reads it, so its
        /// meaning comes entirely from the code that sets and checks it.
        /// </summary>
        public bool InProcess
        {
            get
            {
                return __InProcess;
            }

            set
            {
                __InProcess = value;
            }
        }
    }
}
