using System;

namespace NetFSTools.GPT;

/// <summary>
/// GPT partition type GUIDs. The prefix names the system: W Windows, L Linux, M macOS, F FreeBSD,
/// S Solaris.
/// </summary>
public static class GPTTypes
{
    public static readonly Guid UNUSED_ENTRY = Guid.Empty;

    public static readonly Guid EFI_SYSTEM_PARTITION = new("C12A7328-F81F-11D2-BA4B-00A0C93EC93B");
    public static readonly Guid BIOS_BOOT_PARTITION = new("21686148-6449-6E6F-744E-656564454649");
    public static readonly Guid SONY_BOOT_PARTITION = new("F4019732-066E-4E12-8273-346C5641494F");
    public static readonly Guid LENOVO_BOOT_PARTITION = new("BFBFAFE7-A34F-448A-9A5B-6213EB736C22");

    public static readonly Guid W_MICROSOFT_RESERVED_PARTITION = new("E3C9E316-0B5C-4DB8-817D-F92DF00215AE");
    public static readonly Guid W_BASIC_DATA_PARTITION = new("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7");
    public static readonly Guid W_LOGICAL_DISK_MANAGER_METADATA_PARTITION = new("5808C8AA-7E8F-42E0-85D2-E1E90434CFB3");
    public static readonly Guid W_LOGICAL_DISK_MANAGER_DATA_PARTITION = new("AF9B60A0-1431-4F62-BC68-3311714A69AD");
    public static readonly Guid W_WINDOWS_RECOVERY_ENVIRONMENT = new("DE94BBA4-06D1-4D40-A16A-BFD50179D6AC");

    /// <summary>
    /// Linux file system data; older Linux tools used W_BASIC_DATA_PARTITION instead.
    /// </summary>
    public static readonly Guid L_DATA_PARTITION_NEW = new("0FC63DAF-8483-4772-8E79-3D69D8477DE4");
    public static readonly Guid L_SWAP_PARTITION = new("0657FD6D-A4AB-43C4-84E5-0933C84B4F4F");
    public static readonly Guid L_LVM_PARTITION = new("E6D6D379-F507-44C2-A23C-238F2A3DF928");
    public static readonly Guid L_RESERVER = new("8DA63339-0007-60C0-C436-083AC8230908");

    public static readonly Guid F_BOOT_PARTITION = new("83BD6B9D-7F41-11DC-BE0B-001560B84F0F");
    public static readonly Guid F_SWAP_PARTITION = new("516E7CB5-6ECF-11D6-8FF8-00022D09712B");
    public static readonly Guid F_ZFS_PARTITION = new("516E7CBA-6ECF-11D6-8FF8-00022D09712B");
    public static readonly Guid MIDNIGHT_BSD_ZFS_PARTITION = new("85D5E45D-237C-11E1-B4B3-E89A8F7FC3A7");

    public static readonly Guid M_HFS_PARTITION = new("48465300-0000-11AA-AA11-00306543ECAC");
    public static readonly Guid M_APFS_PARTITION = new("7C3457EF-0000-11AA-AA11-00306543ECAC");
    public static readonly Guid M_BOOT_PARTITION = new("426F6F74-0000-11AA-AA11-00306543ECAC");
    public static readonly Guid M_CORE_STORAGE_CONTAINER = new("53746F72-6167-11AA-AA11-00306543ECAC");
    /// <summary>
    /// Apple ZFS shares its GUID with Solaris /usr.
    /// </summary>
    public static readonly Guid M_ZFS_PARTITION = new("6A898CC3-1DD2-11B2-99A6-080020736631");
    /// <summary>
    /// No registered partition type has this name; Empty never reaches the type mapping, since
    /// unused entries are skipped first.
    /// </summary>
    public static readonly Guid M_JOURNAL_PARTITION = Guid.Empty;

    public static readonly Guid S_BOOT_PARTITION = new("6A82CB45-1DD2-11B2-99A6-080020736631");
    public static readonly Guid S_SWAP_PARTITION = new("6A87C46F-1DD2-11B2-99A6-080020736631");
    public static readonly Guid S_RESERVER_PARTITION_1 = new("6A945A3B-1DD2-11B2-99A6-080020736631");
    public static readonly Guid S_RESERVER_PARTITION_2 = new("6A9630D1-1DD2-11B2-99A6-080020736631");
    public static readonly Guid S_RESERVER_PARTITION_3 = new("6A980767-1DD2-11B2-99A6-080020736631");
    public static readonly Guid S_RESERVER_PARTITION_4 = new("6A96237F-1DD2-11B2-99A6-080020736631");
    public static readonly Guid S_RESERVER_PARTITION_5 = new("6A8D2AC7-1DD2-11B2-99A6-080020736631");
}
