/*
 * Connection endpoint of port and IPv4 address handed to TcpOpen.
 */
using System.Runtime.InteropServices;

namespace PppNet
{
   //-------------------------------------------------------------------
   [StructLayout(LayoutKind.Sequential)]
   internal struct Socket
   {
      public ushort port;
      public uint ip;
   }
}
