/*
 * A mutable value-type key made of an item id, a chunking style name and a chunk number.
 */
namespace ValmeTec.Chunking
{
    public struct ChunkKey
    {
        public string ItemId { get; set; }
        public string ChunkingStyleName { get; set; }
        public long ChunkNumber { get; set; }

        /// <summary>
        /// Chaining to this() zero-initialises the struct first, so the body may assign its
        /// auto-properties.
        /// </summary>
        public ChunkKey(string itemId, string chunkingStyleName, long chunkNumber) : this()
        {
            ItemId = itemId;
            ChunkingStyleName = chunkingStyleName;
            ChunkNumber = chunkNumber;
        }
    }
}
