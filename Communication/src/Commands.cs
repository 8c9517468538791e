/*
 * Gives each named operation a short string code. All codes are public compile-time constants in
 * one static class that has no methods and no state. Each code uses only upper-case letters,
 * digits and underscores. Lengths run from one character ("R") up to full phrases such as
 * "SEND_FILE_RANGES_FILE_PROCESS".
 */
namespace Communication;

/// <summary>
/// Because the members are const rather than static readonly, C# copies each value into every
/// assembly that references it. After a code changes, those assemblies must be rebuilt, or they
/// keep the old string. Being const also lets these values serve as switch case labels and
/// attribute arguments, which static readonly fields cannot.
/// </summary>
public static class Commands
{
	public const string INITIALIZE_DRIVES_CONFIGURATION = "IDC";
	public const string GET_SERVER_VERSION = "GSV";
	public const string GET_SERVER_IPS = "GSP";
	public const string SET_DYNAMIC_IP = "SDIP";
	public const string SET_SERVER_HOSTNAME = "SSHN";
	public const string CHANGE_ROOT_PASSWORD = "CRP";
	public const string ABORT_OPERATION = "AO";
	public const string CANCEL_ABORT_OPERATION = "CAO";
	public const string GET_STATUS_FOR_MONITOR = "GSFM";
	/// <summary>
	/// "ID" is also the first two characters of "IDA" (IS_DEVICE_ATTACHED) and "IDC"
	/// (INITIALIZE_DRIVES_CONFIGURATION). Any code that recognises these values must compare whole
	/// strings rather than test a prefix.
	/// </summary>
	public const string IDENTIFY_DEVICE = "ID";
	public const string LIST_FILES_ON_TARGET = "LFOT";
	public const string OPEN_EXISTING_FILE_ON_TARGET = "OEFOT";
	public const string OPEN_EXISTING_EWF_FILE_ON_TARGET = "OEEFOT";
	public const string SELECT_FILE_ON_SOURCE = "SELIFOS";
	/// <summary>
	/// "COPFOT" begins with "CO", which is the COM_OPEN code below. A prefix test for "CO" would
	/// match this command as well.
	/// </summary>
	public const string CREATE_OR_PREALLOCATE_FILE_ON_TARGET = "COPFOT";
	public const string CREATE_EWF_ON_TARGET = "CEWFOT";
	public const string CHECK_FILE_ON_TARGET_CHANGED = "CFOTC";
	public const string GET_FREE_SPACE_EXFAT = "GFSE";
	public const string WRITE_TO_REPORT_NEAR_FILE = "WTRNF";
	public const string CHECK_EXFAT_FILE_EXISTS = "CEFE";
	public const string FORMAT_DRIVE_EXFAT = "FDEF";
	public const string ABORT_FORMAT_DRIVE_EXFAT = "AFDEF";
	public const string PROGRESS_FORMAT_DRIVE_EXFAT = "PFDEF";
	public const string FORMAT_DRIVE_EXFAT_DEBUG = "FDEFD";
	public const string IS_EWF_IFOT_CORRUPTED = "IEWFIC";
	public const string GET_EWF_IFOT_SAVE = "GEWFIS";
	public const string REPAIR_EWF_IFOT = "REWFI";
	public const string CLOSE_EWF_IFOT = "CEWI";
	public const string GET_EWF_METADATA = "GEWFM";
	/// <summary>
	/// Every value in the L01_ group begins with the same "L01" that starts its name. The ISCSI_
	/// group at the end follows the same pattern.
	/// </summary>
	public const string L01_CREATE_FILE = "L01CF";
	public const string L01_CHECK_DIRECTORY_EXISTS = "L01CDE";
	public const string L01_CREATE_DIRECTORY = "L01CD";
	public const string L01_GET_FILE_SIZE = "L01GFS";
	public const string L01_REMOVE_FILE = "L01RF";
	public const string L01_WRITE_FILE = "L01WF";
	public const string L01_SET_HASHES_TO_FILE = "L01SHF";
	public const string UNLOCK_VERACRYPT_VOLUME = "UVV";
	public const string CANCEL_UNLOCK_VERACRYPT_VOLUME = "CUVV";

	public const string SET_CHANNEL_MODE = "SCM";
	public const string PROCESS_ATA_COMMAND = "PAC";
	public const string PROCESS_ATA_COMMAND_48 = "PAC48";
	public const string PROCESS_ATA_COMMAND_WITH_UNKNOWN_TRANSFER_SIZE = "PACWUTS";
	public const string READ_BYTE = "RB";
	public const string READ_SECTOR_DIRECT = "RSD";
	public const string READ_STATUS = "RS";
	public const string READ_STATUS_IMMEDIATE = "RSI";
	public const string READ_WORD = "RW";
	/// <summary>
	/// "R" is the shortest code here and the first letter of many others, for example "RB", "RS",
	/// "RSD", "RW", "RSS", "RSC" and "RVERIFY". Matching by StartsWith("R") would therefore catch
	/// all of them, so only exact equality picks out RESET.
	/// </summary>
	public const string RESET = "R";
	public const string HARD_RESET = "HR";
	public const string WRITE_BYTE = "WB";
	public const string WRITE_SECTOR_DIRECT = "WSD";
	public const string WRITE_WORD = "WW";
	public const string IS_DEVICE_ATTACHED = "IDA";

	/// <summary>
	/// Unlike most codes, "9" here and "2" on the next line are single digits rather than letters
	/// taken from the constant's name. They cannot be rebuilt from the name and must be reached
	/// through the constant itself.
	/// </summary>
	public const string WRITE_SECTORS = "9";
	public const string READ_SECTORS_TIMEOUT = "2";
	public const string VERIFY_SECTORS = "SVC";
	public const string ERASE_WITH_PATTERN = "SEWP";
	public const string CLEAR_FILL_ERASE_BUFFER = "C_FE_B";
	/// <summary>
	/// This value is identical to its constant's name, as are LOAD_STRINGS, SET_NUMBER_FORMAT,
	/// START_FILE_PROCESS, STOP_FILE_PROCESS, SEND_FILE_RANGES_FILE_PROCESS and TRIM. For these,
	/// nameof(...) gives the same string, but for most other members it does not, so nameof cannot
	/// stand in for the value in general.
	/// </summary>
	public const string SWITCH_COMPRESSION = "SWITCH_COMPRESSION";
	public const string GET_LAST_SECTOR_FOR_HEX_VIEWER = "GLSFHV";
	public const string GET_CHECKSUM_CALCULATION_STATE = "SGCCS";

	/// <summary>
	/// "CCSTHR" starts with "CC", which is COM_CLOSE's code further down. The two differ only once
	/// a match looks past the second character.
	/// </summary>
	public const string CHECKSUM_CALCULATION_STATE_TO_HASH_RESULT = "CCSTHR";
	public const string IDE_CONTROLLER_IS_ACTIVE = "ICIA";
	public const string GPIO_BULK_WRITE = "GW";
	public const string GPIO_BULK_READ = "GR";
	public const string GPIO_BEGIN_OPERATION = "GBO";
	public const string GPIO_END_OPERATION = "GEO";
	public const string GPIO_GET_LAST_UNIT_STATE = "GUS";
	public const string COM_IS_OPEN = "CIO";
	public const string COM_GET_RECEIVED_BYTES_THRESHOLD = "CGRBT";
	public const string COM_SET_RECEIVED_BYTES_THRESHOLD = "CSRBT";
	public const string COM_GET_BAUD_RATE = "CGBR";
	public const string COM_SET_BAUD_RATE = "CSBR";
	public const string COM_GET_PORT_NAME = "CGPN";
	public const string COM_SET_PORT_NAME = "CSPN";
	/// <summary>
	/// Several COM_ codes are prefixes of other codes. "CO" begins "COPFOT", "CR" begins "CRP" and
	/// "CRB", and "CW" begins "CWB". Matching by prefix would confuse each of these pairs.
	/// </summary>
	public const string COM_CLOSE = "CC";
	public const string COM_OPEN = "CO";
	public const string COM_READ = "CR";
	public const string COM_WRITE = "CW";
	public const string COM_READ_BYTES = "CRB";
	public const string COM_WRITE_BYTES = "CWB";
	public const string COM_DATA_RECEIVED = "CDR";
	public const string LOG_GET_LAST_RECORDS = "LGLR";
	public const string MEDIA_SCAN_START = "MS_START";
	public const string MEDIA_SCAN_END = "MS_END";
	public const string MEDIA_SCAN_FLUSH_RESULTS = "MS_FR";
	public const string START_COMPARING_ON_ETHERNET = "START_COMP";
	public const string STOP_COMPARING_ON_ETHERNET = "STOP_COMP";
	public const string FLUSH_COMPARING_RESULTS = "F_COMP_R";
	public const string START_CALCULATE_HASH_ON_ETHERNET = "START_CALC_HASH";
	/// <summary>
	/// "F_CALC_HASH_RES" and FLUSH_CALCULATE_HASH_SEGMENTED's "F_CALC_HASH_SEG" share their first
	/// 12 characters, "F_CALC_HASH_". They differ only in the last three, so a comparison that
	/// truncates the strings would treat them as one.
	/// </summary>
	public const string FLUSH_CALCULATE_HASH_RESULTS = "F_CALC_HASH_RES";

	public const string FLUSH_CALCULATE_HASH_SEGMENTED = "F_CALC_HASH_SEG";
	public const string STOP_CALCULATE_HASH_SEGMENTED = "STOP_CALC_HASH_SEG";
	public const string GET_CALCULATE_HASH_CHECKSUM = "GET_CALC_HASH_CHECKSUM";
	public const string SEND_BLOCK_OF_SEGMENTS = "SBOS";

	public const string START_SEGMENTED_HASH_VERIFICATION = "START_VER_SEG_HASH";
	public const string ADD_SEGMENT_TO_VERIFY = "ADD_SEG_TO_VER";
	public const string GET_VERIFYING_SEGMENT_CHECKSUM = "GET_VER_SEG_CHECKSUM";
	/// <summary>
	/// START_WW, FLUSH_WW_RES and STOP_WW all contain "WW", which is also WRITE_WORD's complete
	/// code. Only an exact comparison keeps WRITE_WORD apart from them.
	/// </summary>
	public const string START_WRITE_WORKER = "START_WW";
	public const string PUT_BLOCK_IN_WRITING_QUEUE = "PBIWQ";
	public const string FLUSH_WRITING_RESULTS = "FLUSH_WW_RES";
	public const string STOP_WRITE_WORKER = "STOP_WW";
	public const string START_FILE_PROCESS = "START_FILE_PROCESS";

	public const string STOP_FILE_PROCESS = "STOP_FILE_PROCESS";
	public const string FLUSH_FILE_PROCESS = "F_FILE_PROCESS";
	public const string SEND_FILE_RANGES_FILE_PROCESS = "SEND_FILE_RANGES_FILE_PROCESS";
	public const string COMPARE_BLOCK_WITH_PATTERN = "CBWP";
	public const string RUN_SH_COMMANDS = "RSC";

	public const string START_FILL_ERASER = "START_FE";
	public const string STOP_FILL_ERASER = "STOP_FE";
	public const string START_FORMAT_NVM = "START_FNVM";
	public const string STOP_FORMAT_NVM = "STOP_FNVM";
	public const string START_SANITIZE_NVM = "START_SNVM";
	/// <summary>
	/// The fill-eraser codes "START_FE", "STOP_FE" and "F_FE_R" share the "FE" fragment with
	/// CLEAR_FILL_ERASE_BUFFER's "C_FE_B". All four remain distinct as whole strings.
	/// </summary>
	public const string FLUSH_FILL_ERASER_RESULTS = "F_FE_R";

	public const string GET_CONNECTED_USER = "GCU";
	public const string GET_SERVER_INFORMATION = "GSI";
	public const string DS2_GET_STATIC_IP_CARD_INFO = "GSICI";
	public const string RESET_SERVER_SOCKETS = "RSS";
	public const string SEND_LARGE_DATA = "SLD";
	public const string FLUSH_SIGNATURE_FINDER_RESULTS = "F_SF_R";
	public const string JUST_SEND_BYTES = "JSB";
	public const string FREE_ALL_COPY_BUFFERS = "FACB";

	public const string READ_NATIVE_MAX_ADDRESS = "RNMA";
	public const string READ_ACCESSIBLE_MAX_ADDRESS = "RAMA";

	public const string READ_SMART = "RSMART";
	public const string SMART_STATUS = "SSTATUS";

	public const string MAKE_BAD = "MB";
	public const string TRIM = "TRIM";

	public const string SET_MAX_ADDRESS = "SMA";

	public const string READ_VERIFY = "RVERIFY";
	public const string READ_SECTOR_MEDIA_CHECK = "RSMC";
	public const string READ_VERIFY_MEDIA_CHECK = "RVMC";
	public const string WAIT_READY = "WAITRDY";

	public const string SCSI_START_STOP_UNIT = "SCSISU";

	public const string SWITCH_PORT_INTERRUPTS = "SPI";
	public const string CHECK_DEVICE_ATTACHED_FOR_ALL = "CDAFA";
	/// <summary>
	/// "SB" is the first two characters of SEND_BLOCK_OF_SEGMENTS's "SBOS". An exact comparison is
	/// needed to tell them apart.
	/// </summary>
	public const string SHOW_BUFFERS = "SB";
	public const string GET_PORT_CALIBRATION = "GPT";
	public const string GET_SYSTEM_DIAGIONSTIC_INFORMATION = "GSDI";
	public const string SWITCH_SERVER_LOGGING = "SSL";
	public const string CHECK_SERVER_LOGGING = "CSL";
	public const string SET_DEVICE_FAMILY = "SDF";
	public const string GET_SMART_TABLE_HOLDER = "GSTH";
	public const string GET_NVME_SMART_TABLE = "GNST";
	public const string GET_NVME_SANITIZE_LOG = "GNVMSL";
	public const string GET_NVME_STATUS_REGISTERS = "GNVMSR";
	public const string GET_NVME_TEMPERATURE_TRESHOLD_FEATURE = "GNVMTF";
	public const string GET_SMART_TEMPERATURE_HISTORY = "GSTMP";
	public const string GET_SMART_ATTRIBUTE_NAME = "GSAN";
	public const string FLUSH_IMAGING_HASH_SEGMENTED = "FIHS";
	public const string SCSI_TYPE_PROTECTION = "STP";

	/// <summary>
	/// The IMAGING_ event codes in this block are mostly two or three letters, such as "BP", "WE",
	/// "OJ" and "ODC". Each differs from the similar short codes "WB" and "WW" in at least one
	/// character.
	/// </summary>
	public const string IMAGING_FIND_NEXT_BLOCK = "FNB";
	public const string IMAGING_BLOCK_PROCESSED = "BP";
	public const string IMAGING_IS_IMAGER_CONNECTED = "IIIC";
	public const string IMAGING_WRITE_ERROR = "WE";
	public const string IMAGING_WRITE_REMOTE_TARGETS = "WRT";
	public const string IMAGING_NOTIFY_GROWING_PROGRESS = "NGP";
	public const string IMAGING_ON_PROCEED_TO_NEXT_PASS = "OPTNP";
	public const string IMAGING_ON_DIRECTION_CHANGED = "ODC";
	public const string IMAGING_ON_JUMP = "OJ";

	public const string READ_CLIENT_DEVICE = "RCD";
	public const string ACTIVATE_FAKE_BADS = "AFBAD";
	public const string DEACTIVATE_FAKE_BADS = "DFBAD";
	public const string CLEAR_FAKE_BADS = "CFBAD";
	public const string MAKE_FAKE_BADS = "MFBAD";
	public const string GET_STATUS_FAKE_BADS = "STATFBAD";
	public const string IMAGING_FLUSH_LOGS = "IFL";
	public const string IMAGING_FLUSH_ARTIFACTS = "IFA";
	public const string IMAGING_FLUSH_ENTROPY = "IFE";
	public const string IMAGING_STOP_ARTIFACTS = "ISA";
	public const string IMAGING_STOP_SIGNATURE = "ISS";
	public const string VALIDATE_REGULAR_EXPRESSIONS = "VRE";
	public const string START_IMAGING = "SI";
	public const string IMAGING_PREPARE = "IP";
	public const string IMAGING_MANUAL_JUMP = "MJ";
	/// <summary>
	/// "IPAUSE" begins with "IP", which is IMAGING_PREPARE's complete code two lines above. A
	/// prefix test for "IP" would also match a pause.
	/// </summary>
	public const string IMAGING_PAUSE = "IPAUSE";
	public const string IMAGING_BEGIN_STOP = "IBS";
	/// <summary>
	/// "IF" is the first two characters of "IFL", "IFA" and "IFE" (IMAGING_FLUSH_LOGS,
	/// IMAGING_FLUSH_ARTIFACTS, IMAGING_FLUSH_ENTROPY). Recognising IMAGING_FINISHED therefore
	/// needs whole-string equality.
	/// </summary>
	public const string IMAGING_FINISHED = "IF";
	public const string IMAGING_APPLY_SETTINGS_ON_SERVER = "ASS";
	public const string IMAGING_GET_SPEED_STATS = "IGSS";
	public const string IMAGING_BITLOCKER_GUID_FOUND = "IBGF";

	public const string ARTIFACTS_FINDER_START = "AFS";
	public const string ARTIFACTS_FINDER_FLUSH_ARTIFACTS = "AFFA";
	public const string ARTIFACTS_FINDER_FLUSH_RESULTS = "AFFR";
	public const string MAP_CLIENT_DEVICE = "MCD";
	public const string UNMAP_CLIENT_DEVICE = "UMCD";
	/// <summary>
	/// "SW" begins both "SW_WR" on the next line and the "SWITCH_COMPRESSION" code. Any lookup that
	/// treats codes as prefixes would send all three to STOP_WORKER.
	/// </summary>
	public const string STOP_WORKER = "SW";
	public const string STOP_WORKER_WITHOUT_REMOVE = "SW_WR";
	public const string IMAGING_IS_SECTOR_PROCESSED = "IISP";
	public const string GET_MAC_ADDRESS_OF_ETHERNET_CARD = "GMAOEC";
	
	// Scripts

	public const string SCRIPT_START = "S_START";
	/// <summary>
	/// The script codes share the "S_" prefix. No other code here starts with "S_", so a check on
	/// that prefix finds only this pair.
	/// </summary>
	public const string SCRIPT_GET_LOG = "S_GL";

	public const string LOAD_STRINGS = "LOAD_STRINGS";
	public const string SET_NUMBER_FORMAT = "SET_NUMBER_FORMAT";
	
	public const string INIT_CHANNEL = "IC";
	public const string GET_VENDOR_AND_PRODUCT_ID = "GVAPI";
	public const string GET_VENDOR_ID_NVME = "GVIDNVME";
	public const string IS_READ_ONLY_MODE = "IROM";

	public const string AUTOCHECKER_GET_WIDTH_SPEED = "AGWS";
	public const string IS_WD_LOCKED = "IUWDL";
	public const string SET_CLIENT_DATE = "SCD";

	public const string CONFIGURE_EMULATED_DEVICE = "CED";
	public const string GET_EMULATED_DEVICE_CONFIGURATION = "GEDC";
	public const string GET_EMULATED_HEAD = "GEH";
	public const string START_HEX_FINDER = "START_HF";
	public const string STOP_HEX_FINDER = "STOP_HF";
	public const string FLUSH_HEX_FINDER_STATE = "FLUSH_HF_STATE";

	/// <summary>
	/// Every ISCSI_ value begins with "ISCSI", and the six codes differ only in the letters that
	/// follow. None is a prefix of another, so each still matches only itself under an exact
	/// comparison.
	/// </summary>
	public const string ISCSI_GET_INITIATOR_IQN = "ISCSIGII";
	public const string ISCSI_SEARCH_TARGETS = "ISCSIST";
	public const string ISCSI_CONNECT_TO_TARGET = "ISCSICTT";
	public const string ISCSI_MAP_LUN = "ISCSIML";
	public const string ISCSI_UNMAP_LUN = "ISCSIUL";
	public const string ISCSI_DISCONNECT_FROM_TARGET = "ISCSIDFT";
}
