/*
 * Lists files keyed by relative path; both exclusion lists default to null here.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Updater.Files
{
   public  interface IFilesProvider
    {
        ConcurrentDictionary<string, BinHashFile> GetAllFiles(List<string> directoryNames=null, List<string> fileNames=null);
    }
}
