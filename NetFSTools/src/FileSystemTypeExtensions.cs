/*
 * Turns a FileSystemType value into a display name through an extension method, so callers can
 * write type.ConvertFromEnumToString(). Each listed member maps to a fixed label, except Unknown,
 * which is read through Str.Get. Any value without a case yields an empty string.
 */
using Common;

namespace NetFSTools
{
    public static class FileSystemTypeExtensions
    {
        public static string ConvertFromEnumToString(this FileSystemType type)
        {
            // Labels do not always match member names: the ext members give lower case and HFSPlus
            // gives "HFS+", so ToString() cannot replace this switch.
            switch (type)
            {
                case FileSystemType.FAT12:
                    {
                        return "FAT12";
                    }

                case FileSystemType.FAT16:
                    {
                        return "FAT16";
                    }

                case FileSystemType.FAT32:
                    {
                        return "FAT32";
                    }

                case FileSystemType.Invalid:
                    {
                        return "Invalid";
                    }

                case FileSystemType.NTFS:
                    {
                        return "NTFS";
                    }

                case FileSystemType.EXT2:
                    {
                        return "ext2";
                    }

                case FileSystemType.EXT3:
                    {
                        return "ext3";
                    }

                case FileSystemType.EXT4:
                    {
                        return "ext4";
                    }

                case FileSystemType.HFS:
                    {
                        return "HFS";
                    }

                case FileSystemType.HFSPlus:
                    {
                        // Reading a label back into a member needs this same mapping, since "HFS+"
                        // is not a valid member name.
                        return "HFS+";
                    }

                case FileSystemType.HFSX:
                    {
                        return "HFSX";
                    }

                case FileSystemType.exFAT:
                    {
                        return "exFAT";
                    }

                case FileSystemType.APFS:
                    {
                        return "APFS";
                    }

                case FileSystemType.XFS:
                    {
                        return "XFS";
                    }

                case FileSystemType.BTRFS:
                    {
                        return "BTRFS";
                    }

                case FileSystemType.LVM:
                    {
                        return "LVM";
                    }

                case FileSystemType.Unknown:
                    {
                        return Str.Get("Common_Unknown");
                    }

            }

            // Reached for any value outside the listed cases, such as an integer cast to
            // FileSystemType; the caller gets an empty string, not an exception.
            return "";
        }
    }
}
