namespace NetFSTools.Space;

/// <summary>
/// A space read as an array of bits.
/// </summary>
public interface IBitSpace
{
    ulong BitCount { get; }

    bool BitState(ulong bit);

    bool FindBitFrom(ulong fromBit, bool state, ref ulong foundBit);

    bool FindBitFromTo(ulong fromBit, ulong toBit, bool state, ref ulong foundBit);

    void SetBitState(ulong bit, bool state);
}
