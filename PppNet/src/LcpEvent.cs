namespace PppNet
{
   //-------------------------------------------------------------------
   /// <summary>
   /// Control Link Protocol events
   /// </summary>
   /// <seealso href="http://tools.ietf.org/html/rfc1540"/>
   internal enum LcpEvent
   {
      /// <summary>
      /// Up
      /// </summary>
      Up,

      /// <summary>
      /// Down
      /// </summary>
      Down,

      /// <summary>
      /// Open
      /// </summary>
      Open,

      /// <summary>
      /// Close
      /// </summary>
      Close,

      /// <summary>
      /// Timeout with counter &gt; 0
      /// </summary>
      TOpl,

      /// <summary>
      /// Timeout with counter  &lt;= 0
      /// </summary>
      TOmi,

      /// <summary>
      /// Receive-Configure-Request with acceptable configuration Options
      /// </summary>
      RCRpl,

      /// <summary>
      /// Receive-Configure-Request with unacceptable configuration Options
      /// </summary>
      RCRmi,

      /// <summary>
      /// Receive-Configure-Ack
      /// </summary>
      RCA,

      /// <summary>
      /// Receive-Configure-Nak
      /// </summary>
      RCN,

      /// <summary>
      /// Receive-Terminate-Request
      /// </summary>
      RTR,

      /// <summary>
      /// Receive-Terminate-Ack
      /// </summary>
      RTA,

      /// <summary>
      /// Receive-Unknown-Code
      /// </summary>
      RUC,

      /// <summary>
      /// Receive-Code-Reject Permitted
      /// </summary>
      RXJpl,

      /// <summary>
      /// Receive-Code-Reject Catastrophic
      /// </summary>
      RXJmi,

      /// <summary>
      /// Receive-Echo-Request
      /// </summary>
      RXR
   } ;
}
