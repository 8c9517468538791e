/*
 * Exercises HashStorage end to end on random hex hashes written to files in a scratch folder. It
 * first writes 300 hashes that must never be found, then five source files of 200 hashes each,
 * whose hash type cycles by index modulo 3 and whose list alternates black and white. Sources are
 * joined one at a time, and after each join every source joined so far must be fully found while
 * none of the never-added hashes may be found. The folder is removed at the start and the end.
 */
using Common.Hashing;
using Common.Hashing.HashStorage;
using Common.Hashing.HashStorage.ChunkEntities;
using NUnit.Framework;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Hashing.HashStorage.Enums;
using Common.Hashing.HashStorage.Tasks;
using Logger;

namespace Common.Tests.Hashing
{
    [TestFixture]
    public class HashStorageTest
    {
        /// <summary>
        /// Seeded from the clock, so each run generates different hashes.
        /// </summary>
        private static readonly Random __Random = new Random((int)DateTime.Now.Ticks);
        private string __WorkPath;
        private HashStorage __Storage;
        private List<string> __NotExistHashs;
        private string __FileWithNotExistHash;

        [Test]
        public void MakeTest()
        {
            Clean();
            __WorkPath = Directory.CreateDirectory("testWorkFolder").FullName;

            __Storage = HashStorage.Instance;
            __Storage.Initialize(__WorkPath);
            // Must be set before GenerateNotExistHashs, which writes to this path.
            __FileWithNotExistHash = Path.Combine(__WorkPath, "notExist.txt");
            // Runs before the source files are generated, because GenerateHashInFile filters
            // against this list.
            GenerateNotExistHashs(300);
            for (int i = 0; i < 5; i++)
            {
                GenerateHashInFile(GetSourceByIndex(i), IndexToHashType(i), 200, i % 2 == 0);
            }

            for (int i = 0; i < 5; i++)
            {
                // Within 0..4 this holds only for i = 0, so the storage is closed, reinitialized
                // and reloaded once, before the first join.
                if (i % 5 == 0)
                {
                    __Storage.CloseAll();
                    __Storage.Initialize(__WorkPath);
                    __Storage.LoadAll();
                }

                HashSourceInfo source = new HashSourceInfo(GetSourceByIndex(i))
                {
                    SelectedHashType = IndexToHashType(i)
                };

                __Storage.Join(source, IndexToType(i));
                // Rechecks every earlier source, so a later join must not lose hashes added by an
                // earlier one.
                for (int k = 0; k < i + 1; k++)
                {
                    HashType type = IndexToHashType(k);
                    int exists = ExistTest(GetSourceByIndex(k), 200, type, IndexToType(k));
                    if (exists != 200)
                        Assert.Fail("Exist test fail. Hash in file:" + 200 + " Exists:" + exists + " HashType:" + type);
                }

                // The never-added file is queried with the current source's hash type against both
                // lists; any hit fails the test.
                int existsWhite = ExistTest(__FileWithNotExistHash, 300, IndexToHashType(i), HashList.White);
                int existsBlack = ExistTest(__FileWithNotExistHash, 300, IndexToHashType(i), HashList.Black);
                if (existsWhite > 0 || existsBlack > 0)
                    Assert.Fail("Storage have hash which not exist, wtf?");

                Console.WriteLine("Pass file: " + i);
            }

            var infos = __Storage.GetAllChunkInfo();

            foreach (HashChunk info in infos)
            {
                Console.WriteLine(info.ToString());
            }
            __Storage.CloseAll();
            Clean();
        }

        private void GenerateNotExistHashs(int count)
        {
            __NotExistHashs = new List<string>();

            // With count 300 this adds 100 hashes each of MD5, SHA1 and SHA512.
            for (int i = 0; i < 3; i++)
            {
                foreach (string hash in GenerateHash(count / 3, IndexToHashType(i)))
                {
                    __NotExistHashs.Add(hash);
                }
            }
            
            using (StreamWriter sw = new StreamWriter(__FileWithNotExistHash))
            {
                foreach (string hash in __NotExistHashs)
                {
                    sw.WriteLine(hash);
                }
            }
        }

        private int ExistTest(string sourceFile, int count, HashType hashType, HashList hashList)
        {
            // Reads only the first count lines and returns how many of them the storage reports as
            // present in the given list.
            List<string> hashs = new List<string>();
            using (StreamReader sr = new StreamReader(sourceFile))
            {
                for (int i = 0; i < count; i++)
                {
                    hashs.Add(sr.ReadLine());
                }
            }
            int foundCount = 0;
            foreach (string hash in hashs)
            {
                if (__Storage.Exists(hash, hashType, hashList))
                    foundCount++;
            }

            return foundCount;
        }

        private string GetSourceByIndex(int index)
        {
            return Path.Combine(__WorkPath, "source" + index);
        }

        private HashList IndexToType(int index)
        {
            return index % 2 == 0 ? HashList.Black : HashList.White;
        }

        private HashType IndexToHashType(int index)
        {
            switch (index % 3)
            {
                case 0:
                    return HashType.htMD5;
                case 1:
                    return HashType.htSHA1;
                default:
                    return HashType.htSHA512;
            }
        }

        /// <summary>
        /// Keeps drawing batches until count hashes are written, skipping any that collide with the
        /// never-added list so the negative check stays valid. Even indices end lines with "\n" and
        /// odd ones with the platform newline, so Join sees both styles.
        /// </summary>
        private void GenerateHashInFile(string path, HashType hashType, int count, bool linuxNewLine)
        {
            int pos = 0;
            using (StreamWriter sw = new StreamWriter(path))
            {
                while (true)
                {
                    foreach (string hash in GenerateHash(count, hashType))
                    {
                        if(__NotExistHashs.Contains(hash))
                            continue;
                        if (linuxNewLine)
                            sw.Write(hash + "\n");
                        else
                            sw.WriteLine(hash);

                        pos++;
                        if (pos >= count)
                            return;
                    }
                }
            }
        }

        private IEnumerable<string> GenerateHash(int count, HashType hashType)
        {
            // The buffer is reused for every hash; each yields lowercase hex twice its length, so
            // a length of 16 gives a 32-character string.
            byte[] buffer = new byte[(int)hashType.GetLength()];

            for (int i = 0; i < count; i++)
            {
                __Random.NextBytes(buffer);
                yield return string.Join("", buffer.Select(b => b.ToString("x2")));
            }
        }

        private void Clean()
        {
            // Returns without deleting anything when __WorkPath is null or the folder is absent,
            // as on the first call in MakeTest.
            if (!Directory.Exists(__WorkPath))
                return;

            DirectoryInfo dirInfo = new DirectoryInfo(__WorkPath);
            FileInfo[] files = dirInfo.GetFiles();

            foreach (FileInfo file in files)
            {
                File.Delete(file.FullName);
            }
            Directory.Delete(__WorkPath);
        }
    }
}
