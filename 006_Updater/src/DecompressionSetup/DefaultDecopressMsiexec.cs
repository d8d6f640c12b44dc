namespace Updater.DecompressionSetup
{
   public class DefaultDecopressMsiexec:IDecompressionBase
    {
        /// <summary>
        /// Does nothing and always returns an empty string.
        /// </summary>
        public string Decompress(string exePath)
        {
         return "";
        }
    }
}
