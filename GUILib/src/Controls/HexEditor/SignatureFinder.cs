/*
 * Looks up signature names for data positions by passing a serialized signature tree to a native
 * matcher. The constructor copies the tree into a Segment that lives as long as the finder. Each
 * lookup hands a data pointer, an offset and the tree pointer to MatchSignature. The returned ID
 * is mapped to a name, or to null when the ID is unknown.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace GUILib.Controls.HexEditor;

public class SignatureFinder
{
    [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int MatchSignature(nint segment, long offset, nint treeHandle);

    private readonly Segment __SignatureTreeSegment;

    private Dictionary<int, string> __Signatures;

    public SignatureFinder(byte[] serializedSignaturesTree, Dictionary<int, string> signatureInfo)
    {
        if (serializedSignaturesTree == null)
            throw new ArgumentNullException(nameof(serializedSignaturesTree));

        if (signatureInfo == null)
            throw new ArgumentNullException(nameof(signatureInfo));

        __SignatureTreeSegment = new Segment(serializedSignaturesTree.Length);
        Segment.CopyBytesToSegment(serializedSignaturesTree, __SignatureTreeSegment, -1, 0);
        __Signatures = signatureInfo;
    }
    public string GetSignatureIfExists(nint data, long offset)
    {
        int signatureID = MatchSignature(data, offset, __SignatureTreeSegment.Data);
        if (__Signatures.Keys.Contains(signatureID))
            return __Signatures[signatureID];

        return null;
    }

    public string GetSignatureIfExists(byte[] sectorData)
    {
        if (sectorData == null)
            throw new ArgumentNullException(nameof(sectorData));

        using Segment segment = new(sectorData.Length);
        Segment.CopyBytesToSegment(sectorData, segment, -1, 0);
        return GetSignatureIfExists(segment.Data, 0);
    }

    ~SignatureFinder()
    {
        // Releases the tree segment when the finder is collected.
        __SignatureTreeSegment.Dispose();
    }
}
