/*
 * Stand-in for the program's own ffmpeg build, which it runs as <program folder>\Binaries\ffmpeg.exe.
 * That build writes every finished segment of the segment muxer to stdout, each followed by
 * "!!!EOS!!!\n". Debian's ffmpeg refuses the segment muxer on pipe:1, so this program takes the
 * same arguments, hands the encoding on to the system's ffmpeg with the segments written to a
 * temporary folder, and copies each segment to stdout as soon as ffmpeg lists it as finished.
 * Any other command line is passed to the system's ffmpeg unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

static class FfmpegStandIn
{
    const string SystemFfmpeg = "/usr/bin/ffmpeg";
    static readonly byte[] SegmentSeparator = Encoding.ASCII.GetBytes("!!!EOS!!!\n");

    static int Main(string[] args)
    {
        var arguments = args.ToList();
        int segmentFormat = arguments.IndexOf("segment");
        bool isSegmentCommand = segmentFormat > 0 && arguments[segmentFormat - 1] == "-f" && arguments.LastOrDefault() == "pipe:1";
        if (!isSegmentCommand)
        {
            var passThrough = Run(arguments, false);
            passThrough.WaitForExit();
            return passThrough.ExitCode;
        }

        string folder = Path.Combine(Path.GetTempPath(), "ffmpeg-segments-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string listFile = Path.Combine(folder, "segments.txt");
        arguments.RemoveAt(arguments.Count - 1);
        arguments.AddRange(new[] { "-segment_list", listFile, "-segment_list_type", "flat", Path.Combine(folder, "%d.ts") });

        var ffmpeg = Run(arguments, true);
        var output = Console.OpenStandardOutput();
        int segmentsWritten = 0;
        try
        {
            while (true)
            {
                bool exited = ffmpeg.HasExited;
                string[] finished = File.Exists(listFile) ? File.ReadAllLines(listFile) : new string[0];
                foreach (string segment in finished.Skip(segmentsWritten).Where(line => line.Length > 0))
                {
                    byte[] data = File.ReadAllBytes(Path.Combine(folder, segment));
                    output.Write(data, 0, data.Length);
                    output.Write(SegmentSeparator, 0, SegmentSeparator.Length);
                    output.Flush();
                    segmentsWritten++;
                }
                if (exited)
                    return ffmpeg.ExitCode;
                Thread.Sleep(50);
            }
        }
        catch (IOException)
        {
            // The reader closed the pipe: no one wants further segments.
            if (!ffmpeg.HasExited)
                ffmpeg.Kill();
            return 0;
        }
        finally
        {
            ffmpeg.WaitForExit();
            Directory.Delete(folder, true);
        }
    }

    static Process Run(List<string> arguments, bool discardOutput)
    {
        var startInfo = new ProcessStartInfo(SystemFfmpeg, string.Join(" ", arguments.Select(Quote)))
        {
            UseShellExecute = false,
            RedirectStandardOutput = discardOutput,
        };
        var process = Process.Start(startInfo);
        if (discardOutput)
            process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        return process;
    }

    static string Quote(string argument)
    {
        return "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
