using System;
using System.Runtime.Caching;
using System.Globalization;
using Common;

namespace NetFSTools
{
	public enum CacheMethod
	{
		DotNetCache,
		NoCaching
	}

	/// <summary>
	/// Кэширование кластеров. Ускорение работы томов и разделов.
	/// </summary>
	public sealed class ClustersCache
	{
		private readonly object __CacheLocker = new object();
		/// <summary>
		/// Объект кэширования .Net.
		/// </summary>
		private readonly MemoryCache __Cache;

		/// <summary>
		/// Размер в октетах, данные по которому будут заархированы в кэше.
		/// </summary>
		private readonly uint __CacheItemSize;
		/// <summary>
		/// MemoryCache.Default is shared by the whole process, so each instance takes its own
		/// number from this counter. Keys then never collide between volumes.
		/// </summary>
		private static readonly object __DotNetCachePartitionCounterLock = new object();
		private static uint __DotNetCachePartitionCounter = 0;
		private readonly uint __CachePartition;
		private readonly CacheItemPolicy __CachePolicy;
		
		private const int MAX_SIZE_TO_READ = 2 * 1024 * 1024;

		/// <summary>
		/// Размер в кластерах, за раз которые считываются из кэша.
		/// </summary>
		private readonly ulong __MaxItemsPerRead;

		/// <summary>
		/// Число кластеров в одном элементе кэша для текущего чтения.
		/// </summary>
		private ulong __ClustersInCacheItem = 1;

		/// <summary>
		/// метод кэширования.
		/// </summary>
		private readonly CacheMethod __Method;

		public ClustersCache(uint cacheItemSize, CacheMethod method)
		{
			__CacheItemSize = cacheItemSize;
			__Method = method;

			if (cacheItemSize > MAX_SIZE_TO_READ)
			{
				__MaxItemsPerRead = 1;
			}
			else
			{
				// For example, 64 KiB items give 32 blocks per read-ahead, which is 2 MiB in one
				// device read.
				__MaxItemsPerRead = MAX_SIZE_TO_READ / cacheItemSize;
			}

			__Cache = System.Runtime.Caching.MemoryCache.Default;
			// A block expires only after five minutes with no access; every hit restarts the
			// timer.
			__CachePolicy = new CacheItemPolicy() { SlidingExpiration = new TimeSpan(0, 5, 0) };

			lock (__DotNetCachePartitionCounterLock)
			{
				__CachePartition = __DotNetCachePartitionCounter;
				__DotNetCachePartitionCounter++;
			}
		}

		/// <summary>
		/// Если в кэше данных нету, то данный метод добавляет
		/// в кэш данные по заданному номеру кластера.
		/// В буффере хранится информация о диапазоне данных [clusterNumber, clusterNumber + CacheItemSize)
		/// </summary>
		/// <param name="clusterNumber">Номер первого кластера.</param>
		private void AddToCache(Common.Segment segment, ulong clusterNumber)
		{
			string key = GetCacheKey(clusterNumber);
			var cachedSegment = __Cache[key];
			// An entry already present is left as is, keeping its data and its expiry timer.
			if (cachedSegment != null)
			{
				// Если в кэше уже добавлен элемент - пропускаем.
				return;
			}

			__Cache.Set(key, segment, __CachePolicy);
		}

		/// <summary>
		/// Чтение из кэша.
		/// </summary>
		private Common.Segment ReadCache(ulong clusterNumber)
		{
			if (__Method == CacheMethod.NoCaching)
			{
				return null;
			}
			string key = GetCacheKey(clusterNumber);
			return __Cache[key] as Common.Segment;
		}

		private string GetCacheKey(ulong clusterNumber)
		{
			// A key is partition plus first cluster, such as "3_4096". Invariant culture keeps the
			// digits the same under any locale.
			return __CachePartition + "_" + clusterNumber.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Вычисляет количество непрочитанных элементов, начиная с заданного элемента.
		/// </summary>
		/// <param name="startCluster">Начальный кластер.</param>
		private ulong GetUnreadBlocksInRow(ulong startCluster)
		{
			switch (__Method)
			{
				case CacheMethod.DotNetCache:
					{
						// Здесь просто считываем независимо от буфера
						// что есть в кэше.
						for (ulong i = 0; i < __MaxItemsPerRead; i++)
						{
							// This counts how many blocks in a row are missing, stopping at the
							// first one already cached. Read-ahead therefore never re-reads a
							// block that is already held.
							var cachedSegment = ReadCache(startCluster + i * __ClustersInCacheItem);
							if (cachedSegment != null)
							{
								// в кэше уже есть сохраненное значение.
								return i;
							}
						}
						return __MaxItemsPerRead;
					}
				case CacheMethod.NoCaching:
					return 0;

				default:
					throw new NotImplementedException(string.Format("Not implemented caching method: {0}",
						__Method));
			}

		}

		/// <summary>
		/// Если в буффере нету данных по заданному кластеру, то данный метод 
		/// проверяет кэш и возвращает результат из него.
		/// Если же данных в кэше нету, то метод заполняет кэш и буффер 
		/// итерационно.
		/// </summary>
		public void Read(ulong startCluster, uint clusterCount, IClusterSpace target, Common.Segment buffer)
		{
			if (target == null)
				throw new ArgumentNullException("target");
			if (buffer == null)
				throw new ArgumentNullException("buffer");
			if (clusterCount == 0)
				throw new ArgumentException("clusterCount == 0");

			// Only a request of exactly one cache item goes through the cache. Any other size is
			// read straight from the target and never stored.
			if (__Method == CacheMethod.NoCaching ||
				__CacheItemSize != (clusterCount * target.ClusterSize))
			{
				target.ReadClusters(startCluster, clusterCount, buffer, false);
				return;
			}

			lock (__CacheLocker)
			{
				if (buffer.Size < __CacheItemSize)
				{
					throw new ArgumentException("buffer.Size < __CacheItemSize : " + buffer.Size);
				}

				var cacheItem = ReadCache(startCluster);
				if (cacheItem == null)
				{
					// Идет избыточная загрузка. 
					// Сейчас загружается блок сверх данного,
					// но может и надо больше.
					__ClustersInCacheItem = __CacheItemSize / target.ClusterSize;
					uint unreadElementsInRow = (uint)GetUnreadBlocksInRow(startCluster);
					ulong unreadClustersInRow = (target.ClusterCount - startCluster) / __CacheItemSize;
					if (unreadClustersInRow <= 0)
						unreadClustersInRow = 1;

					if (unreadElementsInRow > unreadClustersInRow)
					{
						unreadElementsInRow = (uint)unreadClustersInRow;
					}

						var cacheBuffer = new Common.Segment((ulong)(unreadElementsInRow * __CacheItemSize));

					// For example, 64 KiB items over 4 KiB clusters give 16 clusters per block. A
					// second block then starts 16 clusters after the first.
					var clustersInCacheItem = __CacheItemSize / target.ClusterSize;

					// сразу передаем указанное число кластеров.
					uint clustersToRead = unreadElementsInRow * clustersInCacheItem;

					// One read fills every block at once. Each block is then a slice of this
					// buffer.
					target.ReadClusters(startCluster, clustersToRead, cacheBuffer, false);

					for (ulong i = 0; i < unreadElementsInRow; i++)
					{
						var cacheItemSegment = cacheBuffer.Slice(i * __CacheItemSize, __CacheItemSize);
						if (i == 0)
						{
							// в буфер возвращается только первая часть.
							cacheItem = (Common.Segment)cacheItemSegment.Clone();
						}
						AddToCache(cacheItemSegment, startCluster + i * clustersInCacheItem);
					}
				}
				if (cacheItem != null)
				{
					buffer.FillFrom(cacheItem, 0, 0, __CacheItemSize);
					return;
				}
			}
			throw new InvalidOperationException("Probably a bug");
		}

		/// <summary>
		/// Освобождает часть занимаемой памяти (сбрасывает кэш).
		/// </summary>
		public void ClearCache()
		{
			if (__Method == CacheMethod.NoCaching)
			{
				return;
			}

			lock (__CacheLocker)
			{
				// Trim works on the shared default cache, so this removes entries of every
				// instance, not only this one.
				__Cache.Trim(100);
			}
			// The collection runs outside the lock, so other readers are not held up while it
			// runs.
			GC.Collect();
		}
	}
}
