/*
 * Holds an error's text and its category; the data constructor uses InvalidData when no category
 * is given.
 */
namespace Common.VersionPreset
{
    public class ErrorMessage
    {
        public ErrorMessage() { }

        public ErrorMessage(string data, ErrorType type = ErrorType.InvalidData)
        {
            Data = data;
            Type = type;
        }

        public ErrorType Type { get; set; }
        public string Data { get; set; }
    }
}
