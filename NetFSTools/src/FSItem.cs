/*
 * Models a file-system entry apart from any disk format. The abstract FSItem holds the name,
 * dates, size, attributes, parent directory and opaque per-file-system tags, and FSFileItem and
 * FSDirectoryItem specialise it. Equality rests on the two tags plus the name, and FSFileItem also
 * requires equal sizes. Hashing uses the name alone, so equal items hash alike. Several views are
 * worked out on each read: the name is split at its first colon into base and stream parts, and
 * the hidden, deleted and archive flags are single bits of the one Attributes value.
 */
using System;
using Common;

namespace NetFSTools
{
    public abstract class FSItem
    {
        string __Name;
        DateTime __CreateDate;
        ulong __Size;
        DateTime __ModifyDate;
        FileAttributes __Attributes;
        FSDirectoryItem __Parent;
        /// <summary>
        /// Bit 0 backs IsUserSelected, and that property's setter leaves the other bits as they
        /// are.
        /// </summary>
        byte __UserBits;
        uint __Number;	// Actual Inode Number for Linux, or MFT Number for NTFS
        /// <summary>
        /// Identity tags set by the file-system reader; together with the name they decide whether
        /// two items are equal.
        /// </summary>
        object __FSDependedTag;
        object __FSDependedParentTag;
        object __RecoverInformation;

        #region comparings members
        /// <summary>
        /// Tags are compared by value with object.Equals, so boxed values such as ulong MFT references
        /// match when their values are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            // A null or non-FSItem argument fails this type test and yields false.
            if (obj is FSItem)
            {
                FSItem X = (FSItem)obj;
                return (object.Equals(X.FSDependedTag, __FSDependedTag) &&
                    object.Equals(X.FSDependedParentTag, __FSDependedParentTag) &&
                    X.Name == __Name);
            }
            return false;
        }
        // MFT Number for NTFS or File Inode Number for Linux File System
        public uint Number
        {
            get { return __Number; }
            set { __Number = value; }
        }
        public bool IsUserSelected
        {
            get { return (__UserBits & 0x1) == 1; }
            // Clearing masks with 0xfe, so only bit 0 drops and any other bits in __UserBits stay
            // set.
            set { if (value) { __UserBits |= 0x1; } else { __UserBits &= 0xfe; } }
        }
        public override int GetHashCode()
        {
            // The name alone is enough, because Equals also requires equal names; Name must be
            // non-null or this call throws.
            return __Name.GetHashCode();
        }
        #endregion

        #region properties
        /// <summary> Gets or sets the item's name</summary>
        public string Name
        {
            get { return __Name; }
            set { __Name = value; }
        }

        public string NameStr
        {
            get
            {
                // A nonzero Number is shown in brackets: Name "a.txt:ads" with Number 42 gives
                // "a.txt (42):ads", and "a.txt" gives "a.txt (42)"; with Number 0 the Name comes
                // back unchanged.
                if (Number > 0)
                {
                    string streamName = StreamName;
                    if (streamName != "")
                        return BasicName + " (" + Number + "):" + StreamName;
                    else
                        return BasicName + " (" + Number + ")";
                }
                else
                    return Name;
            }
        }

        public string StreamName
        {
            get
            {
                // Only a colon after the first character counts as a stream separator: "a:b"
                // yields "b", while ":b" or "ab" yield an empty string.
                int indexColon = Name.IndexOf(":");

                if (indexColon > 0)
                    return Name.Substring(indexColon + 1);
                else
                    return "";
            }
        }

        public string BasicName
        {
            get
            {
                // Mirrors StreamName: "a:b:c" gives "a" here and "b:c" there, so a name with a
                // stream is rebuilt as BasicName + ":" + StreamName.
                int indexColon = Name.IndexOf(":");

                if (indexColon > 0)
                    return Name.Substring(0, indexColon);
                else
                    return Name;
            }
        }

        /// <summary> Gets or sets the item's creation date</summary>
        public DateTime CreateDate
        {
            get { return __CreateDate; }
            set { __CreateDate = value; }
        }
        /// <summary> Gets or sets the item's last modification date </summary>
        public DateTime ModifyDate
        {
            get { return __ModifyDate; }
            set { __ModifyDate = value; }
        }
        /// <summary> Gets or sets the item's basic file attributes </summary>
        public FileAttributes Attributes
        {
            get { return __Attributes; }
            set { __Attributes = value; }
        }
        /// <summary> Gets or sets the item's parent folder </summary>
        public FSDirectoryItem Parent
        {
            get { return __Parent; }
            set { __Parent = value; }
        }
        public bool IsHidden
        {
            get { return (__Attributes & FileAttributes.Hidden) == FileAttributes.Hidden; }
            set
            {
                // Setting or clearing touches only the Hidden bit, and IsDeleted and IsArchive
                // below do the same with their own bits.
                if (value)
                    __Attributes |= FileAttributes.Hidden;
                else
                    __Attributes &= ~FileAttributes.Hidden;
            }
        }
        public bool IsDeleted
        {
            get { return (__Attributes & FileAttributes.Deleted) == FileAttributes.Deleted; }
            set
            {
                if (value)
                    __Attributes |= FileAttributes.Deleted;
                else
                    __Attributes &= ~FileAttributes.Deleted;
            }
        }
        public bool IsArchive
        {
            get { return (__Attributes & FileAttributes.Archive) == FileAttributes.Archive; }
            set
            {
                if (value)
                    __Attributes |= FileAttributes.Archive;
                else
                    __Attributes &= ~FileAttributes.Archive;
            }
        }
        public object FSDependedTag
        {
            get { return __FSDependedTag; }
            set { __FSDependedTag = value; }
        }
        public object FSDependedParentTag
        {
            get { return __FSDependedParentTag; }
            set { __FSDependedParentTag = value; }
        }
        public object RecoverInformation
        {
            get { return __RecoverInformation; }
            set { __RecoverInformation = value; }
        }
        /// <summary> Gets the item's size string </summary>
        public string SizeStr
        {
            get { return FsHelper.FriendlySizeStr(__Size); }
        }
        /// <summary> Gets or sets the item's actual file size </summary>
        public ulong SizeValue
        {
            get { return __Size; }
            set { __Size = value; }
        }
        #endregion
    }

    public class FSFileItem : FSItem
    {
        public override int GetHashCode()
        {
            // Stays in step with the base: equal files share a name, so the name hash is still
            // valid even though size also takes part in Equals.
            return base.GetHashCode();
        }
        public override bool Equals(object obj)
        {
            // Both sides must be FSFileItem and pass the base tag-and-name test before sizes are
            // compared, so a directory item never matches a file here.
            if (obj is FSFileItem && base.Equals(obj))
            {
                FSFileItem X = (FSFileItem)obj;
                return (X.SizeValue == this.SizeValue);
            }
            return false;
        }
    }

    /// <summary>
    /// Adds nothing to FSItem, so directories are matched on tags and name only.
    /// </summary>
    public class FSDirectoryItem : FSItem
    {
    }
}
