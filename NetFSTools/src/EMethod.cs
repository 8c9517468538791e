/*
 * Four transfer method values, 0 through 3, which fit in two bits.
 */
namespace NetFSTools;

[System.Flags]
public enum EMethod
{
    Buffered = 0,
    InDirect = 1,
    OutDirect = 2,
    Neither = 3
}
