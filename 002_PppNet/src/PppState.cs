namespace PppNet
{
   //-------------------------------------------------------------------
   public enum PppState
   {
      Init,
      Opening,
      PowerUp,
      Command,
      Data,
      Closing,
      Closed
   } ;
}
