/*
 * Returns the bytes of one numbered chunk of the media item with the given id.
 */
namespace ValmeTec.Chunking
{
    public interface IChunkingBlade : System.IDisposable
    {
        byte[] GetChunkData(string itemId, long chunkNumber);
    }
}
