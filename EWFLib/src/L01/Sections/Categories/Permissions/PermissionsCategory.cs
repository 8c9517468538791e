/*
 * Permissions category: a tree of PermissionsCategoryEntry nodes, with its columns fixed by TYPES
 * when built through Create.
 */
using System.Collections.Generic;

namespace EWFLib.L01.Sections.Categories.Permissions
{
    /// <summary>
    /// Permission section that uses a tree structure to represent permissions.
    /// </summary>
    internal class PermissionsCategory : TreeCategory<PermissionsCategory, PermissionsCategoryEntry>
    {
        private static readonly string[] TYPES = ["p", "n", "s", "pr", "nta", "nti"];
        public const string ID = "perm";

        public PermissionsCategory(IReadOnlyList<string> types) 
            : base(types, t => new PermissionsCategoryEntry(t))
        {
        }

        public static PermissionsCategory Create()
        {
            return new PermissionsCategory(TYPES);
        }

        public override string CategoryId => ID;
    }
}
