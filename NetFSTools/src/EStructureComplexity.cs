/*
 * Three ordered complexity grades, from Simple 0 to Hard 2.
 */
namespace NetFSTools;

public enum EStructureComplexity
{
    Simple = 0,
    Medium = 1,
    Hard = 2
}
