/*
 * Packed 8-byte structure made of one 32-bit, one 16-bit and two 8-bit fields; it is embedded in
 * both KekBlob and VekBlob.
 */
#pragma warning disable CS0169, CS0414
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct KeyUnknown82
{
    internal readonly uint Unknown00;
    internal readonly ushort Unknown04;
    internal readonly byte Unknown06;
    internal readonly byte Unknown07;
}
