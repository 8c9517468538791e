using System;

using Common;
using Common.Logical;

namespace EWFLib
{
    /// <summary>
    /// Provides an access to EWF file
    /// </summary>
    public interface IEWF : IBaseFile
    {
        /// <summary>
        /// Extension of the first segment of a physical image; logical images use the L01 form
        /// below.
        /// </summary>
        const string EWF_EXTENSION = ".E01";
        const string EWF_L01_EXTENSION = ".L01";

        /// <summary>
        /// Gets and sets examiner name
        /// </summary>
        string ExaminerName { get; set; }

        /// <summary>
        /// Gets and sets evidence number
        /// </summary>
        string EvidenceNumber { get; set; }

        /// <summary>
        /// Gets and sets notes
        /// </summary>
        string Notes { get; set; }

        /// <summary>
        /// Gets and sets description
        /// </summary>
        string Description { get; set; }

        /// <summary>
        /// Gets and sets case number
        /// </summary>
        string CaseNumber { get; set; }

        /// <summary>
        /// Gets and sets compression level
        /// </summary>
        EWFCompressionLevel CompressionLevel { get; set; }

        /// <summary>
        /// Gets a value indicating whether opened file is read only
        /// </summary>
        bool IsReadOnly { get; }

        /// <summary>
        /// Gets and sets a value indicating whether EWF file is corrupted
        ///
        /// If calling just <see cref="ILogicalFile"/> APIs, and <see cref="IsEWFCorrupted"/> is true,
        /// you should call <see cref="Repair"/> to avoid data corruption.
        ///
        /// </summary>
        bool IsEWFCorrupted { get; }

        /// <summary>
        /// Repairs the EWF by regenerating its table.
        /// </summary>
        /// <remarks>Quite experimental. File offset is taken from sectors section, so can be a bit incorrect sometimes, especially in EWF-S01.</remarks>
        void Repair(EWFSave chunksOffsetsPath);

        /// <summary>
        /// Create a new string-preserving EWF image for the target directory
        /// </summary>
        /// <param name="size">Actual image size (will be rounded to a multiple of 64 bytes </param>
        /// <returns>EWFSave wrapper object</returns>
        EWFSave GetEWFSave(ulong size);

        /// <summary>
        /// Gets a root directory of a logical EWF image
        /// </summary>
        /// <exception cref="NotSupportedException">An image is not a logical image</exception>
        /// <seealso cref="IEWFTargetType.IsLogical"/>
        ILogicalImagingTargetContainer GetRootDirectory();
    }
}
