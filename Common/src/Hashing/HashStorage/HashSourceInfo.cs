/*
 * Inspects a text file of hexadecimal hashes to find which column holds a hash of a known length,
 * then extracts that column's hash from individual lines. The constructor reads at most the first
 * 16384 bytes and stops at the first non-empty line that AnalyseLine accepts. A line that is
 * wholly one known-length hex value marks a simple file; otherwise the line is split into columns
 * and each column's decoded length is recorded. Types then gathers every known hash type whose
 * length was recorded, and a valid file selects the first one, which fixes the column GetHash
 * reads from later lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections;

namespace Common.Hashing.HashStorage
{
   /// <summary>
   /// Информация о файле с хэшами
   /// </summary>
   public class HashSourceInfo
   {
      /// <summary>
      /// Decoded byte length of each column of the accepted line, in column order, with 0 for a
      /// column that did not decode; a simple file has one entry.
      /// </summary>
      private readonly List<Int32> __HashLengths;
      private readonly List<HashType> __Types;
      private readonly String __FilePath;
      private bool __IsSimple;
      private bool __IsValid;
      private HashType __SelectedHashType;
      /// <summary>
      /// Column that GetHash decodes; the SelectedHashType setter assigns it.
      /// </summary>
      private Int32 __SelectedCollumnIndex;
     
      #region properties

      public String ChunkName { get; set; }

      public HashType SelectedHashType
      {
         get
         {
            return __SelectedHashType;
         }
         set
         {
            __SelectedHashType = value;
            // IndexOf takes the first column with the type's length, so when two columns share a
            // length the leftmost one is used.
            var index = __HashLengths.IndexOf((int)__SelectedHashType.GetLength());
            if (index < 0)
            {
               throw new Exception("HashType not exist in collection");
            }
            __SelectedCollumnIndex = index;
         }
      }

      public List<HashType> Types
      {
         get { return __Types; }
      }

      public bool IsSimple
      {
         get { return __IsSimple; }
      }

      public Boolean IsValid
      {
         get { return __IsValid; }
      }

      public List<Int32> HashLengths
      {
         get { return __HashLengths; }
      }

      public String FilePath
      {
         get { return __FilePath; }
      }

      #endregion //properties

      /// <summary>
      /// Конструктор
      /// </summary>
      /// <param name="filePath">Путь к файлу хэшей</param>
      public HashSourceInfo(String filePath)
      {
         if (!File.Exists(filePath))
         {
            throw new ArgumentException(filePath);
         }

         __FilePath = filePath;
         __IsValid = false;
         __HashLengths = new List<int>();
         __Types = new List<HashType>();

         // Only this prefix of the file is examined, so the format is judged from the lines that
         // fall within the first 16384 bytes.
         var buffer = new Byte[16384];
         var fileStream = new FileStream(__FilePath, FileMode.Open, FileAccess.Read);
         var readed = fileStream.Read(buffer, 0, buffer.Length);
         fileStream.Close();

         using (var memoryStream = new MemoryStream(buffer, 0, readed))
         using (var sr = new StreamReader(memoryStream))
         {
            String line;
            while ((line = sr.ReadLine()) != null)
            {
               if (string.IsNullOrEmpty(line))
               {
                  continue;
               }
               // A rejected line leaves no recorded lengths behind, because AnalyseLine clears
               // them before returning false.
               if (AnalyseLine(line))
               {
                  break;
               }
            }
         }
         {
            // Types are added in GetAllTypes order; a valid file recorded at least one known
            // length, so __Types is never empty when __Types[0] is read below.
            var allTypes = HashTypeExtensions.GetAllTypes();
            foreach (var type in allTypes)
            {
               if (!HashLengths.Any(e => e == (int)type.GetLength()))
               {
                  continue;
               }
               __Types.Add(type);
            }

            if (__IsValid)
            {
               SelectedHashType = __Types[0];
            }
         }
      }

      private Boolean AnalyseLine(String line)
      {
         // A whole line that decodes as hex of a known hash length is a plain one-hash-per-line
         // file, so column 0 is used.
         var bytes = HashStorage.DecodeHexStatic(line);
         if (bytes != null && HashTypeExtensions.GetAllTypes().Any(e => (Int32)e.GetLength() == bytes.Length))
         {
            HashLengths.Add(bytes.Length);
            __SelectedCollumnIndex = 0;
            __IsSimple = true;
            __IsValid = true;
            return true;
         }

         // For a line that is not a single hash, each column adds its length and the line is
         // accepted if any column has a known length; for example "abc,<32 hex digits>" records
         // [0, 16] and is accepted when some hash type is 16 bytes long.
         __IsSimple = false;
         foreach (var hash in GetHashsFromLine(line))
         {
            __HashLengths.Add(hash.Length);
            if (HashTypeExtensions.GetAllTypes().Any(e => (Int32)e.GetLength() == hash.Length))
            {
               __IsValid = true;
            }
         }
         if (!__IsValid)
         {
            // Clearing keeps a rejected line's lengths from being followed by the lengths of a
            // later line.
            __HashLengths.Clear();
         }

         return __IsValid;
      }
      private static readonly String[] __SplitSeparator = { ",", "\r", "\t" };
      private IEnumerable<Byte[]> GetHashsFromLine(String line)
      {
         // Quotes are removed so quoted fields decode, and RemoveEmptyEntries means repeated
         // separators create no extra columns.
         var pieces = line.Replace("\"", "").Split(__SplitSeparator, StringSplitOptions.RemoveEmptyEntries);

         foreach (var s in pieces)
         {
            var hash = HashStorage.DecodeHexStatic(s);
            if (hash != null)
            {
               yield return hash;
            }
            else
            {
               // An empty array instead of a skipped entry keeps column positions aligned with the
               // split that GetHash performs.
               yield return Array.Empty<Byte>();
            }
         }
      }

      /// <summary>
      /// Returns null when the line has too few columns, the selected column is not hex, or the
      /// column's length differs from the length recorded during analysis; in a simple file, column
      /// 0 is the whole line with quotes and spaces removed.
      /// </summary>
      public Byte[] GetHash(String line)
      {
         var pieces = line.Replace("\"", "").Replace(" ", "").Split(__SplitSeparator, StringSplitOptions.RemoveEmptyEntries);
         if (__SelectedCollumnIndex >= pieces.Length)
         {
            return null;
         }

         var hash = HashStorage.DecodeHexStatic(pieces[__SelectedCollumnIndex]);
         if (hash == null)
         {
            return null;
         }

         // Rejects values of a different width in the selected column, for example a 20-byte value
         // where 16 bytes were recorded.
         if (hash.Length != __HashLengths[__SelectedCollumnIndex])
         {
            return null;
         }

         return hash;
      }

   }
}
