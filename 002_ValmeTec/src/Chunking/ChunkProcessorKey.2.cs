namespace ValmeTec.Chunking
{
    public struct ChunkProcessorKey
    {
        public string ItemId { get; set; }
        public string ChunkingStyleName { get; set; }

        public ChunkProcessorKey(string itemId, string chunkingStyleName) : this()
        {
            ItemId = itemId;
            ChunkingStyleName = chunkingStyleName;
        }
    }
}
