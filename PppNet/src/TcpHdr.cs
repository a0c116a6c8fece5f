/*
 * Lays the TCP header over raw bytes with explicit offsets that match the diagram: ports, sequence
 * and acknowledgment numbers, data offset, flags, window, checksum and urgent pointer, then one
 * four-byte options word, 24 bytes in all. Multi-byte fields are NUint16 or NUint32, so their
 * bytes stay in network order.
 */
using System.Runtime.InteropServices;

namespace PppNet
{
   //-------------------------------------------------------------------
   /// <summary>
   /// TCP packet header in network byte order
   /// </summary>
   [StructLayout(LayoutKind.Explicit)]	// 24Bytes
   //    0                   1                   2                   3   
   //    0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
   //   +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
   //   |          Source Port          |       Destination Port        |
   //   +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
   //   |                        Sequence Number                        |
   //   +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
   //   |                    Acknowledgment Number                      |
   //   +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
   //   |  Data |       |U|A|P|R|S|F|                                   |
   //   | Offset| PAD LL|R|C|S|S|Y|I|            Window                 |
   //   |       |       |G|K|H|T|N|N|                                   |
   //   +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
   //   |           Checksum            |         Urgent Pointer        |
   //   +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
   //   |                    Options                    |    Padding    |
   //   +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
   //   |                             data                              |
   //   +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+   
   internal struct TcpHdr
   {
      /// <summary>
      /// Byte offset of chksum within the header, matching its FieldOffset. It is used to place the
      /// checksum inside a raw segment buffer.
      /// </summary>
      internal const int chksumPlace = 16;

      [FieldOffset(0)]
      public NUint16 srcPort;

      [FieldOffset(2)]
      public NUint16 dstPort;

      [FieldOffset(4)]
      public NUint32 seqNumber;

      [FieldOffset(8)]
      public NUint32 ackNumber;

      /// <summary>
      /// The upper four bits give the header length in 32-bit words. For example, 0x50 means 5
      /// words, 20 bytes with no options, and 0x60 means 24 bytes including the options word.
      /// </summary>
      [FieldOffset(12)]
      public byte offset;  // dataOffset & 0xf0U

      /// <summary>
      /// Holds TcpFlags bits, for example 0x12 for SYN together with ACK.
      /// </summary>
      [FieldOffset(13)]
      public byte flags;

      [FieldOffset(14)]
      public NUint16 window;

      [FieldOffset(16)]
      public NUint16 chksum;

      [FieldOffset(18)]
      public NUint16 urgentPtr;

      [FieldOffset(20)]
      public NUint32 options;
   } ;
}
