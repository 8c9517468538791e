/*
 * Values rise with confidence, from Invalid 0 to Valid 2, so numeric comparisons order them.
 */
namespace NetFSTools;

public enum EStructureValidationStatus
{
    Valid = 2,
    LooksLike = 1,
    Invalid = 0
}
