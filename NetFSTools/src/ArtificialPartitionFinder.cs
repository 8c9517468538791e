/*
 * Infers partition start sectors from how often the offset between a file-signature sector and a
 * file-placement sector recurs in the same block. A first pass over the blocks sizes the progress
 * range. A second pass counts every non-negative offset that is a multiple of 63 and uses it as a
 * candidate start. Candidates are then sorted by count, most frequent first. At most
 * __MaxPartitions are reported, each running to the end of the space and graded by its count
 * relative to the best and worst reported counts.
 */
using System.Collections.Generic;
using System.Linq;
using Common;

namespace NetFSTools
{
  public class ArtificialPartitionFinder : PartitionFinder
  {
    private readonly uint __MaxPartitions;

    /// <summary>
    /// The base job is created with 4 as its action count.
    /// </summary>
    public ArtificialPartitionFinder(FSScannerContext context, uint maxPartitions, int reportingPeriod) : base(context, 4, reportingPeriod)
    {
      __MaxPartitions = maxPartitions;
    }
    protected override void JobProc(object context)
    {
      uint all = 0;
      uint counter;
      int partitionsFound;

      foreach (int blockId in Context.FileSignatureSectors.Keys)
      {
        PooledStorage<uint> sigPositions;
        if (!Context.FileSignatureSectors.TryGetValue(blockId, out sigPositions))
        {
          continue;
        }
        PooledStorage<uint> placementPositions;
        if (!Context.FilePlacementSectors.TryGetValue(blockId, out placementPositions))
        {
          continue;
        }
        // Only blocks present in both dictionaries are counted, the same set the second pass
        // walks, so counter reaches exactly this total.
        all += (uint)sigPositions.Count;
      }

      Dictionary<int, uint> distances = new Dictionary<int, uint>();

      counter = 0;
      foreach (int blockId in Context.FileSignatureSectors.Keys)
      {
        PooledStorage<uint> sigPositions;
        if (!Context.FileSignatureSectors.TryGetValue(blockId, out sigPositions))
        {
          continue;
        }
        PooledStorage<uint> placementPositions;
        if (!Context.FilePlacementSectors.TryGetValue(blockId, out placementPositions))
        {
          continue;
        }
        for (int j = 0; j < sigPositions.Count; j++)
        {
          for (int k = 0; k < placementPositions.Count; k++)
          {
            // Unsigned subtraction wraps when the placement lies after the signature, and the cast
            // to int then yields a negative distance, which is no start.
            int distance = (int)(sigPositions[j] - placementPositions[k]);
            // Only offsets divisible by 63 are kept; for example 126 passes and 100 is skipped.
            if (distance < 0 || distance % 63 != 0)
            {
              continue;
            }
            uint pairs;
            if (!distances.TryGetValue(distance, out pairs))
            {
              pairs = 0;
            }
            distances[distance] = pairs + 1;
          }
          counter ++;
          // Progress is reported per signature position and covers 0 to 80 percent; for example 50
          // of 200 positions gives 20.
          SetupPercent(80 * counter / all);
        }
      }

      List<DistancePair> pairsList = distances.Keys.Select(distance => new DistancePair { Distance = distance, Counter = distances[distance] }).ToList();
      pairsList.Sort();

      SetupPercent(99);

      if (pairsList.Count == 0)
      {
        SetupPercent(100);
        return;
      }

      partitionsFound = 0;

      uint pairsListCount = (uint)pairsList.Count;
      if (pairsListCount > __MaxPartitions)
      {
        pairsListCount = __MaxPartitions;
      }

      // pairsListCount is at least 1 here, so this reads the lowest count among the pairs that
      // will be reported.
      uint worstPairCounter = pairsList[(int)pairsListCount - 1].Counter;
      uint bestPairCounter = pairsList[0].Counter;

      // Each reported partition is taken to run from its start sector to the last sector of the
      // space.
      uint totalSectors = (uint)(Context.Space.Size / Context.SectorSize);
      foreach (DistancePair pair in pairsList)
      {
        PartitionInfo part = new PartitionInfo
        {
          PartitionType = FileSystemType.Unknown,
          StartingSector = (uint)pair.Distance,
          Status = bestPairCounter == worstPairCounter ? EPartitionStatus.Good : (EPartitionStatus)(((pair.Counter - worstPairCounter) * 3) / (bestPairCounter - worstPairCounter))
        };
        part.SectorCount = totalSectors - part.StartingSector;
        NotifyFoundPartition(part);
        partitionsFound ++;
        // Stops after __MaxPartitions reports, which matches the pairsListCount cap used for the
        // worst counter.
        if (partitionsFound >= __MaxPartitions)
        {
          break;
        }
      }

      SetupPercent(100);
    }
    public override string AlgorithmName
    {
      get 
      {
        return Str.Get("ArtificialPartitionFinder_AlgorithmName");
      }
    }

    /// <summary>
    /// CompareTo subtracts this counter from the other one, so List.Sort puts higher counters
    /// first.
    /// </summary>
    internal struct DistancePair : System.IComparable
    {
      public int Distance;
      public uint Counter;

      public int CompareTo(object obj)
      {
        return (int)(((DistancePair)obj).Counter - Counter);
      }

    }
  }
}
