using System.Collections.Generic;
using Common.Hashing;

namespace Common.Logical
{
    /// <summary>
    /// A file of a logical image: its content as a data source, plus the hashes kept with it.
    /// </summary>
    public interface IDataSourceHashSaver : IDataSource, IWithAlignment
    {
        void SetHashes(IReadOnlyDictionary<HashType, string> hashes);

        IReadOnlyDictionary<HashType, string> GetHashes();
    }
}
