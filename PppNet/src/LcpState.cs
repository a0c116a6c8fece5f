namespace PppNet
{
   //-------------------------------------------------------------------
   /// <summary>
   /// Control Link Protocol states
   /// </summary>
   /// <seealso href="http://tools.ietf.org/html/rfc1540"/>
   internal enum LcpState
   {
      Initial,

      Starting,

      Closed,

      Stopped,

      Closing,

      Stopping,

      ReqSent,

      AckRcvd,

      AckSent,

      Opened
   } ;


}
