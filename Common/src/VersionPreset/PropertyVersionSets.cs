using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Common.VersionPreset
{
    /// <summary>
    /// The names one setting had across releases; an entry with no version marks the setting as not kept.
    /// </summary>
    [DataContract]
    public class PropertyVersionSet
    {
        [DataMember]
        public List<PropertyVersion> Set { get; set; } = new List<PropertyVersion>();

        public void Add(string propertyName, Version version) =>
            Set.Add(new PropertyVersion { PropertyName = propertyName, Version = version });
    }

    /// <summary>
    /// The rename history of all settings of a preset.
    /// </summary>
    [DataContract]
    public class PropertyVersionSets
    {
        [DataMember]
        public List<PropertyVersionSet> VersionSets { get; set; } = new List<PropertyVersionSet>();

        public void AddSet(PropertyVersionSet set) => VersionSets.Add(set);
    }
}
