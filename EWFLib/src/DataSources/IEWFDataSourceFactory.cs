/*
 * Resolves EWF segment indexes to data sources that can be opened, created or checked for
 * existence.
 */
using Common;

namespace EWFLib.DataSources
{
    public interface IEWFDataSourceFactory
    {
        EWFType Type { get; }

        IDataSource Open(int index, bool isReadOnly);
        IDataSource Create(int index);
        bool Exists(int index);
    }
}
