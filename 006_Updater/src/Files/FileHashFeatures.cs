/*
 * Hashes a file's contents with SHA-1 and returns the result as 40 uppercase hex digits, or an
 * empty string when the file does not exist.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Updater.Files
{
   public class FileHashFeatures:IFileFeatures
    {
        /// <summary>
        /// 通过文件的路径获取文件的的Hash 值
        /// </summary>
        /// <param name="fileFullPath"></param>
        /// <returns></returns>
        public string GetFileFeature(string fileFullPath)
        {
            if (!File.Exists(fileFullPath)) return String.Empty;
            SHA1 sha = SHA1.Create();
            // ReadWrite sharing lets it read a file that another process holds open for writing.
            using (FileStream fs = new FileStream(fileFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] newhash = sha.ComputeHash(fs);
                // BitConverter gives pairs such as "AB-CD", so removing the dashes leaves "ABCD".
                return BitConverter.ToString(newhash).Replace("-", "");
            }

        }
    }
}
