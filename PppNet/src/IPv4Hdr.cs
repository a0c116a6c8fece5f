using System;
using System.Runtime.InteropServices;

namespace PppNet
{
   //-------------------------------------------------------------------
   /// <summary>
   /// IPv4 Header
   /// </summary>
   [StructLayout(LayoutKind.Explicit)]	// 20 byte
   [CLSCompliant(false)]
   public unsafe struct IPv4Hdr
   {
      /// <summary>
      /// The high nibble is the version and the low nibble is the header length in 32-bit words, so
      /// 0x45 means IPv4 with a 20-byte header.
      /// </summary>
      [FieldOffset(0)]
      public byte verLen;
      [FieldOffset(1)]
      public byte srvcTyp;
      // Total length includes header. verLen & 0x0F gives header length in 32 bit words
      [FieldOffset(2)]
      public NUint16 lenTot;
      [FieldOffset(4)]
      public NUint16 ident;
      // Flags and offset of fragment relative beginning of datagram, given
      // in unit of 8 bytes
      [FieldOffset(6)]
      public NUint16 flgOfs;
      [FieldOffset(8)]
      public byte ttl;
      // IP protocol ID, eg udp 0x11, icmp 0x01, tcp 0x06
      [FieldOffset(9)]
      public byte proto;
      [FieldOffset(10)]
      public NUint16 chkSum;
      [FieldOffset(12)]
      public IPv4Adr src;
      [FieldOffset(16)]
      public IPv4Adr dst;
   } ;
}
