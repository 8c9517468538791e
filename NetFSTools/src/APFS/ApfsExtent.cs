using System;
using System.Runtime.Serialization;
using NetFSTools.APFS.DataStructures.Native;
using Common;

namespace NetFSTools.APFS
{
    [Serializable]
    public class ApfsExtent : Extent
    {
        // ReSharper disable once InconsistentNaming
        public ApfsExtent(ulong cryptoId, ulong vcn, ulong tag, ulong length) : base(vcn, tag, length)
        {
            CryptoId = cryptoId;
        }

        // ReSharper disable once UnusedMember.Global
        public ApfsExtent(SerializationInfo information, StreamingContext context) : base(information, context)
        {
            CryptoId = information.GetUInt64("cryptoId");
        }

        public ulong CryptoId { get; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("cryptoId", CryptoId);
        }

        /// <summary>
        /// Equality adds the crypto id to the base comparison; the base GetHashCode still matches,
        /// as equal extents share the base fields.
        /// </summary>
        public override string ToString() => "EXTENT(vcn: " + Vcn + "; CryptoID: " + CryptoId + "; TAG: " + Tag + "; LEN: " + Length + ")";
                                                
        public override bool Equals(object obj)
        {
            var extent = obj as ApfsExtent;

            if (extent == null)
            {
                return false;
            }

            if (!base.Equals(obj))
            {
                return false;
            }

            return CryptoId == extent.CryptoId;
        }
    }
}
