/*
 * Data-contract record that pairs a property name with its content as text.
 */
using System.Runtime.Serialization;

namespace Common.VersionPreset
{
    [DataContract]
    class PropertyData
    {
        [DataMember]
        public string PropertyName { get; set; }

        [DataMember]
        public string Content { get; set; }
    }
}
