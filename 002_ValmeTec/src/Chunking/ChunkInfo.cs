/*
 * Pairs a chunk's lookup key with the segment bytes found for it.
 */
using ValmeTec.Types;

namespace ValmeTec.Chunking
{
	public class ChunkInfo
	{
		public ChunkKey Key { get; set; }
		public byte[] Data { get; set; }

		public ChunkInfo(ChunkKey key, byte[] data)
		{
			Key = key;
			Data = data;
		}
	}
}
