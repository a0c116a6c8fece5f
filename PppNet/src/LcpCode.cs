namespace PppNet
{
   //-------------------------------------------------------------------
   /// <summary>
   /// LCP packet codes (RFC 1661) and the internal events Lcp queues
   /// on itself. The events lie above 0xff, so no received code byte
   /// can be taken for one of them.
   /// </summary>
   internal enum LcpCode
   {
      ConfigureRequest = 1,

      ConfigureAck,

      ConfigureNak,

      ConfigureReject,

      TerminateRequest,

      TerminateAck,

      CodeReject,

      ProtocolReject,

      EchoRequest,

      EchoReply,

      DiscardRequest = 11,

      PPP_eUp = 0x100,

      PPP_eDown,

      PPP_eOpen,

      PPP_eClose,

      PPP_eTOpl,

      PPP_eTOmi
   } ;
}
