namespace PppNet
{
   //-------------------------------------------------------------------
   /// <summary>
   /// Control Link Protocol actions
   /// </summary>
   /// <seealso href="http://tools.ietf.org/html/rfc1540"/>
   internal enum LcpAction
   {
      /// <summary>
      /// No action
      /// </summary>
      Nop,

      /// <summary>
      /// Restart option (RFC 1661, Open event)
      /// </summary>
      Res,

      /// <summary>
      /// Passive option (RFC 1661, Stopped state)
      /// </summary>
      Pas,

      /// <summary>
      /// Crossed connection (RFC 1661, RCA event)
      /// </summary>
      Cro,

      /// <summary>
      /// this-Layer-Up
      /// </summary>
      tlu,

      /// <summary>
      /// this-Layer-Down
      /// </summary>
      tld,

      /// <summary>
      /// this-Layer-Start
      /// </summary>
      tls,

      /// <summary>
      /// this-Layer-Finished
      /// </summary>
      tlf,

      /// <summary>
      /// Initialize-Restart-Count
      /// </summary>
      irc,

      /// <summary>
      /// Zero-Restart-Count
      /// </summary>
      zrc,

      /// <summary>
      /// Send-Configure-Request
      /// </summary>
      scr,

      /// <summary>
      /// Send-Configure-Ack
      /// </summary>
      sca,

      /// <summary>
      /// Send-Configure-Nak
      /// </summary>
      scn,

      /// <summary>
      /// Send-Terminate-Request
      /// </summary>
      str,

      /// <summary>
      /// Send-Terminate-Ack
      /// </summary>
      sta,

      /// <summary>
      /// Send-Configure-Reject
      /// </summary>
      scj,

      /// <summary>
      /// Send-Echo-Reply
      /// </summary>
      ser
   } ;


}
