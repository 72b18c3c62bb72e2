namespace ValmeTec.Chunking
{
    public class ChunkInfo
    {
        public ChunkKey Key { get; set; }
        public byte[] Data { get; set; }
    }
}
