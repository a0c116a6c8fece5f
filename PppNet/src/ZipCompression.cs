using System.IO;
using System.IO.Compression;

namespace PppNet
{
   //-------------------------------------------------------------------
   /// <summary>
   /// Gzip bodies from the unit
   /// </summary>
   public static class ZipCompression
   {
      /// <summary>
      /// Returns the unpacked bytes of a whole gzip stream.
      /// </summary>
      public static byte[] Decompress(byte[] gzip)
      {
         using (GZipStream unzip = new GZipStream(new MemoryStream(gzip), CompressionMode.Decompress))
         using (MemoryStream plain = new MemoryStream())
         {
            unzip.CopyTo(plain);
            return plain.ToArray();
         }
      }
   }
}
