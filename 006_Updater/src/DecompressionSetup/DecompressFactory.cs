/*
 * Maps a DecompressType to the strategy that unpacks that kind of setup. Inno and Msiexec get an
 * instance, while Vs, Other and any other value give null, which callers must check.
 */
using Updater.DecompressionSetup.Inno;

namespace Updater.DecompressionSetup
{
   public class DecompressFactory
    {
        public static IDecompressionBase CreateDecompress(DecompressType decompressType)
        {

            switch (decompressType)
            {
                case DecompressType.Inno:
                    return new InnoDecompress();
                case DecompressType.Msiexec:
                    return new DefaultDecompressMsiexec();
                case DecompressType.Vs:
                    break;
                case DecompressType.Other:
                    break;
                default:
                    break;
            }
            return null;
        }
    }
}
