/*
 * Segment-file exception, constructible only inside this assembly, that passes its filename to
 * EWFSegmentFileException.
 */
using System;

namespace EWFLib.Exceptions
{
    public class EWFSegmentAlreadyExistsException : EWFSegmentFileException
    {
        internal EWFSegmentAlreadyExistsException(String filename) : base(filename)
        {
        }
    }
}
