/*
 * IP protocol numbers as carried in the IPv4 header's protocol byte.
 */
namespace PppNet
{
   //-------------------------------------------------------------------
   public enum IPProtocolId : int
   {
      IcmpV4 = 0x01,
      IgmpV4 = 0x02,
      Tcp = 0x06,
      Udp = 0x11,
   } ;
}
