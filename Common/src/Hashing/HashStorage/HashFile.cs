/*
 * Manages an on-disk hash database made of a header (HashFileInfo) and a list of chunks, where
 * each chunk sorts its hashes into buckets keyed by a 20-bit id taken from the hash's last bytes.
 * Create writes a fresh header, and the static Open reads it and builds a HashChunk for every
 * placed chunk. Append reads the source twice: the first pass counts hashes per bucket so the
 * chunk can lay out its buckets, and the second writes each hash's stored part into its slot.
 * Exists computes the same id and stored part and asks each loaded, enabled chunk. Writes reopen
 * the stream read-write through ChangeAccess.
 */
using Common.Hashing.HashStorage.ChunkEntities;
using Common.Hashing.HashStorage.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace Common.Hashing.HashStorage
{
  public class HashFile
  {
    /// <summary>
    /// Share of the progress scale given to the first (counting) pass: that pass reports 0 to 20
    /// and the write pass reports 20 to 100.
    /// </summary>
    private const float PERCENT_FOR_ANALYSE = 0.2f;
    public const string FILE_EXTENSION = ".hashdb";

    private HashFileInfo __HashFileInfo;
    /// <summary>
    /// Not readonly because ChangeAccess closes this stream and replaces it with one reopened in
    /// another access mode, using __FilePath.
    /// </summary>
    private FileStream __Stream;
    /// <summary>
    /// Bytes stored per hash: every byte except the last two, which are recovered from the bucket
    /// id. For a 20-byte hash, 18 bytes are stored.
    /// </summary>
    private readonly uint __SubHashLen;
    private readonly List<HashChunk> __Chunks;
    private readonly Guid __FileGuid;
    private readonly String __FilePath;
    private readonly uint __HashLenght;

    public uint HashLenght => __HashLenght;
    public HashType HashType => __HashFileInfo.HashType;
    public HashList HashList => __HashFileInfo.HashList;
    public FileStream Stream => __Stream;
    public List<HashChunk> Chunks => __Chunks;
    public Guid FileGuid => __FileGuid;

    /// <summary>
    /// With create set, only the header is written; otherwise chunk descriptors are read from the
    /// existing header.
    /// </summary>
    private HashFile(FileStream stream, HashFileInfo hashFileInfo, bool create, Action<float> openCallBack = null)
    {
      __Chunks = new List<HashChunk>();
      __Stream = stream ?? throw new ArgumentNullException("stream");
      __HashFileInfo = hashFileInfo;
      __HashLenght = __HashFileInfo.HashType.GetLength();
      __SubHashLen = __HashLenght - 2;
      __FileGuid = new Guid(__HashFileInfo.FileId);
      __FilePath = stream.Name;
      if (create)
      {
        __HashFileInfo.Save(__Stream);
        return;
      }

      Open(openCallBack);
    }

    /// <summary>
    /// An unknown id is ignored; a disabled chunk stays in the list but Exists skips it.
    /// </summary>
    public void SetEnableForChunk(Guid chunkId, Boolean enabled)
    {
      var chunk = __Chunks.FirstOrDefault(e => e.Id == chunkId);
      if (chunk != null)
      {
        chunk.IsEnable = enabled;
      }
    }

    /// <summary>
    /// FileMode.Create truncates any existing file at target; failure to open gives NotAccess, and
    /// later failures give UnknownError with the message.
    /// </summary>
    public static Tuple<HashFile, HashFileResult, String> Create(HashSourceInfo sourceInfo, String target, HashList hashList)
    {
      try
      {
        FileStream stream;
        try
        {
          stream = new FileStream(target, FileMode.Create);
        }
        catch
        {
          return new Tuple<HashFile, HashFileResult, String>(null, HashFileResult.NotAccess, String.Empty);
        }

        var fileInfo = HashFileInfo.FromHashSourceInfo(sourceInfo, Guid.NewGuid());
        fileInfo.HashList = hashList;

        return new Tuple<HashFile, HashFileResult, String>(new HashFile(stream, fileInfo, true), HashFileResult.Ok, String.Empty);
      }
      catch (Exception e)
      {
        return new Tuple<HashFile, HashFileResult, String>(null, HashFileResult.UnknownError, e.Message);
      }
    }
    /// <summary>
    /// The file is opened read-only; an unreadable header, an invalid hash type or any exception
    /// during loading all give InvalidFile.
    /// </summary>
    public static Tuple<HashFile, HashFileResult> Open(String target, Action<float> initCallBack = null)
    {
      try
      {
        FileStream stream;
        try
        {
          stream = new FileStream(target, FileMode.Open, FileAccess.Read);
        }
        catch
        {
          return new Tuple<HashFile, HashFileResult>(null, HashFileResult.NotAccess);
        }

        var fileInfo = HashFileInfo.FromHashFile(stream);
        if (!fileInfo.HashType.IsValid())
        {
          return new Tuple<HashFile, HashFileResult>(null, HashFileResult.InvalidFile);
        }
        return new Tuple<HashFile, HashFileResult>(new HashFile(stream, fileInfo, false, initCallBack), HashFileResult.Ok);
      }
      catch
      {
        return new Tuple<HashFile, HashFileResult>(null, HashFileResult.InvalidFile);
      }
    }
    /// <summary>
    /// Reopens the file read-write, then removes the chunk from the header and from the in-memory
    /// list; an id missing from the list is not an error.
    /// </summary>
    public HashFileResult Remove(Guid chunkId)
    {
      if (!ChangeAccess(FileAccess.ReadWrite))
      {
        return HashFileResult.NotAccess;
      }

      __HashFileInfo.RemoveChunk(Stream, chunkId);
      var indx = __Chunks.FindIndex(e => e.Id == chunkId);
      if (indx >= 0)
      {
        __Chunks.RemoveAt(indx);
      }
      return HashFileResult.Ok;
    }
    public Tuple<HashFileResult, HashChunk, String> Join(HashSourceInfo sourceInfo, Action<HashSetImportStage, float> callBack, CancellationToken token)
    {
      return Append(sourceInfo, callBack, token);
    }
    public bool Exists(byte[] hash)
    {
      // A hash of the wrong length is reported as absent here rather than reaching GetSubHash,
      // which would throw.
      if (hash.Length != __HashLenght)
      {
        return false;
      }

      var id = GetHashId(hash);
      var subHash = GetSubHash(hash);
      foreach (var chunk in __Chunks.Where(e => e.Loaded))
      {
        if (!chunk.IsEnable)
        {
          continue;
        }
        if (chunk.Exist(id, subHash))
        {
          return true;
        }
      }
      return false;
    }
    private Tuple<HashFileResult, HashChunk, String> Append(HashSourceInfo sourceInfo, Action<HashSetImportStage, float> callBack, CancellationToken token)
    {
      try
      {
        if (!ChangeAccess(FileAccess.ReadWrite))
        {
          return new Tuple<HashFileResult, HashChunk, String>(HashFileResult.NotAccess, null, String.Empty);
        }

        // First pass: one counter per bucket id, so chunk.Initialize can size every bucket before
        // any hash is written.
        var hashMap = new UInt32[HeaderTable20Bit.Count()];
        UInt64 elementCount = 0;
        foreach (var hash in ReadHashFromSource(sourceInfo, callBack))
        {
          // Lines that fail to decode come back as null and are skipped in both passes, so the
          // counts match the writes.
          if (hash == null)
          {
            continue;
          }
          // Checked before the increment, so cancellation is seen at 0, 10000, 20000 and so on.
          if (elementCount % 10000 == 0 && token.IsCancellationRequested)
          {
            return new Tuple<HashFileResult, HashChunk, String>(HashFileResult.Aborted, null, String.Empty);
          }
          elementCount++;
          var id = GetHashId(hash);
          hashMap[id] = hashMap[id] + 1;
        }
        // An empty or fully invalid source creates no chunk and drops back to read-only.
        if (elementCount == 0)
        {
          ChangeAccess(FileAccess.Read);
          return new Tuple<HashFileResult, HashChunk, String>(HashFileResult.InvalidFile, null, String.Empty);
        }

        var chunkId = Guid.NewGuid();
        var chunk = new HashChunk(this, __HashFileInfo.GetOffsetForNewChunk(__Stream), elementCount, chunkId, sourceInfo.ChunkName);
        chunk.Initialize(hashMap);
        // Second pass over the same source; it returns early when cancelled, leaving the partly
        // written data unregistered in the header.
        SaveHashsToChunk(sourceInfo, chunk, callBack, token);
        if (token.IsCancellationRequested)
        {
          ChangeAccess(FileAccess.Read);
          return new Tuple<HashFileResult, HashChunk, String>(HashFileResult.Aborted, null, String.Empty);
        }

        // The chunk is added to the header only after all its hashes are written.
        var chunkHeader = new HashChunkHeader(chunk.Offset, chunk.GetSize(), elementCount, sourceInfo.ChunkName, chunkId, HashChunkStatus.Placed);
        __HashFileInfo.Add(chunkHeader, __Stream);
        __Chunks.Add(chunk);
        __Stream.Flush();
        ChangeAccess(FileAccess.Read);

        return new Tuple<HashFileResult, HashChunk, String>(HashFileResult.Ok, chunk, String.Empty);
      }
      catch (Exception e)
      {
        ChangeAccess(FileAccess.Read);
        return new Tuple<HashFileResult, HashChunk, String>(HashFileResult.UnknownError, null, e.Message);
      }
    }
    private IEnumerable<Byte[]> ReadHashFromSource(HashSourceInfo sourceInfo, Action<HashSetImportStage, float> callBack)
    {
      if (sourceInfo.IsSimple)
      {
        return ReadHashFromSourceAsSimple(sourceInfo, callBack);
      }
      return ReadHashFromSourceAsParted(sourceInfo, callBack);
    }
    private IEnumerable<Byte[]> ReadHashFromSourceAsParted(HashSourceInfo sourceInfo, Action<HashSetImportStage, float> callBack)
    {
      var filePath = sourceInfo.FilePath;
      var size = new FileInfo(filePath).Length;
      long seek = 0;
      int hashCounter = 0;
      using (var reader = new StreamReader(filePath))
      {
        string line;
        while ((line = reader.ReadLine()) is not null)
        {
          // Counts characters without the line break, so the analyse progress runs slightly below
          // the real share of the file read.
          seek += line.Length;
          // Progress is reported every 1000 lines in this reader.
          if (++hashCounter % 1000 == 0 && callBack is not null)
          {
            callBack(HashSetImportStage.AnalyseFile, 100 * PERCENT_FOR_ANALYSE * ((float)seek / size));
          }
          yield return sourceInfo.GetHash(line);
        }
      }
    }
    private IEnumerable<Byte[]> ReadHashFromSourceAsSimple(HashSourceInfo sourceInfo, Action<HashSetImportStage, float> callBack)
    {
      var filePath = sourceInfo.FilePath;
      var size = new FileInfo(filePath).Length;
      long seek = 0;
      long hashCounter = 0;

      using (var streamReader = new StreamReader(filePath))
      {
        String line;
        while ((line = streamReader.ReadLine()) is not null)
        {
          seek += line.Length;
          // Progress is reported every 100 lines in this reader.
          if (++hashCounter % 100 == 0 && callBack is not null)
          {
            callBack(HashSetImportStage.AnalyseFile, 100 * PERCENT_FOR_ANALYSE * ((float)seek / size));
          }
          yield return DecodeHex(line);
        }
      }
    }
    private void Open(Action<float> openCallBack)
    {
      var callBack = openCallBack;
      var chunks = __HashFileInfo.GetAllPlacedChunks(__Stream).ToList();
      for (int i = 0; i < chunks.Count; i++)
      {
        if (callBack is not null)
        {
          // Reports the share of chunks already built, so the last report is below 100.
          callBack(100f * i / chunks.Count);
        }
        var chunkInfo = chunks[i];
        var chunk = new HashChunk(this, chunkInfo.Offset, chunkInfo.Elements, new Guid(chunkInfo.chunkId), chunkInfo.Name);
        __Chunks.Add(chunk);
      }
    }
    public void Close()
    {
      if (__Stream is not null)
      {
        __Stream.Close();
      }
    }
    public void Unload()
    {
      foreach (var chunk in __Chunks)
      {
        chunk.UnLoad();
      }
    }
    private void SaveHashsToChunk(HashSourceInfo sourceInfo, HashChunk hashChunk, Action<HashSetImportStage, float> callBack, CancellationToken token)
    {
      // Hash data begins after the chunk's bucket header table.
      var chunkOffset = hashChunk.Offset + HeaderTable20Bit.Size();
      // Per-bucket count of hashes already written, used to pick the next free slot in that
      // bucket.
      var hashCounter = new UInt32[HeaderTable20Bit.Count()];
      int writtenCount = 0;
      // A null callback keeps this second read from reporting the analyse stage again.
      foreach (var hash in ReadHashFromSource(sourceInfo, null))
      {
        if (hash == null)
        {
          continue;
        }
        if (writtenCount % 10000 == 0)
        {
          if (token.IsCancellationRequested)
          {
            return;
          }
          if (callBack is not null)
          {
            // Maps writes onto 20 to 100: with 5000 of 10000 elements written, 100 * (0.2 + 0.8 *
            // 5000 / 10000) = 60.
            callBack(HashSetImportStage.WriteHashs, 100 * (PERCENT_FOR_ANALYSE + ((1 - PERCENT_FOR_ANALYSE) * writtenCount) / hashChunk.Elements));
          }
        }

        var id = GetHashId(hash);
        var header = hashChunk.GetHeader(id);
        // Slot address is chunk start, plus header table size, plus the bucket's start, plus one
        // stored part for each hash already in that bucket; the third hash in a bucket with
        // 18-byte parts lands 36 bytes into it.
        var hashOffset = chunkOffset + header.StartOffset + (hashCounter[id] * (__SubHashLen));
        hashCounter[id]++;

        //Seek
        __Stream.Seek(hashOffset, SeekOrigin.Begin);
        __Stream.Write(GetSubHash(hash), 0, (int)__SubHashLen);
        writtenCount++;
      }
  }
    /// <summary>
    /// Keeps the leading __SubHashLen bytes; the last two are implied by the bucket id.
    /// </summary>
    private Byte[] GetSubHash(Byte[] hash)
    {
      if (hash.Length != __HashLenght)
      {
        throw new ArgumentException();
      }

      var result = new byte[__SubHashLen];
      Array.Copy(hash, 0, result, 0, __SubHashLen);
      return result;
    }
    /// <summary>
    /// Builds a 20-bit id from the last byte, the one before it and the low four bits of the third
    /// from last, so it never exceeds 1048575. For trailing bytes AB 12 34 (hex), 0xB * 65536 +
    /// 0x12 * 256 + 0x34 = 725556.
    /// </summary>
    internal uint GetHashId(Byte[] hash)
    {
      long i = 0;
      var len = hash.Length;
      return (uint)(i + hash[len - 1] + (hash[len - 2] * 256) + ((hash[len - 3] % 16) * 256 * 256));
    }
    /// <summary>
    /// The current stream is closed first; if reopening fails, the method returns false and
    /// __Stream still refers to the closed stream.
    /// </summary>
    private bool ChangeAccess(FileAccess fileAccess)
    {
      Close();
      try
      {
        __Stream = new FileStream(__FilePath, FileMode.Open, fileAccess);
        return true;
      }
      catch
      {
        return false;
      }
    }
    private byte[] DecodeHex(String hex)
    {
      // A line whose length is not exactly two hex digits per hash byte is rejected as null
      // instead of throwing.
      if (String.IsNullOrEmpty(hex) || hex.Length != (int)(__HashLenght * 2))
      {
        return null;
      }
      var digitCount = hex.Length;
      var bytes = new byte[digitCount / 2];
      for (int i = 0; i < digitCount; i += 2)
      {
        // Convert.ToByte with base 16 throws FormatException for a non-hex pair.
        bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
      }
      return bytes;
    }
  }
}
