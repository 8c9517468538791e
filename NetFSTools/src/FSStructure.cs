using System;

namespace NetFSTools
{
    /// <summary>
    /// A structure that has a class tag value. Useful for performance reasons when multiple structures are stored
    /// and dynamic cast is undesirable
    /// </summary>
    [Serializable]
    public struct FSStructure
    {
        /// <summary>
        /// Being a struct, an FSStructure is copied on assignment. Changing Tag on a copy held in a
        /// local variable leaves the stored value unchanged.
        /// </summary>
        uint __Sector;
        uint __Tag;
        int __ValidatorIndex;

        /// <summary>
        /// Initialize an new instance of <see cref="FSStructure"/>
        /// </summary>
        /// <param name="sector">the sector of the FSStructure</param>
        /// <param name="tagValue">the type tag</param>
        public FSStructure(uint sector, int validatorIndex, uint tagValue)
        {
            __Sector = sector;
            __Tag = tagValue;
            __ValidatorIndex = validatorIndex;
        }

        /// <summary>
        /// Retrieves the sector of the FSStructure
        /// </summary>
        public uint Sector
        {
            get => __Sector;
        }

        /// <summary>
        /// Retrieves the index of the validator.
        /// </summary>
        public int ValidatorIndex
        {
            get => __ValidatorIndex;
        }

        /// <summary>
        /// The stored index means something only against the Validators of the context it was taken
        /// from. No bounds check is done here.
        /// </summary>
        public FSStructureValidator GetValidator(FSScannerContext context)
        {
            return context.Validators[__ValidatorIndex];
        }

        /// <summary>
        /// Retrieves the tag of the FSStructure
        /// </summary>
        public uint Tag
        {
            get => __Tag;
            set {
                __Tag = value;
            }
        }
    }
}
