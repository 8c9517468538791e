/*
 * Keeps one process-wide registry of open .hashdb files from a work folder and sends imports and
 * lookups to the file that matches a hash type and list. Initialize must succeed first: it opens
 * every .hashdb file in the folder, skips duplicates by file GUID, and sets the initialized flag
 * only when no file failed. Until then, lookups, imports, chunk toggling and chunk enumeration
 * throw. Join appends a source to the file for its selected type and list, creating a uniquely
 * named file when none exists. Exists and ContainsSync query the matching file, and CloseAll
 * unloads and closes every file and clears the initialized flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Common.Hashing.HashStorage.ChunkEntities;
using Common.Hashing.HashStorage.Enums;

namespace Common.Hashing.HashStorage
{
   public class HashStorage : IHashStorage
   {
      private const String __NotInitialized = "Hash storage not initialized";

      #region fields

      private string __WorkFolder;
      private Boolean __Initialized;
      private readonly List<HashFile> __Files;
      private static HashStorage __Instance;
      #endregion //fields

      #region properties

      public List<HashChunk> Chunks
      {
         get {
            // Builds a new list on each access, so LoadAll and UnLoadAll iterate over a snapshot
            // of the current chunks.
            return __Files.SelectMany(e => e.Chunks).ToList();
         }
      }

      public Boolean Initialized
      {
         get { return __Initialized; }
      }

      public static HashStorage Instance
      {
         // The constructor is private, so this lazily created instance is the only way to obtain a
         // HashStorage.
         get { return __Instance ?? (__Instance = new HashStorage()); }
      }
      /// <summary>
      /// Optional map from hash type to file-name prefix used by GetNameOfFile; when it is null,
      /// the enum value's own name is used.
      /// </summary>
      private Dictionary<HashType, String> __NameTable = null;
      #endregion //properties

      /// <summary>
      /// Конструктор
      /// </summary>
      private HashStorage()
      {
         __Initialized = false;
         __Files = new List<HashFile>();
      }

      /// <summary>
      /// Декодирует хекс-строку в байты
      /// </summary>
      public static byte[] DecodeHexStatic(String hex)
      {
         try
         {
            // Empty and odd-length strings are rejected here, and Convert.ToByte throws on non-hex
            // digit pairs, which the catch turns into null; for example "0aFF" gives {0x0A, 0xFF}.
            if (String.IsNullOrEmpty(hex) || hex.Length % 2 != 0)
            {
               return null;
            }
            var len = hex.Length;
            var bytes = new byte[len / 2];
            for (var i = 0; i < len; i += 2)
            {
               bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            return bytes;
         }
         catch
         {
            return null;
         }
      }

      #region public methods
      /// <summary>
      /// Remove hashes of chunk
      /// </summary>
      /// <exception cref="ArgumentNullException"><paramref name="chunk"/> равно null</exception>
      /// <param name="chunk">Элемент хэшей</param>
      public HashFileResult RemoveChunk(HashChunk chunk)
      {
         if (chunk == null)
         {
            throw new ArgumentNullException("chunk");
         }

         // The chunk is matched to its file by FileGuid; when no file matches there is nothing to
         // remove, so Ok is returned.
         var file = __Files.FirstOrDefault(e => e.FileGuid == chunk.FileGuid);

         if (file == null)
         {
            return HashFileResult.Ok;
         }

         return file.Remove(chunk.Id);
      }

      /// <summary>
      ///  Включает-отключает часть хэшей
      /// </summary>
      /// <exception cref="Exception">Хранилище не инициализировано</exception>
      /// <param name="guid">Уникальный идентификатор файла</param>
      /// <param name="chunkId">Уникальный идентификатор чанка</param>
      /// <param name="enabled">TRUE — включить, FALSE — выключить</param>
      public void SetEnableForChunk(Guid guid, Guid chunkId, Boolean enabled)
      {
         ThrowInNotInitialized();
         var file = __Files.FirstOrDefault(e => e.FileGuid.Equals(guid));

         // A GUID that matches no open file is ignored.
         if (file == null)
         {
            return;
         }

         file.SetEnableForChunk(chunkId, enabled);
      }

      public IEnumerable<HashChunk> GetAllChunkInfo()
      {
         // This is an iterator, so the initialization check runs on the first MoveNext rather than
         // when the method is called.
         ThrowInNotInitialized();

         foreach (var file in __Files)
         {
            foreach (var hashChunk in file.Chunks) 
            {
               yield return hashChunk;
            }
         }
      }

      public void LoadAll()
      {
         foreach (var hashChunk in Chunks)
         {
            // Passes true and a default token, which is never cancelled.
            hashChunk.Load(true, default);
         }
      }

      public void UnLoadAll()
      {
         foreach (var hashChunk in Chunks)
         {
            hashChunk.UnLoad();
         }
      }

      public void CloseAll()
      {
         if (__Files != null)
         {
            foreach (var file in __Files)
            {
               file.Unload();
               file.Close();
            }
         }
         // CloseAll leaves __Files populated; Initialize clears the list itself afterwards.
         __Initialized = false;
      }

      /// <summary>
      /// Подключается к рабочей папке
      /// </summary>
      /// <param name="workFolder">Папка с файлами</param>
      /// <param name="nameDictionary">Таблица имен</param>
      /// <param name="initializationCallBack">Callback инициализации</param>
      public Dictionary<String, HashFileResult> Initialize(String workFolder, Dictionary<HashType, String> nameDictionary = null, Action<float> initializationCallBack = null)
      {
         // The name table is replaced before the initialized check, so even a repeated call that
         // returns null changes it.
         __NameTable = nameDictionary;

         if (__Initialized)
         {
            // Null rather than an empty dictionary signals that the storage was already
            // initialized.
            return null;
         }

         var result = new Dictionary<string, HashFileResult>();
         var guids = new List<Guid>();
         __WorkFolder = workFolder;
         CloseAll();
         __Files.Clear();

         var folder = new DirectoryInfo(__WorkFolder);

         var files = new List<String>();
         // A missing folder is not an error: no files are found, the result stays empty, and the
         // storage becomes initialized with no files.
         if (Directory.Exists(__WorkFolder))
         {
            try
            {
               foreach (var fileInfo in folder.GetFiles())
               {
                  // String.Equals is ordinal and case-sensitive, so a file ending in ".HASHDB" is
                  // not picked up.
                  if (fileInfo.Extension.Equals(".hashdb"))
                  {
                     files.Add(fileInfo.FullName);
                  }
               }
            }
            catch (Exception ex)
            {
               // This error is keyed by the exception message, not by a file path.
               result.Add(ex.Message, HashFileResult.UnknownError);
               __Initialized = false;
               return result;
            }
         }
         var filesCount = files.Count;
         for (var i = 0; i < files.Count; i++)
         {
            var filePath = files[i];
            Action<float> callBack = null;
            if (initializationCallBack != null)
            {
               // The loop variable i is shared across iterations, so each callback captures its
               // own copy of the index.
               var localIndex = i;
               callBack = percent =>
               {
                  // Maps a file's percent p into that file's share of the overall scale as 100·i/n
                  // + p/n; with 4 files, file 1 at p = 50 reports 25 + 12.5 = 37.5.
                  initializationCallBack(100f * (localIndex / (float)filesCount) + percent / filesCount);
               };
            }
            var operationResult = HashFile.Open(filePath, callBack);
            if (operationResult == null)
            {
               throw new NullReferenceException("hashFileResult");
            }
            var openResult = operationResult.Item2;
            if (openResult == HashFileResult.Ok)
            {
               var hashFile = operationResult.Item1;
               // A file whose GUID was already opened is skipped without being reported.
               if (!guids.Contains(hashFile.FileGuid))
               {
                  __Files.Add(hashFile);
                  guids.Add(hashFile.FileGuid);
               }
            }
            else
            {
               // Failures are keyed by path, and any failure leaves the storage uninitialized
               // while the files that opened stay in __Files.
               result[filePath] = openResult;
            }
         }

         if (result.Count == 0)
         {
            __Initialized = true;
         }

         return result;
      }

      /// <summary>
      /// Импортирует файл с хэшами в базу
      /// </summary>
      /// <exception cref="Exception">Хранилище не инициализировано</exception>
      /// <exception cref="ArgumentNullException"><paramref name="sourceInfo"/> равно null</exception>
      /// <exception cref="ArgumentException">type не Black и не White</exception>
      /// <param name="sourceInfo">Имя файла с хешами</param>
      /// <param name="type">Тип списка</param>
      /// <param name="cancellationToken">Токен отмены</param>
      /// <param name="callBack">Процедура обратного вызова</param>
      public Tuple<HashFileResult, HashChunk, string> Join(HashSourceInfo sourceInfo, HashList type, CancellationToken cancellationToken, Action<HashSetImportStage, float> callBack)
      {
         if (sourceInfo == null)
         {
            throw new ArgumentNullException("sourceInfo");
         }
         ThrowInNotInitialized();
         if (type != HashList.Black && type != HashList.White)
         {
            throw new ArgumentException(type.ToString());
         }

         // Each pair of hash type and list maps to at most one file here; the first match is used.
         var file = __Files
            .FirstOrDefault(e => e.HashType == sourceInfo.SelectedHashType && e.HashList == type);

         if (file == null)
         {
            // A missing file is created under the first free name, and on failure the creation
            // error and its message are returned instead of a chunk.
            var createOp = HashFile.Create(sourceInfo, GetNameOfFile(sourceInfo.SelectedHashType, type), type);
            if (createOp.Item2 != HashFileResult.Ok)
            {
               return new Tuple<HashFileResult, HashChunk, string>(createOp.Item2, null, createOp.Item3);
            }
            file = createOp.Item1;
            __Files.Add(file);
         }

         return file.Join(sourceInfo, callBack, cancellationToken);
      }

      /// <summary>
      /// The list that holds the hash, black before white; None when neither does. The flag
      /// changes nothing here.
      /// </summary>
      public HashList ContainsSync(String hash, HashType hashType, Boolean flag)
      {
         if (Exists(hash, hashType, HashList.Black))
            return HashList.Black;
         return Exists(hash, hashType, HashList.White) ? HashList.White : HashList.None;
      }

      /// <summary>
      /// Поиск хэша в заданном наборе хэшей
      /// </summary>
      /// <exception cref="Exception">Хранилище не инициализировано</exception>
      /// <param name="hash">Строка с хэшом</param>
      /// <param name="hashtype">Тип хэша</param>
      /// <param name="type">Тип списка</param>
      public Boolean Exists(String hash, HashType hashtype, HashList type)
      {
         ThrowInNotInitialized();
         // Text that is not valid hex yields false rather than an error, but only after the
         // initialization check.
         var hexData = DecodeHexStatic(hash);
         if (hexData == null)
         {
            return false;
         }
         return Exists(hexData, hashtype, type);
      }

      /// <summary>
      /// Поиск хэша в заданном наборе хэшей
      /// </summary>
      /// <exception cref="Exception">Хранилище не инициализировано</exception>
      /// <param name="hash">Массив байтов</param>
      /// <param name="hashType">Тип хэша</param>
      /// <param name="type">Тип списка</param>
      public Boolean Exists(Byte[] hash, HashType hashType, HashList type)
      {
         ThrowInNotInitialized();
         // All names no single list, so it never matches a file.
         if (type == HashList.All || hash == null)
         {
            return false;
         }
         var file = __Files.FirstOrDefault(e => e.HashList == type && e.HashType == hashType);

         if (file == null)
         {
            return false;
         }

         return file.Exists(hash);
      }

      #endregion //methods

      #region private methods

      private void ThrowInNotInitialized()
      {
         if (!__Initialized)
         {
            throw new Exception(__NotInitialized);
         }
      }

      /// <summary>
      /// Probes candidate names in the work folder with rising index, for example T_List.hashdb,
      /// then T_1_List.hashdb, then T_2_List.hashdb, and returns the first one that does not exist.
      /// </summary>
      private String GetNameOfFile(HashType hashType, HashList hashList)
      {
         var fileName = Path.Combine(__WorkFolder, GetNameOfFile(hashType, hashList, 0));
         if (!File.Exists(fileName))
         {
            return fileName;
         }

         var i = 1;
         while (true)
         {
            var nextFileName = Path.Combine(__WorkFolder, GetNameOfFile(hashType, hashList, i));
            if (!File.Exists(nextFileName))
            {
               return nextFileName;
            }
            i++;
         }
      }

      String GetNameOfFile(HashType hashType, HashList type, Int32 fileIndex)
      {
         var sb = new StringBuilder();
         if (__NameTable == null)
         {
            sb.Append(hashType);
         }
         else
         {
            // Every type missing from the table gets the prefix "Unknown", so such types share
            // names and only the index separates them.
            sb.Append(__NameTable.ContainsKey(hashType) ? __NameTable[hashType] : "Unknown");
         }

         if (fileIndex > 0)
         {
            sb.Append("_");
            sb.Append(fileIndex);
         }

         sb.Append("_");
         sb.Append(type);
         sb.Append(".hashdb");
         return sb.ToString();
      }

      #endregion //private methods
   }
}
