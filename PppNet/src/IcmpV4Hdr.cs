using System;
using System.Runtime.InteropServices;

namespace PppNet
{
   //-------------------------------------------------------------------
   /// <summary>
   /// For IP ICMPv4 - Internet  Control Message Protocol for IPv4
   /// </summary>
   [StructLayout(LayoutKind.Explicit)]	// 4 byte
   [CLSCompliant(false)]
   public unsafe struct IcmpV4Hdr
   {
      [FieldOffset(0)]
      public byte type;
      [FieldOffset(1)]
      public byte code;
      [FieldOffset(2)]
      public NUint16 chksum;
   } ;
}
