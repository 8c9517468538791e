/*
 * Names six fixed 32-bit I/O control code values, stored as uint so the full code fits.
 */
namespace NetFSTools;

[System.Flags]
public enum EioControlCode : uint
{
    IoctlDopAdd = 0x0004E040,
    IoctlDopQuery = 0x0004E044,
    IoctlDopEject = 0x0004E048,
    IoctlDopPlugout = 0x0004E04C,
    IoctlStorageGetHotplugInfo = 0x002D0C14,
    IoctlStorageSetHotplugInfo = 0x002D0C18
}
