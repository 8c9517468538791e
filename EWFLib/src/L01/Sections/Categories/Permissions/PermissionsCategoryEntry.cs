/*
 * A node of the permissions tree, exposing name, security identifier, property type, access mask
 * and one further field as strings in the base map under short keys. It also maps PermissionType
 * to the text stored as property type. New entries start empty, with property type Unknown and the
 * last field "0".
 */
using System;
using System.Collections.Generic;

namespace EWFLib.L01.Sections.Categories.Permissions
{
    internal class PermissionsCategoryEntry : TreeEntry<PermissionsCategoryEntry>
    {
        protected override string FirstLineUnknown => "0";

        public PermissionsCategoryEntry(IReadOnlyList<string> types)
            : base(types, t => new PermissionsCategoryEntry(t))
        {
            Name = string.Empty;
            SecurityIdentifier = string.Empty;
            // Stores "10", the text for PermissionType.Unknown.
            PropertyType = PermissionType.Unknown.GetValue();
            AccessMask = string.Empty;
            Unknown = "0";
        }

        public string Name
        {
            get => GetString("n", "");
            set => SetString("n", value);
        }

        public string SecurityIdentifier
        {
            get => GetString("s", "");
            set => SetString("s", value);
        }

        public string PropertyType
        {
            get => GetString("pr", "");
            set => SetString("pr", value);
        }

        public string AccessMask
        {
            get => GetString("nta", "");
            set => SetString("nta", value);
        }

        public string Unknown
        {
            get => GetString("nti", "");
            set => SetString("nti", value);
        }
    }

    internal static class PermissionTypeExtensions
    {
        /// <summary>
        /// The owner or category root is written as an empty value.
        /// </summary>
        private const string OwnerOrCategoryRoot = "";
        private const string Group = "1";
        private const string Allow = "2";
        private const string Other = "6";
        private const string Unknown = "10";
        
        /// <summary>
        /// Gets a value corresponding to the permission type.
        /// (empty) - OwnerOrCategoryRoot
        /// 1 - Group
        /// 2 - Allow
        /// 6 - Other
        /// 10 - Unknown
        /// </summary>
        /// <param name="permissionType">The permission type.</param>
        /// <returns>The value.</returns>
        /// <exception cref="ArgumentOutOfRangeException">If the permission type isn't any of the defined ones.</exception>
        public static string GetValue(this PermissionType permissionType)
        {
            return permissionType switch
            {
                PermissionType.OwnerOrCategoryRoot => OwnerOrCategoryRoot,
                PermissionType.Group => Group,
                PermissionType.Allow => Allow,
                PermissionType.Other => Other,
                PermissionType.Unknown => Unknown,
                _ => throw new ArgumentOutOfRangeException(nameof(permissionType), permissionType, null)
            };
        }
    }
}
