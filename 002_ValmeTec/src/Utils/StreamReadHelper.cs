/*
 * Finds a byte separator in a stream and splits the data at it. Leftovers from an earlier call are
 * scanned first, then the stream is read chunk by chunk until the whole separator matches. The
 * rest of the final chunk is returned so the caller can pass it back as leftovers next time. The
 * count of separator bytes matched so far carries from the leftovers into the stream reads, so a
 * separator split across them is still found.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ValmeTec.Utils
{
   public static class StreamReadHelper
   {
      /// <summary>
      ///Reads from stream until the specified byte sequence is found
      /// </summary>
      /// <param name="stream">Stream to read from</param>
      /// <param name="separator">Sequence that needs to be read</param>
      /// <param name="bufferSize">Amount of bytes which are read in each stream.Read() operation</param>
      /// <param name="previousLeftovers">Leftovers from last read operation</param>
      /// <param name="bytesBeforeSeparator">Bytes before the specified separator</param>
      /// <param name="bytesAfterSeparator">Bytes after the specified separator</param>
      /// <returns>true if success, false if:
      /// -the stream is closed
      /// -end of stream is reached and no separator is found</returns>
      [MethodImpl(MethodImplOptions.NoInlining)]
      public static bool ReadUntilSeparator(Stream stream, string separator, int bufferSize, byte[] previousLeftovers,
         out byte[] bytesBeforeSeparator,
         out byte[] bytesAfterSeparator)
      {
         // Matched as UTF-8 bytes. The separator must be non-empty, since element zero is read
         // before any byte can match.
         byte[] separatorBuffer = System.Text.Encoding.UTF8.GetBytes(separator);

         bool found = false;
         int separatorBufferIndex = 0; //How much of separatorBuffer has been matched since the last mismatch
         // Holds, in order, every byte known not to belong to the separator; it becomes
         // bytesBeforeSeparator.
         Queue<byte> previousBytes = new Queue<byte>(bufferSize); //bufferSize is just an estimate

         bytesBeforeSeparator = null;
         bytesAfterSeparator = null;
         int currentByte;

         //First we process all the previous bytes, if any
         if (previousLeftovers != null)
         {
            if (previousLeftovers.Length > 0)
            {
               using (MemoryStream previousStream = new MemoryStream(previousLeftovers))
               {
                  while ((currentByte = previousStream.ReadByte()) != -1)
                  {
                     if (currentByte == separatorBuffer[separatorBufferIndex])
                     {
                        separatorBufferIndex += 1;
                        if (separatorBufferIndex == separatorBuffer.Length)
                        {
                           found = true;
                           // The rest of the leftovers follows the separator.
                           if (previousStream.Position < previousLeftovers.Length)
                              bytesAfterSeparator = previousLeftovers.SubArray((int) previousStream.Position, previousLeftovers.Length - (int) previousStream.Position);
                           break;
                        }
                     }
                     else
                     {
                        // When a partial match fails, the held-back separator bytes were ordinary
                        // data, so they are queued before the current byte: for separator "ab" and
                        // input "ac", both 'a' and 'c' are queued.
                        // A current byte that begins the separator starts a new match instead.
                        if (separatorBufferIndex > 0)
                        {
                           foreach (byte prevByte in separatorBuffer.SubArray(0, separatorBufferIndex))
                              previousBytes.Enqueue(prevByte);
                           separatorBufferIndex = 0;
                        }

                        if (currentByte == separatorBuffer[0])
                           separatorBufferIndex = 1;
                        else
                           previousBytes.Enqueue((byte) currentByte);
                     }
                  }
               }
            }
         }


         while (!found)
         {
            byte[] buffer = new byte[bufferSize];
            int n = stream.Read(buffer, 0, buffer.Length);
            // A zero-length read means end of stream; queued bytes and any partial match are
            // dropped.
            if (n == 0)
            {
               bytesBeforeSeparator = null;
               bytesAfterSeparator = null;
               return false;
            }

            for (int i = 0; i < n; i++)
            {
               if (buffer[i] == separatorBuffer[separatorBufferIndex])
               {
                  separatorBufferIndex += 1;
                  if (separatorBufferIndex == separatorBuffer.Length)
                  {
                     found = true;
                     // Steps past the separator's last byte. For separator \r\n\r\n and a chunk
                     // AB\r\n\r\nCD, AB comes back before and CD after. If the separator ends the
                     // chunk, bytesAfterSeparator stays null rather than an empty array.
                     i++;

                     if (i < n)
                        bytesAfterSeparator = buffer.SubArray(i, n - i);
                     break;
                  }
               }
               else
               {
                  if (separatorBufferIndex > 0)
                  {
                     foreach (byte prevByte in separatorBuffer.SubArray(0, separatorBufferIndex))
                        previousBytes.Enqueue(prevByte);
                     separatorBufferIndex = 0;
                  }

                  if (buffer[i] == separatorBuffer[0])
                     separatorBufferIndex = 1;
                  else
                     previousBytes.Enqueue(buffer[i]);
               }
            }
         }

         bytesBeforeSeparator = previousBytes.ToArray();

         return true;
      }


      /// <summary>
      /// Compares 2 byte arrays
      /// </summary>
      /// <param name="a">First array</param>
      /// <param name="b">Second array</param>
      /// <returns>-1 if "a" comes first alphabetically, 0 if both are equal or non-null empty, 1 if "b" comes first alphabetically</returns>
      [MethodImpl(MethodImplOptions.NoInlining)]
      private static int CompareArrays(byte[] a, byte[] b)
      {
         // Length decides first, so a shorter array always orders first whatever its bytes: {9}
         // against {1,1} gives -1. Only equal-length arrays are compared byte by byte, as unsigned
         // values.
         if (a.Length != b.Length)
            return a.Length.CompareTo(b.Length);

         for (int i = 0; i < a.Length; i++)
         {
            if ((int) a[i] != b[i])
               return ((int) a[i]).CompareTo(b[i]);
         }

         return 0; //They're equal if we get to this point
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      private static byte[] SubArray(this byte[] arr, int index, int count)
      {
         // Copies count bytes starting at index; a range past the end of arr throws.
         byte[] newArr = new byte[count];
         for (int i = 0; i < count; i++)
            newArr[i] = arr[index + i];

         return newArr;
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      private static byte[] CombineArrays(List<byte[]> byteList)
      {
         // Joins the arrays in list order into one buffer sized to their total length.
         int totalLength = byteList.Sum(arr => arr.Length);
         byte[] bytes = new byte[totalLength];
         int offset = 0;
         foreach (var array in byteList)
         {
            array.CopyTo(bytes, offset);
            offset += array.Length;
         }

         return bytes;
      }
   }
}
