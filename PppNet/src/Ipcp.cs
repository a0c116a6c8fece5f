using System;
using System.Runtime.InteropServices;

namespace PppNet
{
   //-------------------------------------------------------------------
   /// <summary>
   /// Concerned with negotiating options specific to IP, both sides of
   /// an IPCP connection may request additional options.
   /// </summary>
   /// <remarks>
   /// <para>
   /// The decision to pass packets is made on a per-protocol basis.
   /// Control Protocols are always passed in the Opened state, and
   /// are always blocked in any other state. Network-Layer protocols are
   /// passed only when the corresponding NCP is in the Opened state, and
   /// are blocked whenever the NCP is in any other state. Data for
   /// Protocols whose NCP is not open, or for unknown Protocols is
   /// discarded without response.
   /// </para>
   /// </remarks>
   [StructLayout(LayoutKind.Explicit)]
   [CLSCompliant(false)]
   public unsafe struct Ipcp
   {
      [FieldOffset(0)]
      public byte type;

      [FieldOffset(1)]
      public byte length;

      [FieldOffset(2)]
      public fixed byte ipAddr[4];

   } ;
}
