using System.Diagnostics;
using System.IO;

namespace ValmeTec.Tests
{
    /// <summary>
    /// Makes a short media file (test picture and a sine tone) with the system's ffmpeg.
    /// </summary>
    static class TestMedia
    {
        public static string Make(int seconds)
        {
            string path = Path.Combine(Path.GetTempPath(), "valmetec-test-" + seconds + "s.mp4");
            if (File.Exists(path))
                return path;
            var ffmpeg = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg",
                $"-y -loglevel error -f lavfi -i testsrc=duration={seconds}:size=320x240:rate=25 -f lavfi -i sine=duration={seconds} " +
                $"-c:v libx264 -preset ultrafast -c:a aac \"{path}\"") { UseShellExecute = false });
            ffmpeg.WaitForExit();
            return path;
        }
    }
}
