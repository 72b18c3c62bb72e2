/*
 * Keys running processors by item and chunking style; as a struct it compares equal when both
 * strings match.
 */
namespace ValmeTec.Chunking
{
	public struct ChunkProcessorKey
	{
		public ChunkProcessorKey(string itemId, string chunkingStyleName) : this()
		{
			ItemId = itemId;
			ChunkingStyleName = chunkingStyleName;
		}

		public string ItemId { get; set; }
		public string ChunkingStyleName { get; set; }
	}
}
