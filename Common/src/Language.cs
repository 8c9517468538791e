/*
 * Holds a value and an encoding string; ToString returns the encoding string, not the value.
 */
namespace Common
{
    public class Language
    {
        public string Value { get; set; }
        public string Encoding { get; set; }

        public Language(string value, string encoding)
        {
            Value = value;
            Encoding = encoding;
        }

        public override string ToString() => Encoding;
    }
}
