/*
 * Stores and loads an EWFSave in a file, logging any exception instead of passing it on.
 */
using System;
using System.IO;
using Logger;

namespace EWFLib;

public static class EWFChunksOffsetsSaveFile
{
	public const string EWF_CHUNKS_OFFSETS_BINARY_FILE_NAME = "EWFSave.bin";

	public static EWFSave DeserializeSave(string path)
	{
		try
		{
			if (!File.Exists(path))
			{
				// A default EWFSave has null ChunksOffsets, so IsInvalid reports it as invalid;
				// the same value is returned after a logged failure.
				return default(EWFSave);
			}
			using FileStream stream = File.OpenRead(path);
			return EWFSave.DeserializeStream(stream);
		}
		catch (Exception ex)
		{
			FileLogger.Write(ex);
		}
		return default(EWFSave);
	}

	public static void SerializeSave(string path, EWFSave save)
	{
		try
		{
			if (save.ChunksOffsets == null)
			{
				return;
			}
			if (File.Exists(path))
			{
				File.Delete(path);
			}
			using FileStream fileStream = File.Create(path);
			byte[] buffer = save.SerializeInByteArray();
			fileStream.Write(buffer, 0, buffer.Length);
		}
		catch (Exception ex)
		{
			FileLogger.Write(ex);
		}
	}
}
