/*
 * Msiexec decompression strategy; it returns an empty string for every path.
 */
namespace Updater.DecompressionSetup
{
   public class DefaultDecompressMsiexec:IDecompressionBase
    {
        public string Decompress(string exePath)
        {
         return "";
        }
    }
}
