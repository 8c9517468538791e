using System;

namespace NetFSTools.HFS
{
    /// <summary>
    /// A catalog ID with its name. Sorted and searched by ID; equal only when ID and name both match.
    /// </summary>
    public class HfsCompareEntity : IComparable<HfsCompareEntity>, IEquatable<HfsCompareEntity>
    {
        public HfsCompareEntity(uint id, string name)
        {
            ID = id;
            Name = name;
        }

        public uint ID { get; }

        public string Name { get; }

        public int CompareTo(HfsCompareEntity other)
        {
            return ID.CompareTo(other.ID);
        }

        public bool Equals(HfsCompareEntity other)
        {
            return other != null && ID == other.ID && Name == other.Name;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as HfsCompareEntity);
        }

        public override int GetHashCode()
        {
            return (int)ID ^ (Name?.GetHashCode() ?? 0);
        }
    }
}
