/*
 * Downloads an http or https URL into a temporary file next to the target, then moves it into
 * place under the final name. Progress and errors go through an optional notify callback whose
 * state is ERROR, DOWNLOADING or COMPLETE, and the bool result tells whether the move happened.
 */
using System;
using System.Net;
using System.IO;
using System.Windows.Forms;

namespace WebBrowserPlugin
{
    class HttpFileDownload
    {
        /// <summary>
        /// State codes passed as the second argument of notify.
        /// </summary>
        static public int ERROR = -1;
        static public int DOWNLOADING = 1;
        static public int COMPLETE = 2;

        public delegate void notify(string msg, int state);

        /// <summary>
        /// Failures are ignored, so it can be called on a path that may not exist, both for the old
        /// target and for a leftover temporary file.
        /// </summary>
        static void DeleteFile(string fname)
        {
            try
            {
                File.Delete(fname);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// strFileName may be an existing folder, in which case the name taken from the URL is
        /// added to it, or a full file path that is replaced.
        /// </summary>
        static public bool DownloadFile(string strFileName, string url, notify nt)
        {

            if (String.IsNullOrEmpty(strFileName))
            {
                if (nt != null)
                {
                    nt("local path is null or empty", ERROR);
                }
                return false;
            }

            if (String.IsNullOrEmpty(url))
            {
                if (nt != null)
                {
                    nt("url is null or empty", ERROR);
                }
                return false;
            }

            string fileName = null;

            try
            {
                Uri myuri = new Uri(url);
                // Uri.Scheme is lower-case, so any case in the URL passes this check; other
                // schemes such as ftp or file are refused.
                if (myuri.Scheme == "http" || myuri.Scheme == "https")
                {
                    int index = url.LastIndexOfAny(new[] { '/', '\\' });
                    if (index < 0)
                    {
                        if (nt != null)
                        {
                            nt("url not valid", ERROR);
                        }
                        return false;
                    }
                    // The file name is everything after the last '/' or '\\', so the query string is
                    // kept as part of it and no parent-folder part reaches the target folder. A URL
                    // ending in '/' is rejected.
                    fileName = url.Substring(index + 1);
                    if (String.IsNullOrEmpty(fileName))
                    {
                        if (nt != null)
                        {
                            nt("can not get file name", ERROR);
                        }
                        return false;
                    }
                }
                else
                {
                    if (nt != null)
                    {
                        nt("not support protocol " + myuri.Scheme, ERROR);
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                if (nt != null)
                {
                    nt(ex.ToString(), ERROR);
                }
                return false;

            }



            string tempPath = "";

            // Example: a folder "C:\dl" and a URL ending in "/a.zip" give the target "C:\dl\a.zip"
            // and a GUID-named temporary file in "C:\dl".
            if (Directory.Exists(strFileName))
            {
                strFileName = strFileName + "\\" + fileName;
                tempPath = Path.GetDirectoryName(strFileName) + "\\" + Guid.NewGuid().ToString();
            }
            else
            {
                // GetFullPath resolves a relative path first, so the temporary file lands in the
                // target's own folder and the final move stays within one folder.
                tempPath = Path.GetDirectoryName(Path.GetFullPath(strFileName)) + "\\" + Guid.NewGuid().ToString();
            }

            FileStream fs_store = null;
            try
            {
                fs_store = new FileStream(tempPath, System.IO.FileMode.Create);
            }
            catch (Exception ex)
            {
                if (nt != null)
                {
                    nt(ex.ToString(), ERROR);
                }
                DeleteFile(tempPath);
                return false;
            }


            bool result = false;
            Stream responseStream = null;
            try
            {
                byte[] buffer = new byte[4096];
                // GetResponse throws for a failed request, which sends control to the catch below
                // with nothing written.
                responseStream = (System.Net.WebRequest.Create(url) as System.Net.HttpWebRequest).GetResponse().GetResponseStream();

                // Each 4096-byte-or-smaller chunk is reported to notify and flushed before the
                // next read; a read of 0 ends the stream.
                int recvLen = responseStream.Read(buffer, 0, 4096);

                while (recvLen > 0)
                {
                    if (nt != null)
                    {
                        nt("writing " + recvLen.ToString(), DOWNLOADING);
                    }
                    fs_store.Write(buffer, 0, recvLen);
                    fs_store.Flush();
                    recvLen = responseStream.Read(buffer, 0, 4096);
                }
                fs_store.Close();
                responseStream.Close();
                if (nt != null)
                {
                    nt("OK",COMPLETE);
                }
                // File.Move throws when the destination exists, so any old file is deleted first.
                DeleteFile(strFileName);
                File.Move(tempPath, strFileName);
                result = true;
            }
            catch (Exception ex)
            {
                // The temporary file is closed and then removed so a failed download leaves no
                // partial file behind.
                fs_store.Close();
                responseStream?.Close();
                if (nt != null)
                {
                    nt(ex.ToString(),ERROR);
                }
                DeleteFile(tempPath);
                result = false;
            }
            return result;
        }
    }
}
