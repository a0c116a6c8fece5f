namespace PppNet
{
   //-------------------------------------------------------------------
   /// <summary>
   /// Frame check sequence of PPP in HDLC-like framing (RFC 1662, C.2).
   /// </summary>
   internal static class Crc102
   {
      private static readonly ushort[] fcsTab = MakeTable();

      private static ushort[] MakeTable()
      {
         ushort[] tab = new ushort[256];
         for (int b = 0; b < 256; b++)
         {
            int v = b;
            for (int i = 0; i < 8; i++)
            {
               v = (v & 1) != 0 ? (v >> 1) ^ 0x8408 : v >> 1;
            }
            tab[b] = (ushort)v;
         }
         return tab;
      }

      /// <summary>
      /// Runs len bytes of buf from offset into fcs. Started from
      /// PppMC.CrcInit over a frame with its FCS, it gives PppMC.CrcGood.
      /// </summary>
      public static ushort PppFcs16(ushort fcs, byte[] buf, int offset, int len)
      {
         for (int i = offset; i < offset + len; i++)
         {
            fcs = (ushort)((fcs >> 8) ^ fcsTab[(fcs ^ buf[i]) & 0xff]);
         }
         return fcs;
      }
   }
}
