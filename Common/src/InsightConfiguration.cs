using System;
using System.IO;
using System.Xml.Serialization;

namespace Common
{
    /// <summary>
    /// Settings kept in InsightConfiguration.xml beside the program. A missing file gives empty
    /// settings, so the program asks for the unit's address.
    /// </summary>
    public class InsightConfiguration
    {
        public const string FILE_NAME = "InsightConfiguration.xml";

        internal static string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FILE_NAME);

        public string DiskSenseIp { get; set; } = "";

        public static InsightConfiguration Load()
        {
            if (!File.Exists(FilePath)) return new InsightConfiguration();
            using (var stream = File.OpenRead(FilePath))
            {
                return (InsightConfiguration)new XmlSerializer(typeof(InsightConfiguration)).Deserialize(stream);
            }
        }

        public void SaveXml()
        {
            using (var stream = File.Create(FilePath))
            {
                new XmlSerializer(typeof(InsightConfiguration)).Serialize(stream, this);
            }
        }
    }
}
