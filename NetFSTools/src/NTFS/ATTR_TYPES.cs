namespace NetFSTools.NTFS;

/// <summary>
/// Attribute type codes, the first 4 bytes of every attribute record in an MFT entry.
/// AT_END (0xFFFFFFFF) closes the attribute list of a record.
/// </summary>
public enum ATTR_TYPES : uint
{
    AT_UNUSED                       = 0x00,
    AT_STANDARD_INFORMATION         = 0x10,
    AT_ATTRIBUTE_LIST               = 0x20,
    AT_FILE_NAME                    = 0x30,
    AT_OBJECT_ID                    = 0x40,
    AT_SECURITY_DESCRIPTOR          = 0x50,
    AT_VOLUME_NAME                  = 0x60,
    AT_VOLUME_INFORMATION           = 0x70,
    AT_DATA                         = 0x80,
    AT_INDEX_ROOT                   = 0x90,
    AT_INDEX_ALLOCATION             = 0xA0,
    AT_BITMAP                       = 0xB0,
    AT_REPARSE_POINT                = 0xC0,
    AT_EA_INFORMATION               = 0xD0,
    AT_EA                           = 0xE0,
    AT_PROPERTY_SET                 = 0xF0,
    AT_LOGGED_UTILITY_STREAM        = 0x100,
    AT_FIRST_USER_DEFINED_ATTRIBUTE = 0x1000,
    AT_END                          = 0xFFFFFFFF
}
