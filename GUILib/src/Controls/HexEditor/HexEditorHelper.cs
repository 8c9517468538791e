/*
 * Formats byte arrays as uppercase two-digit hex text, either spaced by the same separator rules
 * the line width calculation counts, or packed with no separators.
 */
using System.Linq;

namespace GUILib.Controls.HexEditor
{
    internal static class HexEditorHelper
    {
        /// <summary>
        /// Null or empty data returns an empty string with no padding. Otherwise the text is
        /// right-padded to bytesPerLine × 3, so {0x0A} with bytesPerLine 16 becomes "0A" followed
        /// by 46 spaces.
        /// </summary>
        public static string GetHexString(byte[] data, byte bytesPerLine)
        {
            string output = "";

            if (data == null || data.Length == 0) { return output; }

            for (int i = 0; i < data.Length; i++)
            {
                output += AddSpaceToString(i);

                output += string.Format("{0:X2}", data[i]);
            }

            if (output.Count() < bytesPerLine * 3)
            {
                output = output.PadRight(bytesPerLine * 3, ' ');
            }

            return output;
        }

        public static string GetHexString(byte[] data)
        {
            string output = "";

            for (int i = 0; i < data.Length; i++)
            {
                output += string.Format("{0:X2}", data[i]);
            }

            return output;
        }

        /// <summary>
        /// Returns the gap placed before byte i: nothing for the first byte, SubsectionOffset
        /// spaces at each subsection boundary, and one space otherwise.
        /// </summary>
        private static string AddSpaceToString(int i)
        {
            string output = "";
            if (i > 0 && i % HexEditorContainer.BytesPerSubsection == 0)
            {
                output += GetSubsectionOffsetString();
            }
            else if (i > 0)
            {
                output += " ";
            }
            return output;
        }
        private static string GetSubsectionOffsetString()
        {
            string output = "";
            for (int i = 0; i < HexEditorContainer.SubsectionOffset; i++)
            {
                output += " ";
            }
            return output;
        }
    }
}
