using System;
using System.Runtime.InteropServices;

namespace PppNet
{
   //-------------------------------------------------------------------
   /// <summary>
   /// A 32bit number in network byte order no message
   /// </summary>
   [StructLayout(LayoutKind.Explicit)]	// 4 byte
   [CLSCompliant(false)]
   public unsafe struct NUint32
   {
      [FieldOffset(0)]
      public fixed byte u8 [4];  ///< individual bytes
      [FieldOffset(0)]
      public UInt32 u32;         ///< 32 bits unsigned number
   } ;
}
