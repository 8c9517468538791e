/*
 * Holds case and source-disk metadata for an AFF4 container as unmanaged UTF-16 string pointers
 * plus numeric fields, in a layout passed by ref to native create and read calls. Strings are
 * converted when the struct is built, and each read of a property decodes them again. Equality and
 * hashing work on the decoded text. CheckMetadataLength enforces the MAX_* limits by throwing
 * Aff4MetadataTooLongException for the first field that is too long.
 */
using System.Runtime.InteropServices;
using ATADevices.EWFImageFile.Exceptions;

namespace Aff4
{
    public struct Aff4Metadata
    {
        /// <summary>
        /// Maximum lengths in UTF-16 characters, as counted by string.Length. A value exactly at
        /// the limit passes, and one more character throws.
        /// </summary>
        public const int MAX_EVIDENCE_NUMBER = 50;
        public const int MAX_EXAMINER_NAME = 50;
        public const int MAX_CASE_NAME = 50;
        public const int MAX_CASE_DESCRIPTION = 200;
        public const int MAX_DISK_MODEL = 50;
        public const int MAX_DISK_SERIAL = 50;
        public const int MAX_DISK_INTERFACE = 50;
        public const int MAX_DISK_NAME = 100;

        /// <summary>
        /// Zero for a null or empty string; the matching property then returns an empty string.
        /// </summary>
        private readonly nint EvidenceNumberPtr;
        private readonly nint ExaminerNamePtr;
        private readonly nint CaseNamePtr;
        private readonly nint CaseDescriptionPtr;
        private readonly nint DiskModelPtr;
        private readonly nint DiskSerialPtr;
        private readonly nint DiskInterfaceTypePtr;
        private readonly nint DiskDeviceNamePtr;

        /// <summary>
        /// Plain numeric fields follow the pointers; the compression level is stored as an int, not
        /// as the enum.
        /// </summary>
        public readonly int SectorSize;
        public readonly long SectorCount;
        public readonly int CompressionLevel;

        public Aff4Metadata(string evidenceNumber, string examinerName, string caseName,
            string caseDescription, string diskModel, string diskSerial,
            string diskInterfaceType, string diskDeviceName, int sectorSize,
            long sectorCount, Aff4CompressionLevel compressionLevel)
        {
            EvidenceNumberPtr = Util.ToPtr(evidenceNumber);
            ExaminerNamePtr = Util.ToPtr(examinerName);
            CaseNamePtr = Util.ToPtr(caseName);
            CaseDescriptionPtr = Util.ToPtr(caseDescription);
            DiskModelPtr = Util.ToPtr(diskModel);
            DiskSerialPtr = Util.ToPtr(diskSerial);
            DiskInterfaceTypePtr = Util.ToPtr(diskInterfaceType);
            DiskDeviceNamePtr = Util.ToPtr(diskDeviceName);
            SectorSize = sectorSize;
            SectorCount = sectorCount;
            // The enum is cast to its underlying value so the native side receives an integer.
            CompressionLevel = (int)compressionLevel;
        }

        public override bool Equals(object? obj)
        {
            if (obj is Aff4Metadata metadata)
            {
                return this == metadata;
            }

            return false;
        }

        public string EvidenceNumber => Util.FromPtr(EvidenceNumberPtr);
        public string ExaminerName => Util.FromPtr(ExaminerNamePtr);
        public string CaseName => Util.FromPtr(CaseNamePtr);
        public string CaseDescription => Util.FromPtr(CaseDescriptionPtr);
        public string DiskModel => Util.FromPtr(DiskModelPtr);
        public string DiskSerial => Util.FromPtr(DiskSerialPtr);
        public string DiskInterfaceType => Util.FromPtr(DiskInterfaceTypePtr);
        public string DiskDeviceName => Util.FromPtr(DiskDeviceNamePtr);

        #region Equality comparison

        /// <summary>
        /// Combines the string hashes by XOR; sector count and compression level are joined with
        /// AND before the final XOR.
        /// </summary>
        public override int GetHashCode()
        {
            return EvidenceNumber.GetHashCode() ^
                   ExaminerName.GetHashCode() ^
                   CaseName.GetHashCode() ^
                   CaseDescription.GetHashCode() ^
                   DiskModel.GetHashCode() ^
                   DiskSerial.GetHashCode() ^
                   DiskInterfaceType.GetHashCode() ^
                   DiskDeviceName.GetHashCode() ^
                   SectorSize.GetHashCode() ^
                   (SectorCount.GetHashCode() &
                    CompressionLevel.GetHashCode());
        }

        /// <summary>
        /// Compares decoded text, so copies built from equal strings are equal even though they
        /// hold different pointers.
        /// </summary>
        public static bool operator ==(Aff4Metadata x, Aff4Metadata y)
        {
            return (x.EvidenceNumber == y.EvidenceNumber) &&
                   (x.ExaminerName == y.ExaminerName) &&
                   (x.CaseName == y.CaseName) &&
                   (x.CaseDescription == y.CaseDescription) &&
                   (x.DiskModel == y.DiskModel) &&
                   (x.DiskSerial == y.DiskSerial) &&
                   (x.DiskInterfaceType == y.DiskInterfaceType) &&
                   (x.DiskDeviceName == y.DiskDeviceName) &&
                   (x.SectorSize == y.SectorSize) &&
                   (x.SectorCount == y.SectorCount) &&
                   (x.CompressionLevel == y.CompressionLevel);
        }

        public static bool operator !=(Aff4Metadata x, Aff4Metadata y)
        {
            return !(x == y);
        }

        #endregion

        #region Length check

        /// <summary>
        /// Perform lengh checks on object' strings. Throws if a member is longer than its constant
        /// MAX_* value
        /// </summary>
        /// <exception cref="Aff4MetadataTooLongException">Thrown if a string member is too
        /// long</exception>
        public static void CheckMetadataLength(Aff4Metadata md)
        {
            // Properties never return null, so only over-long values can fail here.
            CheckMetadataLength(md.EvidenceNumber, md.ExaminerName, md.CaseName,
                md.CaseDescription,
                md.DiskModel, md.DiskSerial, md.DiskInterfaceType, md.DiskDeviceName);
        }

        /// <summary>
        /// Perform lengh checks on the parameters. Throws if a parameter is longer than its constant
        /// MAX_* value
        /// </summary>
        /// <exception cref="Aff4MetadataTooLongException">Thrown if a string is too long</exception>
        public static void CheckMetadataLength(string evidenceNumber, string examinerName,
            string caseName, string caseDescription,
            string diskModel, string diskSerial, string interfaceType,
            string diskDeviceName)
        {
            // Fields are checked in this order, and the first one too long throws; a 201-character
            // description passes the earlier checks and then throws with CaseDescription.
            CheckLength(evidenceNumber, MAX_EVIDENCE_NUMBER, Aff4MetadataField.EvidenceNumber);
            CheckLength(examinerName, MAX_EXAMINER_NAME, Aff4MetadataField.ExaminerName);
            CheckLength(caseName, MAX_CASE_NAME, Aff4MetadataField.CaseName);
            CheckLength(caseDescription, MAX_CASE_DESCRIPTION, Aff4MetadataField.CaseDescription);
            CheckLength(diskModel, MAX_DISK_MODEL, Aff4MetadataField.DiskModel);
            CheckLength(diskSerial, MAX_DISK_SERIAL, Aff4MetadataField.DiskSerial);
            CheckLength(interfaceType, MAX_DISK_INTERFACE, Aff4MetadataField.InterfaceType);
            CheckLength(diskDeviceName, MAX_DISK_NAME, Aff4MetadataField.DiskDeviceName);
        }

        private static void CheckLength(string value, int len, Aff4MetadataField field)
        {
            // A null string is accepted, so only the string overload can pass one, and missing
            // values are never rejected.
            if (value is not null && value.Length > len)
            {
                throw new Aff4MetadataTooLongException(field);
            }
        }

        #endregion
    }
}
