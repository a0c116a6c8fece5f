/*
 * Defines the PPP connection states as an enum with implicit values.
 */
namespace PppNet
{
   //-------------------------------------------------------------------
   public enum PppState
   {
      /// <summary>
      /// Init is first, so it is value 0 and the default.
      /// </summary>
      Init,
      Opening,
      Opened,
      PowerUp,
      Command,
      Data,
      Closing,
      Closed,
      NoDevice
   } ;
}
