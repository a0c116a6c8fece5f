/*
 * Static helpers for the stack. They copy marshalled structures to and from byte arrays through
 * pinned buffers, read big-endian 16- and 32-bit values through pointers, and write hex dumps for
 * logging. They also search bytes with Boyer–Moore–Horspool, which the HTTP splitter uses to find
 * the blank line and write header and body to numbered dump files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq.Expressions;
using log4net;

namespace PppNet
{
   [CLSCompliant(false)]
   public sealed class Utils
   {
      private Utils() { }

      private static readonly ILog log = LogManager.GetLogger(typeof(Utils));

      /// <summary>
      /// The structure is marshalled into a temporary array that is pinned so StructureToPtr writes
      /// to a fixed address, then copied out. The target needs Marshal.SizeOf bytes of room after
      /// offset, or CopyTo throws.
      /// </summary>
      public static void StructureToByteArray(object structure, byte[] array, int offset)
      {
          byte[] tempArray = new byte[Marshal.SizeOf(structure)];
          GCHandle handle = GCHandle.Alloc(tempArray, GCHandleType.Pinned);
          Marshal.StructureToPtr(structure, handle.AddrOfPinnedObject(), false);
          handle.Free();
          tempArray.CopyTo(array, offset);
      }

      public static byte[] ByteArrayFromStructure(object structure)
      {
          byte[] tempArray = new byte[Marshal.SizeOf(structure)];
          StructureToByteArray(structure, tempArray, 0);
          return tempArray;
      }

      /// <summary>
      /// Copies exactly the structure's marshalled size from offset into a fresh pinned array
      /// before converting it. The caller casts the boxed result to structType.
      /// </summary>
      public static object StructFromByteArray(Type structType, byte[] array, int offset)
      {
          int structSize = Marshal.SizeOf(structType);
          byte[] tmp = new byte[structSize];
          System.Array.Copy(array, offset, tmp, 0, structSize);
          GCHandle details = GCHandle.Alloc(tmp, GCHandleType.Pinned);
          object o = Marshal.PtrToStructure(details.AddrOfPinnedObject(), structType);
          details.Free();
          return o;
      }

      /// <summary>
      /// Returns true when any of the four bytes differ, so true means the values are not equal.
      /// </summary>
      public static unsafe bool CmpU32(byte* u, byte* v)
      {
         return u[0] != v[0] || u[1] != v[1] || u[2] != v[2] || u[3] != v[3];
      }

      /// <summary>
      /// Big-endian read: bytes 0x01, 0xBB give 0x01BB, which is 443.
      /// </summary>
      public static unsafe ushort GetNUInt16(byte* u)
      {
         return (ushort)(((u[0]) << 8) | u[1]);
      }
      
      /// <summary>
      /// Bytes 0xC0, 0xA8, 0x00, 0x01 give 0xC0A80001. A first byte of 0x80 or more makes the int
      /// shift negative, but the uint cast keeps the same bits.
      /// </summary>
      public static unsafe uint GetNUInt32(byte* u)
      {
         return (uint)(u[0] << 24 | (u[1]) << 16 | (u[2]) << 8 | (u[3]));
      }

      /// <summary>
      /// get a hexdump of the buffer
      /// </summary>
      /// <returns>hexdump string</returns>
      public static string HexDump(object structure)
      {
          byte[] tempArray = ByteArrayFromStructure(structure);
          return HexDump(tempArray, 0, tempArray.Length);
      }

      /// <summary>
      /// Hexdump of the packet
      /// </summary>
      /// <returns>hexdump string</returns>
      public static string HexDump(byte[] buffer, int offset, int length)
      {
          // Bytes are grouped sixteen per line, and the last partial line is written after the
          // loop. An input that is empty or an exact multiple of 16 therefore ends with one padded
          // line that holds no bytes.
          StringWriter sw = new StringWriter();
          byte[] line = new byte[16];
          int n = 0;
          for (int i = 0; i < length; i++)
          {
              line[n++] = buffer[offset + i];
              if (n >= 16)
              {
                  DumpLine(sw, line, n);
                  n = 0;
                  line = new byte[16];
              }
          }
          DumpLine(sw, line, n);
          return sw.ToString();
      }

      private static void DumpLine(StringWriter sw, byte[] line, int count)
      {
          for (int i = 0; i < count; i++)
          {
              byte d = line[i];
              // Each byte is written as two uppercase hex digits and a space. Short lines are
              // padded to 48 characters so the character column lines up.
              if (d < 0x10)
                  sw.Write("0{0:X} ", d);
              else
                  sw.Write("{0:X} ", d);
          }

          for (int i = count; i < 16; i++)
              sw.Write("   ");

          for (int i = 0; i < count; i++)
          {
              // Each byte is read as a Latin-1 character. Control characters, including 0–31 and
              // 127–159, are shown as '.'.
              char c = (char)line[i];
              if (!char.IsControl(c))
                  sw.Write(c);
              else
                  sw.Write('.');
          }
          sw.WriteLine();
      }

      /// <summary>
      /// search a byte array for any given byte array. Uses the algorithm described on
      /// http://en.wikipedia.org/wiki/Boyer–Moore–Horspool_algorithm
      /// </summary>
      /// <param name="haystack">this is where we search</param>
      /// <param name="needle">this is what we search for</param>
      /// <returns>-1 if no match</returns>
      public static int BoyerMooreHorspool(byte[] haystack, byte[] needle)
      {
          if (haystack == null || haystack.Length == 0 || needle == null || needle.Length == 0)
          {
              return -1;
          }

          int needleLength = needle.Length;
          int haystackLength = haystack.Length;
          int start = 0;

          // Shift table indexed by byte value. It defaults to the full needle length, and a byte
          // absent from the needle skips past the whole window.
          int[] charJump = new int[256];

          //
          // Preprocessing
          //
          for (int a = 0; a <= 255; a++)
          {
              charJump[a] = needleLength;
          }

          int last = needleLength - 1;

          // For each needle byte except the last, the shift is its distance to the needle's end,
          // and later occurrences overwrite earlier ones. For 13,10,13,10 this gives 13→1 and
          // 10→2, and every other byte gets 4.
          for (int a = 0; a < last; a++)
          {
              charJump[needle[a]] = last - a;
          }

          //
          // Searching
          //
          while (haystackLength >= needleLength)
          {
              // Compares right to left from the window's last byte. Reaching j == 0 with every
              // byte equal returns the window start, which is the first match.
              for (int j = last; haystack[start + j] == needle[j]; j--)
              {
                  if (j == 0)
                  {
                      return start;
                  }
              }

              // haystackLength shrinks by the same shift as start, so it stays the length left
              // from start. The loop stops once the needle no longer fits.
              haystackLength -= charJump[haystack[start + last]];
              start += charJump[haystack[start + last]];
          }

          return -1;
      }

      static int dmpId = 0;

      /// <summary>
      /// Remove header from any file
      /// </summary>
      public static void FileWithoutHeader(
         byte[] buffer, int offset, int length)
      {
         byte[] b = buffer;
         // Only the first length bytes from offset are searched; a whole buffer at offset 0 is used in place.
         if(offset != 0 || length != buffer.Length) {
            b = new byte[length];
            System.Array.Copy(buffer, offset, b, 0, length);
         }
         // CR LF CR LF is the blank line that ends the HTTP header block.
         byte[] separator = {13,10,13,10};
         int start = BoyerMooreHorspool(b, separator);
         log.DebugFormat("separator position {0}", start);

         // When there is no separator, the whole range is written to a "whole" dump file numbered
         // by dmpId.
         if(start < 0) {
            log.Debug("Not http message??");
            using(FileStream fs =
               new FileStream(
                  String.Format(@"c:\temp\whole_{0}.dmp", dmpId),
                  FileMode.Create)) {
               fs.Write(buffer, offset, length);
               ++dmpId;
            }
            return;
         }

         byte[] part1 = new byte[start];
         System.Array.Copy(b, 0, part1, 0, start);
         log.DebugFormat("Start |{0}|", Encoding.ASCII.GetString(part1));
         // The separator's four bytes are skipped. For example, length 100 with the separator at
         // 40 gives a 40-byte header and a 56-byte body starting at index 44.
         int rest = length - start - 4;

         log.DebugFormat(
            "Start length {0} end length {1} total length {2}",
            start, rest, length);

         byte[] part2 = new byte[rest];
         System.Array.Copy(b, start + 4, part2, 0, rest);


         log.DebugFormat("End |{0}|", Encoding.ASCII.GetString(part2));

         // The start and end files of one call share a dmpId, and the static counter advances only
         // after both are written.
         using(FileStream fs =
            new FileStream(
               String.Format(@"c:\temp\start_{0}.dmp", dmpId),
                  FileMode.Create)) {
            fs.Write(part1, 0, part1.Length);
         }

         using(FileStream fs =
            new FileStream(
               String.Format(@"c:\temp\end_{0}.dmp", dmpId),
                  FileMode.Create)) {
            fs.Write(part2, 0, part2.Length);
         }

         ++dmpId;
      }
   }
}
