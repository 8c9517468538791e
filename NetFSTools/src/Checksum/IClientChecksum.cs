using System;
using Common;
using Common.Hashing;

namespace NetFSTools.Checksum;

/// <summary>
/// An incremental checksum engine: Update feeds data and Digest reads the result. GetState and
/// SetState save and restore progress so that a computation can resume, and Reset returns to the
/// initial state. Dispose when done.
/// </summary>
public interface IClientChecksum : IDisposable
{
    /// <summary>
    ///     Gets the hash type for this checksum.
    /// </summary>
    HashType HashType { get; }

    /// <summary>
    ///     Updates the checksum computation with the specified data segment.
    /// </summary>
    /// <param name="data">
    ///     The data segment to be included in the checksum computation.
    /// </param>
    /// <param name="dataLen">
    ///     The length of the data segment.
    /// </param>
    void Update(Segment data, int dataLen);

    /// <summary>
    ///     Computes the checksum digest for the processed data.
    /// </summary>
    /// <returns>
    ///     A string representing the checksum digest.
    /// </returns>
    string Digest();

    /// <summary>
    ///     Retrieves the current state of the checksum computation.
    /// </summary>
    /// <returns>
    ///     A byte array representing the current state.
    /// </returns>
    byte[] GetState();

    /// <summary>
    ///     Resets the checksum computation to its initial state.
    /// </summary>
    void Reset();

    /// <summary>
    ///     Sets the checksum computation state to the provided state.
    /// </summary>
    /// <param name="state">
    ///     The state to be set.
    /// </param>
    void SetState(byte[] state);
}
