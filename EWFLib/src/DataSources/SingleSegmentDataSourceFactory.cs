/*
 * Presents one already opened data source as segment 0 of an image, for images that cannot span
 * several files. Open and Create both return that same instance regardless of isReadOnly, and any
 * other index throws EWFSegmentsUnsupportedException; Exists is true only for 0.
 */
using System;

using Common;

using EWFLib.Exceptions;

namespace EWFLib.DataSources
{
    public class SingleSegmentDataSourceFactory : IEWFDataSourceFactory
    {
        public EWFType Type { get; }
        private readonly IDataSource __DataSource;

        public SingleSegmentDataSourceFactory(IDataSource dataSource, EWFType ewfType)
        {
            __DataSource = dataSource;
            Type = ewfType;
        }

        public IDataSource Open(int index, bool isReadOnly)
        {
            if(index != 0)
            {
                throw new EWFSegmentsUnsupportedException();
            }

            return __DataSource;
        }

        public IDataSource Create(int index)
        {
            if(index != 0)
            {
                throw new EWFSegmentsUnsupportedException();
            }

            return __DataSource;
        }

        public bool Exists(int index)
        {
            return index == 0;
        }
    }
}
