/*
 * Keeps a segment duration passed at construction but creates no blade, returning null from
 * CreateNewBlade.
 */
namespace ValmeTec.Chunking
{
    public class PlainTextSubtitleBladeFactory : IChunkingBladeFactory
    {
        private readonly int _segmentDuration;

        public PlainTextSubtitleBladeFactory(int segmentDuration)
        {
            this._segmentDuration = segmentDuration;
        }

        public IChunkingBlade CreateNewBlade()
        {
            return null;
        }
    }
}
