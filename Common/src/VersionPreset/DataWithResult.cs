/*
 * Pairs a value with a success flag, so one return value carries both.
 */
namespace Common.VersionPreset
{
    public class DataWithResult<T>
    {
        public T Content { get; set; }

        public bool Result { get; set; }

        public DataWithResult(T content, bool result)
        {
            Content = content;
            Result = result;
        }
    }
}
