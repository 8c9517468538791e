namespace Common
{
    /// <summary>
    /// Bytes read and written at an offset through unmanaged memory.
    /// </summary>
    public interface IDataSource : IDisposable, IFlushable
    {
        ulong Size { get; }

        void Read(IntPtr destination, uint byteCount, ulong dataOffset);

        void Write(IntPtr source, uint byteCount, ulong dataOffset);
    }
}
