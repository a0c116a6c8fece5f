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
      /// Send-Terminate-Ack
      /// </summary>
      Res,

      /// <summary>
      /// Send-Code-Reject
      /// </summary>
      Pas,

      /// <summary>
      /// this-Layer-Up, to-Layer-Down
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
