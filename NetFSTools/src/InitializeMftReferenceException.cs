/*
 * An NTFS exception that carries an MFT reference and a reason string. Both values go into the
 * message through a localised string lookup, and both are kept for callers as read-only
 * properties.
 */
using Common;
using System;
using NetFSTools.NTFS;

namespace NetFSTools
{
    public class InitializeMftReferenceException : NTFSException
    {
        public InitializeMftReferenceException(UInt64 mftReference, String reason) : base(Str.Get("NTFSException_InitializeMftReferenceException", mftReference, reason))
        {
            __MftReference = mftReference;
            __Reason = reason;
        } //-- InitializeMftReferenceException

        public UInt64 MftReference
        {
            get
            {
                return __MftReference;
            }
        } //-- MftReference
        public String Reason
        {
            get
            {
                return __Reason;
            }
        } //-- Reason
        private readonly UInt64 __MftReference;
        private readonly String __Reason;
    } //-- InitializeMftReferenceException
}
