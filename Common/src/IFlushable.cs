namespace Common
{
    public interface IFlushable
    {
        void Flush();

        bool IsReadOnly { get; }
    }
}
