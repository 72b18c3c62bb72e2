/*
 * Holds the segment duration, output height and audio format given at construction and passes them
 * to every new VideoSegmentBlade, so all blades of one registered style encode alike.
 */
using ValmeTec.Types;

namespace ValmeTec.Chunking
{
	public class VideoSegmentBladeFactory : IChunkingBladeFactory
	{
		private readonly int _segmentDuration;
		private readonly int _verticalResolution;
		private readonly string _audioFormat;


		public VideoSegmentBladeFactory(int segmentDuration, int verticalResolution, string audioFormat)
		{
			_segmentDuration = segmentDuration;
			_verticalResolution = verticalResolution;
			_audioFormat = audioFormat;
		}

		public IChunkingBlade CreateNewBlade()
		{
			return new VideoSegmentBlade(_segmentDuration, _verticalResolution, _audioFormat);
		}
	}
}
