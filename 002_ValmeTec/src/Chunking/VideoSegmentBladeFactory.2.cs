/*
 * Creates a fresh VideoSegmentBlade with the same quality, chunk duration and output height each
 * time ChunkManager needs a processor for a new item-and-style pair, so no blade or ffmpeg process
 * is shared.
 */
namespace ValmeTec.Chunking
{
    public class VideoSegmentBladeFactory : IChunkingBladeFactory
    {
        private readonly string _transcodeQuality;
        private readonly int _chunkDuration;
        private readonly int _outputHeight;

        public VideoSegmentBladeFactory(string transcodeQuality, int chunkDuration, int outputHeight)
        {
            _transcodeQuality = transcodeQuality;
            _chunkDuration = chunkDuration;
            _outputHeight = outputHeight;
        }

        public IChunkingBlade CreateNewBlade()
        {
            return new VideoSegmentBlade(_transcodeQuality, _chunkDuration, _outputHeight);
        }
	}
}
