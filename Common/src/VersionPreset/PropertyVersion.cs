/*
 * Data-contract record that pairs a property name with a Version for serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Common.VersionPreset
{
    [DataContract]
    public class PropertyVersion
    {
        [DataMember]
        public string PropertyName { get; set; }

        [DataMember]
        public Version Version { get; set; }
    }
}
