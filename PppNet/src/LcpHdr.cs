/*
 * Four-byte PPP control header: code, identifier, then a big-endian length split into bytes,
 * length = lengthMsb * 256 + lengthLsb.
 */
using System.Runtime.InteropServices;

namespace PppNet
{
   //-------------------------------------------------------------------
   /// <summary>
   /// PPP Common Header
   /// </summary>
   [StructLayout(LayoutKind.Explicit)]
   internal struct LcpHdr
   {
      [FieldOffset(0)]
      public byte code;

      [FieldOffset(1)]
      public byte id;

      [FieldOffset(2)]
      public byte lengthMsb;

      [FieldOffset(3)]
      public byte lengthLsb;
   }
}
