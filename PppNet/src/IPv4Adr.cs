/*
 * Overlays a 32-bit integer and four bytes at the same offset, so an IPv4 address can be handled
 * as one value or octet by octet and converted to and from System.Net.IPAddress.
 */
using System;
using System.Runtime.InteropServices;

namespace PppNet
{
    [StructLayout(LayoutKind.Explicit)]
    [CLSCompliant(false)]
    public unsafe struct IPv4Adr
    {
        [FieldOffset(0)]
        public uint ip;

        [FieldOffset(0)]
        public fixed byte u8[4];

        /// <summary>
        /// Return IP adress used by Socket.
        /// 
        /// For more information see http://msdn.microsoft.com/en-us/library/system.net.sockets.socket
        /// </summary>
        public System.Net.IPAddress IPAddress
        {
            get { return new System.Net.IPAddress(ip); }
            set
            {
                // Bytes are copied in GetAddressBytes order, and only the first four are taken.
                byte[] b = value.GetAddressBytes();
                for (int i = 0; i < 4; i++)
                {
                    u8[i] = b[i];
                }
            }
        }
    }
}
