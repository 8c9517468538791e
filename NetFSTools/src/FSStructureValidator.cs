/*
 * Base for the validators FSScanner runs on each sector-sized slice: Validate reports whether the
 * slice is, looks like or is not the structure, and may return a tag through tagValue.
 */
using Common;
using System.Runtime.Serialization;

namespace NetFSTools
{
    public abstract class FSStructureValidator : ISerializable
    {
        public abstract EStructureClass Class { get; }
        public abstract EStructureComplexity Complexity { get; }
        public abstract EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref uint tagValue);

        /// <summary>
        /// The results callers compare Validate against.
        /// </summary>
        public static class ValidationResults
        {
            /// <summary>
            /// Lets callers test for a miss without naming Invalid.
            /// </summary>
            public const EStructureValidationStatus NotThisStructure = EStructureValidationStatus.Invalid;
        }
        

        /// <summary>
        /// Writes nothing into the serialization info.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {

        }
    }
}
