using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Common.VersionPreset
{
    /// <summary>
    /// What a preset file holds: the version it was saved with, the rename history and each setting as JSON text.
    /// </summary>
    [DataContract]
    class DataModel
    {
        [DataMember]
        public Version Version { get; set; }

        [DataMember]
        public PropertyVersionSets AllVersions { get; set; } = new PropertyVersionSets();

        [DataMember]
        public List<PropertyData> Data { get; set; } = new List<PropertyData>();

        /// <summary>
        /// Stores the value under the name, in place of one stored before.
        /// </summary>
        public void AddData<T>(T obj, string propertyName)
        {
            Data.RemoveAll(d => d.PropertyName == propertyName);
            Data.Add(new PropertyData { PropertyName = propertyName, Content = JsonHelper.SerializeToString(obj, false) });
        }

        public string GetDescriptionOfVariable(string propertyName) => propertyName;

        public bool IsVariebleVersionExist(string propertyName) =>
            Entries(propertyName).Any(e => e.Version != null);

        public bool IsVariebleVersionIgnored(string propertyName) =>
            Entries(propertyName).Any(e => e.Version == null);

        public bool IsDataImported(string propertyName) => Data.Any(d => d.PropertyName == propertyName);

        IEnumerable<PropertyVersion> Entries(string propertyName) =>
            AllVersions.VersionSets.SelectMany(s => s.Set).Where(e => e.PropertyName == propertyName);
    }
}
