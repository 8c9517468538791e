namespace Aff4
{
    /// <summary>
    /// Кастомный ENUM на уровни компрессии/декомпрессии (0 - 16 официальных,
    /// у нас дополнительно еще 2 - Snappy и None)
    /// </summary>
    public enum Aff4CompressionLevel
    {
        /// <summary>
        /// The numeric values are stored as they are, so renumbering would change how existing
        /// images are read.
        /// </summary>
        LZ4 = 16,
        SNAPPY = 2,
        ZLIB = 1,
        DEFLATE = 8,
        STORED = 0,
        /// <summary>
        /// This is outside every valid value and marks a method that was not recognised.
        /// </summary>
        UNKNOWN = -1,
    }
    /// <summary>
    /// имена полей-свойств в метаданных поток.
    /// </summary>
    public enum Aff4MetadataField
    {
        /// <summary>
        /// номер носителя (по нашей логике - серийный номер носителя)
        /// </summary>
        EvidenceNumber,
        /// <summary>
        /// имя эксперта.
        /// </summary>
        ExaminerName,
        /// <summary>
        /// кейс нейм.
        /// </summary>
        CaseName,
        /// <summary>
        /// кейс дескриптион.
        /// </summary>
        CaseDescription,
        /// <summary>
        /// These fields have no comments. They follow the four fields above, and their order is
        /// kept.
        /// </summary>
        DiskSerial,
        DiskModel,
        InterfaceType,
        DiskDeviceName,
    }
}
