namespace Common.VersionPreset
{
    public enum ErrorType
    {
        InvalidData,
        TypeMismatch,
        DataNotFound
    }
}
