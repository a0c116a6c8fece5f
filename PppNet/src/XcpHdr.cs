using System;
using System.Runtime.InteropServices;

namespace PppNet
{
   //-------------------------------------------------------------------
   /// <summary>
   /// Common header for Link Control Protocol and Network Control Protocol
   /// </summary>
   [StructLayout(LayoutKind.Explicit)]
   [CLSCompliant(false)]
   public unsafe struct XcpHdr
   {
      [FieldOffset(0)]
      public byte code;

      [FieldOffset(1)]
      public byte id;

      [FieldOffset(2)]
      public fixed byte length [2];

   } ;
}
