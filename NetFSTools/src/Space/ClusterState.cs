/*
 * The two states a cluster or sector range can have: occupied or free.
 */
namespace NetFSTools.Space
{
    public enum ClusterState
    {
        Occupied,
        Free
    };
}
