using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Common.VersionPreset
{
    /// <summary>
    /// JSON through the data-contract serializer.
    /// </summary>
    public static class JsonHelper
    {
        public static string SerializeToString(object obj, bool indent)
        {
            using var stream = new MemoryStream();
            using (var writer = JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8, false, indent))
                new DataContractJsonSerializer(obj.GetType()).WriteObject(writer, obj);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static void SerializeToFile(object obj, string filePath) =>
            File.WriteAllText(filePath, SerializeToString(obj, true), Encoding.UTF8);

        public static T DeserializeFromString<T>(string json)
        {
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        public static T DeserializeFromFile<T>(string filePath) => DeserializeFromString<T>(File.ReadAllText(filePath, Encoding.UTF8));
    }
}
