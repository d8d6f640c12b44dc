/*
 * Contract for unpacking a setup executable given its path, returning a string.
 */
namespace Updater.DecompressionSetup
{
    public interface IDecompressionBase
    {
        string Decompress(string exePath);
    }
}
