namespace ValmeTec.Chunking
{
    public class ChunkProcessor
    {
        public string ItemId;
        public IChunkingBlade Blade;
	}
}
