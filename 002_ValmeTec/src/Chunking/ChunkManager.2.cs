/*
 * Hands out chunks of media items, one chunking style at a time. Callers first register a blade
 * factory for each style name. GetChunk then finds or creates one ChunkProcessor for each
 * item-and-style pair and asks that processor's blade for the chunk bytes. The blade stays alive
 * between calls, so consecutive chunks can reuse its state. The time taken to make each chunk is
 * recorded twice in StatisticsCollector.
 */
using System;
using System.Collections.Generic;
using ValmeTec.Utils;
using System.IO;
using Benchmarks;

namespace ValmeTec.Chunking
{
    public class ChunkManager
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, long> _partCounts = new Dictionary<string, long>();
        private readonly Dictionary<ChunkKey, ChunkInfo> _generatedChunks = new Dictionary<ChunkKey, ChunkInfo>();
        private readonly Dictionary<ChunkProcessorKey, ChunkProcessor> _runningProcessors = new Dictionary<ChunkProcessorKey, ChunkProcessor>();
        private readonly Dictionary<string, IChunkingBladeFactory> _chunkingStyles = new Dictionary<string, IChunkingBladeFactory>();

        /// <summary>
        /// Style names must be unique: registering a name twice throws, so a style's factory cannot
        /// be replaced once it is set.
        /// </summary>
        public void RegisterChunkingStyle(string chunkingStyleName, IChunkingBladeFactory chunkingBladeFactory)
        {
            if (_chunkingStyles.ContainsKey(chunkingStyleName))
            {
                throw new ArgumentException("A handler for chunking style " + chunkingStyleName + " has already been registered.");
            }
            _chunkingStyles[chunkingStyleName] = chunkingBladeFactory;
        }

		public ChunkInfo GetChunk(string itemId, string chunkingStyle, long chunkNumber)
        {
            ChunkProcessorKey chunkProcessorKey = new ChunkProcessorKey(itemId, chunkingStyle);
            ChunkKey key = new ChunkKey(itemId, chunkingStyle, chunkNumber);
            // If the style name was never registered, the dictionary indexer below throws before
            // any processor is stored.
            if (!_runningProcessors.ContainsKey(chunkProcessorKey))
            {
                ChunkProcessor newChunkProcessor = new ChunkProcessor(itemId, _chunkingStyles[chunkingStyle].CreateNewBlade());
                _runningProcessors.Add(chunkProcessorKey, newChunkProcessor);
            }

            byte[] chunkData;
            // The statistics are read inside the using block while the timer is still running, so
            // each value is the time elapsed up to that point.
            using (BenchmarkTimer chunkCreationTimer = new BenchmarkTimer("Making chunk " + chunkNumber))
            {
                chunkData = _runningProcessors[chunkProcessorKey].Blade.GetChunkData(itemId, chunkNumber);
                string itemName = Path.GetFileNameWithoutExtension(itemId);
                // The per-item key uses the file name without its folder or extension, so itemId
                // C:\v\movie.mkv gives CG[movie]. The next statistic uses one shared key for every
                // item.
                StatisticsCollector.AddStatistic(String.Format("{0}[{1}]", AppConstants.STATISTIC_ID_CHUNK_GENERATION, itemName), chunkCreationTimer.ElapsedMilliseconds);
                StatisticsCollector.AddStatistic(AppConstants.STATISTIC_ID_LAST_TRANSCODE_TIME, chunkCreationTimer.ElapsedMilliseconds);
			}
            return new ChunkInfo(key, chunkData);
        }
	}
}
