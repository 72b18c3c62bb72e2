/*
 * Produces consecutive video segments of one source file by keeping a single ffmpeg process
 * running. That process transcodes from a seek point and writes the segments to its standard
 * output, separated by a marker. GetChunkData reuses the process while requests arrive in order,
 * and starts a new one on a jump or a different file. A lock serialises both paths, because they
 * share the process, the next expected chunk number and the leftover read buffer.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using ValmeTec.Chunking;
using ValmeTec.Utils;
using Ffmpeg;

namespace ValmeTec.Chunking
{
    public class VideoSegmentBlade : IChunkingBlade, IDisposable
    {
        
        /// <summary>
        /// The output stream is cut into segments at each occurrence of this marker.
        /// </summary>
        private const string FfmpegSegmentSeparator = "!!!EOS!!!\n";
        /// <summary>
        /// Format slots: {0} is the seek position in seconds, {1} the escaped source path, {2} the
        /// output height, {3} the number of the first segment, and {4} the chunk duration. {4} sets
        /// the segment length and also forces a key frame at each boundary, so every segment starts
        /// on a key frame.
        /// </summary>
        private const string FfmpegSegmentsCommand = "-hide_banner -nostdin -nostats -ss {0} -i \"{1}\" -vcodec libx264 -pix_fmt yuv420p -s \"hd{2}\" -preset ultrafast -force_key_frames \"expr:gte(t, n_forced*{4})\" -map 0:0 -acodec aac -async 1 -ac 2 -ar 44100 -ab 160k -strict -2 -map 0:1 -f segment -segment_start_number {3} -segment_time {4} -segment_format mpegts -bsf:v h264_mp4toannexb -flags -global_header pipe:1";
        private const int _segmentationReadLength = 1024;
        private readonly string _transcodeQuality;
        private readonly int _chunkDuration;
        private readonly int _outputHeight;
        private Process _ffmpegProcess;
        private long _nextFfmpegChunkNumber;
        private string _ffmpegSourceFile;
        private readonly object _lock = new object();
        private byte[] _buffer;

        public VideoSegmentBlade(string transcodeQuality, int chunkDuration, int outputHeight)
        {
            _transcodeQuality = transcodeQuality;
            _chunkDuration = chunkDuration;
            _outputHeight = outputHeight;
        }

        public byte[] GetChunkData(string itemId, long chunkNumber)
        {
            lock (_lock)
            {
                // The running process is reused only when the same file is asked for and the
                // requested chunk is the one it will emit next. For example, after chunk 3 is read
                // the next expected chunk is 4, so a request for 4 keeps reading, while a request
                // for 7 or for another file restarts ffmpeg. A counter of zero means no segment
                // has been read yet.
                if (_ffmpegSourceFile != itemId || _nextFfmpegChunkNumber != chunkNumber || _nextFfmpegChunkNumber == 0)
                {
                    loadFfmpegInstance(itemId, chunkNumber);
                }
                return GetNextSegment();
			}
        }

		private void loadFfmpegInstance(string itemId, long startPart = 0)
        {
            if (_ffmpegProcess != null)
            {
                _ffmpegProcess.Close();
                _ffmpegProcess.Dispose();
            }
            // Leftover bytes from the old process are dropped so they are not put in front of the
            // new stream's first segment.
            _buffer = null;
            _ffmpegSourceFile = itemId;
            _nextFfmpegChunkNumber = startPart;
            // Seeking in whole chunks keeps the numbering aligned: startPart 3 with 10-second
            // chunks seeks to 30 seconds and numbers the first segment 3.
            long seekOffsetStart = startPart * _chunkDuration;
            string ffmpegArguments = string.Format(FfmpegSegmentsCommand, seekOffsetStart, EscapeQuotedArgument(itemId), _outputHeight, startPart, _chunkDuration);
            _ffmpegProcess = FfmpegRunner.StartProcess(ffmpegArguments, false);
        }

        /// <summary>
        /// Escapes a path for use inside double quotes on a Windows command line. Backslashes
        /// before a quote are doubled and the quote is escaped, so a\"b becomes a\\\"b. Trailing
        /// backslashes are doubled, so C:\dir\ becomes C:\dir\\ and does not escape the closing
        /// quote. Null passes through unchanged.
        /// </summary>
        private static string EscapeQuotedArgument(string value)
        {
            if (value == null)
            {
                return null;
            }
            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            return Regex.Replace(escaped, @"(\\+)$", "$1$1");
        }

		public void Dispose()
        {
            if (_ffmpegProcess == null)
                return;
            _ffmpegProcess.Close();
            _ffmpegProcess.Dispose();
        }

        private byte[] GetNextSegment()
        {
            if (_ffmpegProcess.StandardOutput.BaseStream == null)
            {
                throw new Exception("loadFfmpegInstance(int startPart) must be called before processing can begin");
            }
            // The counter advances before the read, so afterwards it names the chunk the process
            // will produce next.
            _nextFfmpegChunkNumber++;
            byte[] output;
            // Bytes read past the marker come back through the last argument and are passed in
            // again on the next call, so data already read for the next segment carries over.
            StreamReadHelper.ReadUntilSeparator(_ffmpegProcess.StandardOutput.BaseStream, FfmpegSegmentSeparator, _segmentationReadLength, _buffer, out output, out _buffer);
            return output;
        }
	}
}
