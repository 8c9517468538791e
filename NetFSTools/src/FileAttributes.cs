/*
 * Distinct bit flags that combine, for example Hidden | ReadOnly = 0x22.
 */
namespace NetFSTools;

[System.Flags]
public enum FileAttributes
{
    Archive = 0x01,
    Hidden = 0x02,
    Deleted = 0x04,
    System = 0x08,
    Temporary = 0x10,
    ReadOnly = 0x20,
    SymbolicLink = 0x40
}
