/*
 * Adds a compressed flag to the base extent and carries that flag through .NET serialization
 * alongside the base fields.
 */
using System.Runtime.Serialization;

namespace EWFLib
{
    [Serializable]
    public class EWFExtent : NetFSTools.Extent
    {
        public EWFExtent(ulong vcn, ulong tag, ulong length, bool isCompressed)
            : base(vcn, tag, length)
        {
            IsCompressed = isCompressed;
        }

        public EWFExtent(SerializationInfo information, StreamingContext context)
            : base(information, context)
        {
            // The "comp" key must match the one written in GetObjectData; if the entry is missing,
            // GetBoolean throws a SerializationException.
            IsCompressed = information.GetBoolean("comp");
        }

        public bool IsCompressed
        {
            get;
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("comp", IsCompressed);
        }
    }
}
