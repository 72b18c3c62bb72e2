/*
 * Pairs an item id with the blade that produces its segments; disposing it only stops the blade.
 */
using ValmeTec.Types;

namespace ValmeTec.Chunking
{
	public class ChunkProcessor
	{
		public string ItemId;
		public IChunkingBlade Blade;

		public ChunkProcessor(string itemId, IChunkingBlade blade)
		{
			ItemId = itemId;
			Blade = blade;
		}

		public void Dispose()
		{
			Blade.Dispose();
		}
	}
}
