using System;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.IO;
using Newtonsoft.Json;

namespace WebBrowserPlugin
{
    /// <summary>
    /// Downloads one file at a time and reports progress through the notify callback.
    /// </summary>
    class HttpFileDownload
    {
        public static int ERROR =   -1;
        public static int SUCCESS = 0;
        public static int DOWNLOADING = 1;

        public delegate void notify(string msg ,int state);
       
        static object _lock = new object();
        static bool _bDownload = false;

        /// <summary> 
        /// 下载文件 
        /// </summary> 
        public static bool DeownloadFile(string path, string url, notify noti)
        {
            // Reported first so a waiting caller can tell a started download from one that never
            // began.
            noti(null, DOWNLOADING);

            string filepath = path;            

            string dir = Path.GetDirectoryName(filepath);
            if (string.IsNullOrEmpty(dir))
            {
                noti(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ParseDirPathFailed"), ERROR);
                return false;
            }

            //path is dir
            if (Directory.Exists(filepath))
            {
                noti(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "DirPathInvalid"), ERROR);
                return false;
            }

            if (!Directory.Exists(dir))
            {
                if (!Directory.CreateDirectory(dir).Exists)
                {
                    noti(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "CreateDirFailed") + dir, ERROR);                   
                    return false;
                }
            }

            // 下载文件,写入文件流  
            string tmpdir = dir + "\\" + Guid.NewGuid().ToString() +  ".txt";
            File.Open(tmpdir, FileMode.CreateNew).Close();
            File.Delete(tmpdir);

            lock (_lock)
            {
                // Only one download runs at a time; a second request reports DOWNLOADING and
                // returns without touching any file.
                if (_bDownload)
                {
                    noti(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "OnlyOneDownloadTask"), DOWNLOADING);
                    return false;
                }

                _bDownload = true;
            }

            FileStream FileWriter = null;
            WebResponse response = null;
            bool bsuc = false;
            try
            {
                // Data goes to a temporary file first, so an interrupted download does not leave a
                // partial file at path.
                string tempPath = dir + "\\" + Guid.NewGuid().ToString() + ".tmp";
                FileWriter = new FileStream(tempPath, FileMode.OpenOrCreate, FileAccess.Write);
                System.Text.UTF8Encoding c = new System.Text.UTF8Encoding();
                byte[] postData = c.GetBytes("");

                HttpWebRequest Myrq = (HttpWebRequest)HttpWebRequest.Create(url);
                Myrq.CookieContainer = new CookieContainer();
                Myrq.Method = "GET";
                Myrq.ContentLength = postData.Length;

                response = Myrq.GetResponse();
                Stream st = response.GetResponseStream();
 
                FileWriter.Write(postData, 0, postData.Length);

                byte[] arrRead = new byte[1024 * 512];
                int result = 0;
                do
                {                  
                    // Reads in 512 KB chunks until the stream returns 0.
                    result = st.Read(arrRead, 0, 512 * 1024);
                    FileWriter.Write(arrRead, 0, result);
                }
                while ( result > 0);

                FileWriter.Close();

                try
                {
                    System.IO.File.Delete(filepath);
                }
                catch (Exception)
                {
                }
                System.IO.File.Move(tempPath, filepath);
                
                //ok
                bsuc = true;
            }
            catch(Exception e)
            {
                noti(e.ToString(), ERROR);
            }
            finally
            {
                // The slot is released on every path, including failures.
                lock (_lock)
                {
                    _bDownload = false;
                }

                if (FileWriter != null)
                {
                    FileWriter.Close();
                }

                if (response != null)
                {
                    response.Close();
                    response = null;
                }
            }
            if (bsuc)
            {
                noti(null, SUCCESS);
                return true;
            }
            else
            {
                noti(null, ERROR);
                return false;
            }
        }
    }
}
