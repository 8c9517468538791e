/*
 * Three verification depths: Quick 0, Normal 1 and Detailed 2.
 */
namespace NetFSTools;

public enum VerifyLevel
{
    Quick = 0,
    Normal = 1,
    Detailed = 2
}
