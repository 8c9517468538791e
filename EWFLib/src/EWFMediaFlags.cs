namespace EWFLib
{
    /// <summary>
    /// EWF 1.0 <see cref="EWF.Volume"/> MediaFlags
    /// </summary>
    public enum EWFMediaFlags : byte
    {
        /// <summary>
        /// Data from a logical source
        /// </summary>
        Logical = 0x01,

        /// <summary>
        /// Data from a physical source
        /// </summary>
        Physical = 0x03
    }
}
