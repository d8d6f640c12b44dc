/*
 * Turns a file path into a string feature; FileHashFeatures returns the file's SHA-1.
 */
namespace Updater.Files
{
    public interface IFileFeatures
    {
        string GetFileFeature(string fileFullPath);
    }
}
