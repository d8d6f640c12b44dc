/*
 * Setup formats numbered from 1, so the default value 0 matches no member.
 */
namespace Updater.DecompressionSetup
{
   public enum DecompressType
    {
        Inno=1,
        Msiexec=2,
        Vs=3,
        Other=4

    }
}
