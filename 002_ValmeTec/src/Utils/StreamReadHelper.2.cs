using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace ValmeTec.Utils
{
    public static class StreamReadHelper
    {
        /// <summary>
        /// Reads from a stream until a specified string separator is found. For example, this can 
        /// be used to parse a byte-stream of an HTTP request. The bytes following the separator 
        /// are returned so they can be piped into the next reading operation.
        /// </summary>
        /// <param name="stream">The stream to read from</param>
        /// <param name="separator">a string pattern to match during the 
        /// reading. When it is matched, parsing stops.</param>
        /// <param name="bufferSize">The size in bytes of each read from the stream</param>
        /// <param name="previousLeftovers">
        /// Bytes to pipe into this read. Leftovers from the previous read are kept so that the 
        /// separator data does not get lost between reads</param>
        /// <param name="bytesBeforeSeparator">Will be set to a byte[] of bytes read right up until 
        /// the separator's appearance.</param>
        /// <param name="bytesAfterSeparator">A byte[] containing only the leftovers 
        /// after the separator (the separator is removed from these leftovers), or null if the 
        /// end of the stream was reached first. These bytes can be fed to the next read operation 
        /// to avoid data loss.</param>
        /// <returns>True once reading has stopped, either at the separator or at end-of-stream</returns>
        /// <exception cref="IOException">If there are problems reading from the stream.</exception>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ReadUntilSeparator(Stream stream, string separator, int bufferSize, byte[] previousLeftovers, out byte[] bytesBeforeSeparator, out byte[] bytesAfterSeparator)
        {
            bytesAfterSeparator = null;

            var reader = new BinaryReader(stream);

            var byteList = new List<byte[]>();

            if (previousLeftovers != null)
            {
                byteList.Add(previousLeftovers);
            }

            while (true)
            {
                var buffer = reader.ReadBytes(bufferSize);

                // At the end of the stream, leftovers that hold the separator are still split at it.
                if (buffer.Length == 0 && GetSeparatorPosition(separator, buffer, byteList.LastOrDefault()) == int.MinValue)
                {
                    bytesBeforeSeparator = CombineBytes(byteList);
                    return true;
                }

                byte[] latestBuffer = byteList.Count > 0 ? byteList.Last() : null;
                int pos = GetSeparatorPosition(separator, buffer, latestBuffer);

                if (pos == int.MinValue)
                {
                    byteList.Add(buffer);
                    continue;
                }

                if (pos >= 0)
                {
                    if (pos > 0)
                    {
                        byteList.Add(WeakSubArray(buffer, 0, pos));
                    }
                }
                else
                {
                    byteList[byteList.Count - 1] = WeakSubArray(
                        latestBuffer,
                        0,
                        latestBuffer.Length + pos);
                }

                int remove = pos + separator.Length;

                // A separator that ends inside the previous bytes leaves the rest of them to go on.
                bytesAfterSeparator = remove < 0
                    ? latestBuffer.Skip(latestBuffer.Length + remove).Concat(buffer).ToArray()
                    : WeakSubArray(buffer, remove, buffer.Length - remove);

                bytesBeforeSeparator = CombineBytes(byteList);

                return true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int GetSeparatorPosition(string separator, byte[] currentBuffer, byte[] previousBuffer)
        {
            var text = "";

            int previousBufferLen = previousBuffer == null ? 0 : previousBuffer.Length;

            if (previousBuffer != null)
            {
                text += Encoding.ASCII.GetString(previousBuffer);
            }

            text += Encoding.ASCII.GetString(currentBuffer);

            int pos = text.IndexOf(separator);

            if (pos != -1)
            {
                return pos - previousBufferLen;
            }

            return int.MinValue;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte[] WeakSubArray(byte[] source, int start, int length)
        {
            byte[] result = new byte[length];

            Array.Copy(source, start, result, 0, length);

            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte[] CombineBytes(List<byte[]> byteList)
        {
            byte[] s = new byte[byteList.Sum(x => x.Length)];

            int position = 0;

            foreach (var item in byteList)
            {
                item.CopyTo(s, position);
                position += item.Length;
            }

            return s;
        }
    }
}
