/*
 * Serializable pair of a sector number and a 32-bit tag.
 */
using System;

namespace NetFSTools;

[Serializable]
public struct FSDirectorySignatureInfo
{
    public uint Sector;
    public uint Tag;
}
