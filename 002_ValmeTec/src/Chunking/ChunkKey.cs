/*
 * Identifies one segment by item, chunking style, number and track selection; NextChunk steps the
 * number by one and keeps the rest.
 */
using System.Collections.Generic;
using ValmeTec.Types;
using ValmeTec.Utils;

namespace ValmeTec.Chunking
{
	public struct ChunkKey
	{
		public string ItemId { get; set; }
		public string ChunkingStyleName { get; set; }
		public long ChunkNumber { get; set; }
		public Dictionary<TrackType, TrackModel> ActiveTracks { get; set; }

		public ChunkKey(string itemId, string chunkingStyleName, long chunkNumber, Dictionary<TrackType, TrackModel> activeTracks) : this()
		{
			ItemId = itemId;
			ChunkingStyleName = chunkingStyleName;
			ChunkNumber = chunkNumber;
			ActiveTracks = activeTracks;
		}

		public ChunkKey NextChunk()
		{
			return new ChunkKey(ItemId, ChunkingStyleName, ChunkNumber + 1, ActiveTracks);
		}

		/// <summary>
		/// The text leaves out the track selection, so keys that differ only in tracks print the
		/// same.
		/// </summary>
		public override string ToString()
		{
			return ItemId + "_" + ChunkingStyleName + "_" + ChunkNumber;
		}
	}
}
