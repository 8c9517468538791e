/*
 * Index collation rules: the first three take implicit values 0, 1 and 2, and the NTOFS rules run
 * from 0x10 to 0x13.
 */
namespace NetFSTools.NTFS;

public enum COLLATION_RULES
{
    COLLATION_BINARY,
    COLLATION_FILE_NAME,
    COLLATION_UNICODE_STRING,
    COLLATION_NTOFS_ULONG       = 0x00000010,
    COLLATION_NTOFS_SID         = 0x00000011,
    COLLATION_NTOFS_SECURITY_HASH = 0x00000012,
    COLLATION_NTOFS_ULONGS      = 0x00000013
}
