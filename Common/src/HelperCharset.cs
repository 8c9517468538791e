namespace Common
{
    public enum HelperCharset
    {
        UTF8,
        UTF16LE,
        UTF16BE,
        ASCII
    }
}
