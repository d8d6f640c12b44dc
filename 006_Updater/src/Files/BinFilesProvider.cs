/*
 * Walks a folder tree from RootPath and returns its files keyed by their path relative to that
 * root, skipping folders and files named in two exclusion lists. GetAllBinFiles recurses and
 * appends full paths to the shared _binFiles list, recording skipped full paths in
 * excludedDirectories and excludedFiles. GetAllFiles then wraps each found path in a BinHashFile
 * in parallel, with an empty hash and a size of zero.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Updater.Logging;

namespace Updater.Files
{
    /// <summary>
    /// exe文件提供器
    /// </summary>
    public class BinFilesProvider : IFilesProvider
    {
        public string RootPath { get; set; }
        IFileFeatures _fileFeatures;
        public List<string> excludedFiles = new List<string>();
        private BinFilesProvider()
        {

        }
        /// <summary>
        /// Created once in the constructor and filled by every level of the GetAllBinFiles
        /// recursion.
        /// </summary>
        List<string> _binFiles;
        public List<string> excludedDirectories = new List<string>();
        public BinFilesProvider(string rootPath, IFileFeatures fileFeatures) : this()
        {
            this.RootPath = rootPath;
            this._fileFeatures = fileFeatures;
            _binFiles = new List<string>();
        }

        /// <summary>
        /// Strips the root folder plus one separator from a full path; for example, RootPath C:\app
        /// and C:\app\bin\a.dll give bin\a.dll. Replace acts on every occurrence, not just the
        /// start.
        /// </summary>
        private string RelativeFilePath(string str, string RootPath)
        {

            return str.Replace($@"{RootPath}{Path.DirectorySeparatorChar}", "");

        }
        /// <summary>
        /// Null arguments count as empty exclusion lists. Null is returned when no file is found,
        /// which includes a root folder that does not exist.
        /// </summary>
        public ConcurrentDictionary<string, BinHashFile> GetAllFiles(List<string> directoryNames, List<string> fileNames)
        {
            List<string> fileList = GetAllBinFiles(RootPath, directoryNames ?? new List<string>(), fileNames ?? new List<string>());
            if (fileList?.Count > 0)
            {
                ConcurrentDictionary<string, BinHashFile> binFilesWithHash = new ConcurrentDictionary<string, BinHashFile>();
                // Entries are added from several threads at once, which is why the result is a
                // ConcurrentDictionary. A file whose entry throws is logged, and the other files
                // are still added.
                Parallel.ForEach(fileList, o =>
                {
                    try
                    {
                        string relative_path = RelativeFilePath(o, this.RootPath);
                        binFilesWithHash.TryAdd(relative_path, new BinHashFile(o.FileName(), o, "", 0) { RelativePath = RelativeFilePath(o, this.RootPath) });
                    }
                    catch (Exception ex)
                    {
                        Logging.LogQueue.CurrentLogQueue.Enqueue(new Logging.LogMsg(ex.Message, LogType.Error, ex));
                    }
                });
                return binFilesWithHash;
            }
            return null;

        }

        /// <summary>
        /// An empty list comes back only when currentPath does not exist. Nested calls add to
        /// _binFiles directly, so their return values are not needed.
        /// </summary>
        private List<string> GetAllBinFiles(string currentPath, List<string> directoryNames, List<string> fileNames)
        {
            var dir = new DirectoryInfo(currentPath);
            if (!dir.Exists)
            {
                return new List<string>();
            }
            System.IO.FileSystemInfo[] fsinfos = dir.GetFileSystemInfos();

            foreach (FileSystemInfo fsinfo in fsinfos)
            {
                if (fsinfo is DirectoryInfo)     //判断是否文件夹
                {
                    // Exclusion names are compared with the lowercased relative path, so they must
                    // be given in lower case, relative to the root.
                    var isExcludedDirectory = directoryNames.Where(o => o == fsinfo.FullName.Replace(RootPath + Path.DirectorySeparatorChar, "").ToLower()).Any();
                    if (!isExcludedDirectory)
                    {
                        // Excluded folders are not walked into; they are recorded in excludedDirectories instead.
                        GetAllBinFiles(fsinfo.FullName, directoryNames, fileNames);  //递归调用
                    }
                    else
                    {
                        excludedDirectories.Add(fsinfo.FullName);
                    }
                }
                else
                {
                    // Files are matched the same way as folders, by their lowercased path relative
                    // to RootPath.
                    var isExcludedFile = fileNames.Where(o => o == fsinfo.FullName.Replace(RootPath + Path.DirectorySeparatorChar, "").ToLower()).Any();
                    if (!isExcludedFile)
                    {
                        _binFiles.Add(fsinfo.FullName);

                    }
                    else
                    {
                        // Prints the full path of the excluded file to the console.
                        Console.WriteLine(fsinfo.FullName);
                        // Excluded files are recorded in excludedFiles and left out of the result.
                        excludedFiles.Add(fsinfo.FullName);
                    }
                }

            }

            return _binFiles;
        }

    }
}
