/*
 * Wraps each source created or opened by the inner factory in a DataSourceWithCache, and passes
 * Type and Exists through unchanged.
 */
using Common;

namespace EWFLib.DataSources
{
    internal class DataSourceWithCacheFactory(IEWFDataSourceFactory factory) : IEWFDataSourceFactory
    {
        private readonly IEWFDataSourceFactory __Factory = factory;

        public EWFType Type => __Factory.Type;

        public IDataSource Create(int index)
        {
            return new DataSourceWithCache(__Factory.Create(index));
        }

        public bool Exists(int index)
        {
            return __Factory.Exists(index);
        }

        public IDataSource Open(int index, bool isReadOnly)
        {
            // Read-only opens are wrapped too; the cache then starts no writer.
            return new DataSourceWithCache(__Factory.Open(index, isReadOnly));
        }
    }
}
