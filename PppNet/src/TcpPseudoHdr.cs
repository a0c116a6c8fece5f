/*
 * Twelve-byte pseudo header of source and destination addresses, a zero byte, protocol number and
 * TCP length, summed with the segment for its checksum.
 */
using System.Runtime.InteropServices;

namespace PppNet
{
   //-------------------------------------------------------------------
   /// <summary>
   /// Pseudo header needed for TCP checksum calculation
   /// </summary>
   [StructLayout(LayoutKind.Explicit)]	// 12Bytes
   internal struct TcpPseudoHdr
   {
      [FieldOffset(0)]
      public NUint32 src;

      [FieldOffset(4)]
      public NUint32 dst;

      [FieldOffset(8)]
      public byte zero;

      [FieldOffset(9)]
      public byte protocol;

      [FieldOffset(10)]
      public NUint16 tcpLength;
   } ;
}
