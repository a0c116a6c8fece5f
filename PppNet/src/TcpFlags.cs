/*
 * Bit values of the TCP header flags byte, combinable as a set.
 */
using System;

namespace PppNet {
   [Flags]
   internal enum TcpFlags
   {
      TcpUrg = 0x20,
      TcpAck = 0x10,
      TcpPsh = 0x08,
      TcpRst = 0x04,
      TcpSyn = 0x02,
      TcpFin = 0x01,
      None = 0x00,
   } ;

}
