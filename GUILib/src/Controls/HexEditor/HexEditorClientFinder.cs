/*
 * Searches the disk for a byte pattern, forward or backward from an offset, and reports the first
 * hit through Finded or NothingFound. InternalFind walks one byte at a time and keeps a queue of
 * pattern length as a window, which it compares with Values. When the walk enters a new sector
 * that is still loading, ReadNextSectors bulk-reads a block into the DiskData cache in the walk's
 * direction, so the sectors that follow are already loaded. The loop ends on IsStop, a match, or
 * leaving the disk.
 */
using Common;
using System;
using System.Collections.Generic;

namespace GUILib.Controls.HexEditor
{
    internal class HexEditorClientFinder : HexEditorFinder
    {
        /// <summary>
        /// 128 KiB, which is 256 sectors per bulk read with 512-byte sectors.
        /// </summary>
        private const uint BUFFER_SIZE = 1024 * 128;

        private byte[] __Buffer;
        private readonly Segment __MemoryBuffer;
        /// <summary>
        /// Holds up to pattern-length bytes; for a backward search they are queued from the highest
        /// offset down.
        /// </summary>
        private readonly Queue<byte> __TemporaryArray = new Queue<byte>();

        public HexEditorClientFinder(HexEditorContainer container) : base(container)
        {
            __MemoryBuffer = new Segment(BUFFER_SIZE);
        }

        /// <summary>
        /// Scans byte by byte with a sliding window of pattern length. Going forward, the window
        /// starts at the position; going backward, it ends at the position and is stored reversed,
        /// so the backward compare indexes the pattern from the end.
        /// </summary>
        protected override void InternalFind(ulong startOffset)
        {
            // Sized to the pattern on each search; it receives a copy of the window for the
            // compare.
            __Buffer = new byte[Values.Length];
            __TemporaryArray.Clear();
            ulong bytePosition = startOffset;
            uint allBytesToFind = (uint)Values.Length;
            bool isMatch;
            // корректировка смещения для найденного  - currentOffset;
            if ((IsNext && allBytesToFind != 1 && bytePosition > (allBytesToFind - 2u)) ||
                (IsNext && allBytesToFind == 1))
            {
                // Worked starts: forward with a 4-byte pattern from 10 begins at 8, a forward
                // 1-byte pattern from 10 begins at 11, backward with 4 bytes from 10 begins at 6,
                // and any other case begins at 0.
                if (allBytesToFind == 1)
                    bytePosition++;
                else
                    bytePosition -= allBytesToFind - 2u;
            }
            else
            if (!IsNext && bytePosition > allBytesToFind)
                bytePosition -= allBytesToFind;
            else
                bytePosition = 0;

            while (!IsStop)
            {
                #region Проверка условий
                // For a backward search the position is unsigned, so stepping below zero wraps to
                // a huge value and ends the search here.
                if (__Container.DataSource.BytesCount <= bytePosition || bytePosition < 0)
                {
                    NothingFound();
                    return;
                }
                #endregion

                // A sector change asks for at most one bulk read, since ReadNextSectors does
                // nothing for sectors already cached or bad.
                long curLBA = (long)(bytePosition / __Container.SectorSize);
                if (curLBA != CurrentLBA)
                {
                    CurrentLBA = curLBA;
                    ReadNextSectors(CurrentLBA, IsNext);
                }
                


                // With a full window, one byte is dropped and the next one is added at the scan
                // direction's edge, instead of refilling the whole window.
                if (__TemporaryArray.Count == allBytesToFind)
                {
                    __TemporaryArray.Dequeue();

                    // Forward, the new byte is the window's far end; backward, it is the position
                    // itself. A null past the disk end leaves the window short, and the next pass
                    // refills it.
                    byte? @byte = GetByte(IsNext ? bytePosition + allBytesToFind - 1u : bytePosition);

                    if (@byte != null)
                        __TemporaryArray.Enqueue(@byte.Value);
                }
                else
                    FillTemporaryArray(bytePosition, allBytesToFind);



                isMatch = false;

                // A window shorter than the pattern never matches.
                if (__TemporaryArray.Count == allBytesToFind)
                {
                    isMatch = true;
                    __TemporaryArray.CopyTo(__Buffer, 0);

                    if (IsNext)
                        for (int i = 0; ((i < __Buffer.Length) & isMatch); i++)
                        {
                            if (Values[i] != __Buffer[i])
                                isMatch = false;
                        }
                    else
                        for (int i = __Buffer.Length - 1; ((i >= 0) & isMatch); i--)
                        {
                            // For a 2-byte pattern the backward window holds [byte at pos+1, byte
                            // at pos], so i = 1 compares Values[0] with the byte at pos.
                            if (Values[allBytesToFind - i - 1] != __Buffer[i])
                                isMatch = false;
                        }
                }

                if (isMatch)
                {
                    // The reported offset is the window's lowest byte in both directions.
                    Finded(bytePosition);
                    return;
                }
                if (IsNext)
                    bytePosition++;
                else
                    bytePosition--;
            }
        }

        /// <summary>
        /// The backward loop runs i from length-1 down to 0; decrementing past 0 wraps i to the
        /// maximum, where i+1 overflows to 0 and the condition fails. Both loops stop at the first
        /// byte past the disk end.
        /// </summary>
        private void FillTemporaryArray(ulong offset, uint lenght)
        {
            __TemporaryArray.Clear();
            if (IsNext)
                for (ulong i = 0; i < lenght; i++)
                {
                    byte? @byte = GetByte(offset + i);
                    if (@byte == null)
                        break;
                    __TemporaryArray.Enqueue(@byte.Value);
                }
            else
                for (ulong i = lenght - 1; i + 1 > i; i--)
                {
                    byte? @byte = GetByte(offset + i);
                    if (@byte == null)
                        break;
                    __TemporaryArray.Enqueue(@byte.Value);
                }
        }

        private byte? GetByte(ulong offset)
        {
            // Null tells the callers to stop growing the window.
            if (__Container.DataSource.BytesCount <= offset || offset < 0)
                return null;
            return __Container.GetByte(offset);
        }

        private void ReadNextSectors(long lba, bool next)
        {
            if (__Container.DataSource.GetSectorState(lba) != SectorState.LOADING)
                return;

            // A backward block ends at lba: with 256 sectors per block, lba 1000 reads 745 to
            // 1000, and the start is clamped at 0.
            int additional = (int)(BUFFER_SIZE / __Container.SectorSize);

            (__Container.DataSource as DiskData).ReadSectors(next ? lba : Math.Max(0L, lba - additional + 1), (int)(BUFFER_SIZE / __Container.SectorSize), __MemoryBuffer);
        }
    }
}
