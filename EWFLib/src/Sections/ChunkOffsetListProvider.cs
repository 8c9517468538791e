/*
 * Hands out one ChunkOffsetList per table section and caches them in a dictionary, with a
 * one-entry shortcut for the section used last. Once 50 lists are cached, allocating another one
 * first calls UnloadCache. Lists that can be read back from the file are released and removed.
 * Lists that have never been written stay in place, so the dictionary can grow past 50 if none can
 * be released.
 */
using System.Collections.Generic;
using System.Linq;
using EWFLib.Sections.Table;

namespace EWFLib.Sections
{
    internal class ChunkOffsetListProvider
    {
        private const int MAX_LISTS_IN_USE = 50;
        private readonly EWFFileIo __IO;
        private readonly Dictionary<EWFTableSection, ChunkOffsetList> __TableToOffsetList = new();
        private (EWFTableSection Table, ChunkOffsetList List) __LastUsedEntry = (null, null);

        public ChunkOffsetListProvider(EWFFileIo io)
        {
            __IO = io;
        }

        private ChunkOffsetList Allocate(EWFTableSection section)
        {
            EnsureAllowedCapacity();
            var list = new ChunkOffsetList(__IO, section.TableOffset);
            __TableToOffsetList[section] = list;
            __LastUsedEntry = (section, list);
            return list;
        }

        private void EnsureAllowedCapacity()
        {
            if (__TableToOffsetList.Count < MAX_LISTS_IN_USE)
            {
                return;
            }

            UnloadCache();
        }

        public void UnloadCache()
        {
            // ToList forces the Where to run right away, so TryDispose is called exactly once on
            // every cached list. Lists that return true are then dropped from the dictionary.
            var keysToRemove = __TableToOffsetList.Where(pair => pair.Value.TryDispose()).ToList();
            if (keysToRemove.Count == __TableToOffsetList.Count)
            {
                __TableToOffsetList.Clear();
            }
            else
            {
                foreach (var pair in keysToRemove)
                {
                    __TableToOffsetList.Remove(pair.Key);
                }
            }

            // Cleared because the last-used list may just have been released and removed.
            __LastUsedEntry = (null, null);
        }

        public ChunkOffsetList Get(EWFTableSection section)
        {
            // Checked before the dictionary with ==, so repeated calls for the same section skip
            // the hash lookup.
            var (existingSection, existingList) = __LastUsedEntry;
            if (existingSection == section)
            {
                return existingList;
            }

            if (__TableToOffsetList.TryGetValue(section, out var list))
            {
                __LastUsedEntry = (section, list);
                return list;
            }

            return Allocate(section);
        }
    }
}
