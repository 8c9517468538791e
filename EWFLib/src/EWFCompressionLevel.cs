namespace EWFLib
{
    /// <summary>
    /// Compression level
    /// </summary>
    public enum EWFCompressionLevel : byte
    {
        /// <summary>
        /// No compression
        /// </summary>
        None = 0,

        /// <summary>
        /// Fast compression
        /// </summary>
        Fast = 1,

        /// <summary>
        /// Best compression
        /// </summary>
        Best = 2
    }
}
