using System;
using System.Runtime.InteropServices;

namespace PppNet
{
   //-------------------------------------------------------------------
   /// <summary>
   /// A 16bit number in network byte order no message
   /// </summary>
   [StructLayout(LayoutKind.Explicit)]	// 2 byte
   [CLSCompliant(false)]
   public unsafe struct NUint16
   {
      [FieldOffset(0)]
      public fixed byte u8 [2];   ///< individual bytes
      [FieldOffset(0)]
      public UInt16 u16;          ///< 16 bits unsigned number
   } ;
}
