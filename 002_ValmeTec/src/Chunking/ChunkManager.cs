/*
 * Keeps a registry of chunking styles and a table of running processors keyed by item and style.
 * Segments are served by asking each matching processor's blade to seek to the requested chunk
 * number with the chosen tracks. The first blade that returns data wins, and no match yields null.
 * Invalidating an item stops and removes every processor for it, whatever its style.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ValmeTec.Types;

namespace ValmeTec.Chunking
{
	public class ChunkManager
	{
		private readonly Dictionary<ChunkProcessorKey, ChunkProcessor> _processors = new Dictionary<ChunkProcessorKey, ChunkProcessor>();
		private readonly Dictionary<string, IChunkingBladeFactory> _bladeFactories = new Dictionary<string, IChunkingBladeFactory>();
		private readonly ChunkCachingSystem _cachingSystem;
		private readonly ChunkCacheSuggestor _cacheSuggestor;

		public ChunkManager()
		{
		}

		public void Start()
		{
		}

		public void Stop()
		{
		}

		public void RegisterChunkingStyle(string chunkingStyleName, IChunkingBladeFactory chunkingBladeFactory)
		{
			// Registering a style name again replaces the earlier factory instead of throwing.
			_bladeFactories [chunkingStyleName] = chunkingBladeFactory;
		}

		public ChunkInfo GetChunk(string itemId, string chunkingStyle, long chunkNumber, Dictionary<TrackType, TrackModel> activeTracks)
		{
			ChunkKey key = new ChunkKey(itemId, chunkingStyle, chunkNumber, activeTracks);
			byte[] data = FindChunkData(key);
			if (data == null) return null;
			return new ChunkInfo(key, data);
		}

		private byte[] FindChunkData(ChunkKey key)
		{
			byte[] result = null;
			// Processors are matched on item and style only; the track selection goes to the blade
			// and is not used to pick a processor.
			var matchingProcessors = _processors.Where(k => k.Key.ItemId == key.ItemId && k.Key.ChunkingStyleName == key.ChunkingStyleName);
			foreach (var item in matchingProcessors)
			{
				byte[] chunkData = item.Value.Blade.GetChunkData(key.ItemId, key.ChunkNumber, key.ActiveTracks);
				if (chunkData == null) continue;
				result = chunkData;
				break;
			}

			return result;
		}

		public void UpdateCacheSuggestions(string mediaItemId, string chunkingStyle, long chunkNumber, List<MediaItem> playlist, int playlistIndex, Dictionary<TrackType, TrackModel> activeTracks)
		{
			_cacheSuggestor.UpdateSuggestions(mediaItemId, chunkingStyle, chunkNumber, playlist, playlistIndex, activeTracks);
		}

		public void InvalidateChunksFor(MediaItem mediaItem)
		{
			// ToList copies the keys first, because removing entries while enumerating the
			// dictionary's live key collection would throw.
			var matchingProcessors = _processors.Keys.Where(k => k.ItemId == mediaItem.Id).ToList();
			foreach (var key in matchingProcessors)
			{
				_processors[key].Dispose();
				_processors.Remove(key);
			}
		}
	}
}
