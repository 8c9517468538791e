/*
 * Numeric codes, from 0 to 4, for the kind of an L01 permission entry.
 */
namespace EWFLib.L01.Sections.Categories.Permissions
{
    internal enum PermissionType
    {
        OwnerOrCategoryRoot = 0,
        Group = 1,
        Allow = 2,
        Other = 3,
        Unknown = 4
    }
}
