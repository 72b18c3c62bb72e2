/*
 * Produces a new chunk-fetching blade on each call.
 */
namespace ValmeTec.Chunking
{
    public interface IChunkingBladeFactory
    {
        IChunkingBlade CreateNewBlade();
    }
}
