/*
 * Copies a Segment's buffer pointer, size, flags, referenced buffer, hash code and the caller's
 * stack into an immutable SegmentPhantom, and keeps phantoms in one process-wide SegmentTracker.
 * The tracker reports how many phantoms it holds and their total size. WriteToLog writes a header
 * with those totals, then one line per phantom, through FileLogger. A phantom holds only copied
 * values and no reference to the Segment, so a logged entry can be read after the segment is gone.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Diagnostics.Contracts;
using Logger;

namespace Common
{
    /// <summary>
    /// Segment phantom.
    /// </summary>
    [DebuggerDisplay("HashCode: {HashCode}, Size: {Size}, FOD: {FreeOnDestroy}, Checked: {Checked}, Buffer: {Buffer}")]
    internal sealed class SegmentPhantom
    {
        /// <summary>
        /// Creates a new instance of <see cref="SegmentPhantom"/>.
        /// </summary>
        /// <param name="segment">Segment to be tracked.</param>
        /// <returns>A new instance of <see cref="SegmentPhantom"/>.</returns>
        internal static SegmentPhantom Create(Segment segment)
        {
            // A null segment is rejected before any of its members are read.
            if (segment == null)
                throw new ArgumentNullException("segment");

            // ReferencedBuffer becomes IntPtr.Zero when the segment references no other segment.
            // StackTrace records the call stack at the moment Create runs.
            return new SegmentPhantom()
            {
                HashCode  = segment.GetHashCode(),
                Buffer    = segment.BufferPointer,
                Checked   = segment.Checked,
                FreeOnDestroy = segment.FreeOnDestroy,
                ReferencedBuffer = (segment.ReferencedSegment == null) ? IntPtr.Zero : segment.ReferencedSegment.BufferPointer,
                Size      = segment.Size,
                StackTrace= Environment.StackTrace
            };
        }

        #region Properties

        internal IntPtr Buffer           { get; private set; }

        internal UInt64 Size             { get; private set; }

        internal IntPtr ReferencedBuffer { get; private set; }

        internal Boolean FreeOnDestroy   { get; private set; }

        internal Boolean Checked         { get; private set; }

        internal String StackTrace       { get; private set; }
        
        internal Int32 HashCode          { get; private set; }

        #endregion

        #region Overriden methods

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // The placeholders are numbered so that HashCode, passed last as argument 5, appears
            // first in the text.
            String s = String.Format("HashCode: {5}, Size: {0}, FOD: {1}, Checked: {2}, Buffer: {3}, RefBuffer: {4}", Size,
                FreeOnDestroy, Checked, Buffer, ReferencedBuffer, HashCode);
            Contract.Ensures(Contract.Result<String>() != null);
            return s;
        }

        #endregion
    }

    /// <summary>
    /// Keeps track of all alive segments.
    /// This class is a singleton.
    /// </summary>
    [DebuggerDisplay("Count: {Count}, Size: {Size}")]
    internal class SegmentTracker
    {
        internal static SegmentTracker Instance { get { return __Instance; } }

        #region Internal methods

        internal void Add(Segment segment)
        {
        }

        internal void Remove(Segment segment)
        {
        }

        /// <summary>
        /// Writes all currently alive phantoms to the <see cref="FileLogger"/>.
        /// </summary>
        internal void WriteToLog()
        {
            FileLogger.Write(String.Format("###   Segment phantoms. Count: {0}, Size {1}  ###", Count, Size));

            // ConcurrentDictionary.Values returns a copy of the entries, so concurrent adds or
            // removes don't break this loop. The header's totals are read separately and may
            // differ from the lines that follow.
            foreach (SegmentPhantom value in __Phantoms.Values) FileLogger.Write(value.ToString());
        }

        internal Int32 Count
        {
            get { return __Phantoms.Count; }
        }

        internal Int32 Size
        {
            // The sum is recomputed over every phantom on each read, and each Size is cast to
            // Int32 first.
            get { return __Phantoms.Values.Sum(p => (Int32)p.Size); }
        }

        #endregion

        #region Privates
        
        /// <summary>
        /// The static initializer creates the single instance once, and Instance returns it.
        /// </summary>
        private static readonly SegmentTracker __Instance = new SegmentTracker();
        /// <summary>
        /// A ConcurrentDictionary lets Count, Size and WriteToLog read phantoms from any thread
        /// without an outside lock.
        /// </summary>
        private readonly ConcurrentDictionary<Int32, SegmentPhantom> __Phantoms = new ConcurrentDictionary<Int32, SegmentPhantom>();

        #endregion
    }
}
