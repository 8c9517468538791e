/*
 * Grades how sound a partition appears, with members ascending from Poor to Good.
 */
using Common;

namespace NetFSTools
{
    public enum EPartitionStatus
    {
        Poor,

        Average,

        LooksGood,

        Good,
    }
}
