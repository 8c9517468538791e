/*
 * Describes the two supported image kinds, E01 and L01, each with its extension letter, file
 * signature, media type and flags, bytes per sector and segment limit. GetByExtension picks a kind
 * from the first letter of an extension, and GenerateExtension and SegmentExtensions turn 0-based
 * segment indexes into that kind's extensions.
 */
using System;
using System.Collections.Generic;

namespace EWFLib;

public class EWFType
{
    /// <summary>
    /// The segment limits used here are constants, so they already have their values even though
    /// they are declared below.
    /// </summary>
    public static readonly EWFType E01 = new EWFType('E', "EVF", EWFMediaType.Fixed, EWFMediaFlags.Physical, 512, E01_MAX_SEGMENT_FILES);
    public static readonly EWFType L01 = new EWFType('L', "LVF", EWFMediaType.Logical,  EWFMediaFlags.Logical,  4096, L01_MAX_SEGMENT_FILES);

    private const int E01_MAX_SEGMENT_FILES = 14971;
    private const int L01_MAX_SEGMENT_FILES = 10239;

    private readonly char _extensionFirstLetter;

    public static EWFType GetByExtension(string extension) {
        if (string.IsNullOrEmpty(extension))
            throw new ArgumentNullException(nameof(extension));

        // Only the upper-cased first letter is compared, so "e05" and "EAB" both give E01, and
        // anything else throws.
        var firstLetter = extension.ToUpper()[0];
        if (firstLetter == E01._extensionFirstLetter) {
            return E01;
        }

        if (firstLetter == L01._extensionFirstLetter) {
            return L01;
        }

        throw new NotSupportedException("Unsupported file extension: " + extension);
    }

    public string Signature { get; }

    public EWFMediaType MediaType { get; }

    public EWFMediaFlags MediaFlags { get; }

    public int BytesPerSectorInVolumeDataSection { get; }

    /// <summary>
    /// Both limits end naming exactly at ZZZ. For E01, number 14971 gives i = 14871, last letter Z,
    /// middle letter Z and E + 21 = Z.
    /// </summary>
    public int MaxSegmentCount { get; }

    private EWFType(char extensionFirstLetter, string signature, EWFMediaType mediaType, EWFMediaFlags mediaFlags, int bytesPerSector, int maxSegmentCount) {
        _extensionFirstLetter = extensionFirstLetter;
        Signature = signature;
        MediaType = mediaType;
        MediaFlags = mediaFlags;
        BytesPerSectorInVolumeDataSection = bytesPerSector;
        MaxSegmentCount = maxSegmentCount;
    }

    /// <summary>
    /// Builds extensions for 1-based numbers. Numbers 1 to 99 become E01 to E99. From 100 on, the
    /// last two letters count in base 26 starting at AA, and the first letter moves forward after
    /// each 676 names. So 100 becomes EAA, 775 becomes EZZ and 776 becomes FAA.
    /// </summary>
    public string GenerateExtension(int segmentIndex) {
        var segmentNumber = segmentIndex + 1;
        var firstLetter = _extensionFirstLetter;
        if (segmentNumber >= 1 && segmentNumber <= 99) {
            return $"{firstLetter}{segmentNumber.ToString().PadLeft(2, '0')}";
        }

        if (segmentNumber >= 100 && segmentNumber <= MaxSegmentCount) {
            var i = segmentNumber - 100;
            var lastLetter = (char)(65 + i % 26);
            i /= 26;
            var middleLetter = (char)(65 + i % 26);
            i /= 26;
            // The third division leaves how many full 676-name rounds have passed, and that count
            // moves the first letter forward.
            return $"{(char)(firstLetter + i)}{middleLetter}{lastLetter}";
        }

        // Numbers below 1, which means negative indexes, also end up here.
        throw new ArgumentException($"GenerateFileSegmentName: Segment index > {MaxSegmentCount - 1}");
    }

    public IEnumerable<string> SegmentExtensions() {
        // Extensions are produced lazily, one per index from 0 to MaxSegmentCount - 1.
        for (var i = 0; i < MaxSegmentCount; i++)
            yield return GenerateExtension(i);
    }
}
