/*
 * Runs a borderless WinForms updater window that replaces the host program's files with the files
 * from a downloaded package. FmUpdate_Load checks the CommonConst settings, writes the helper
 * tools embedded in the assembly and shows the change log. The update button starts the download,
 * and the completion handler renames the package in the temp folder, checks it and passes it to a
 * BackgroundWorker. The worker unpacks the package with the decompressor made for
 * DecompressType.Inno, backs up and deletes each host file, then moves each unpacked file into
 * place, and backupStage is 1 for that whole span. Cancel is the single exit: while backupStage is
 * above zero it restores the backup, then it deletes the backup folder, optionally relaunches the
 * host and ends the process. Locked files are tried up to four times, and each retry closes or
 * kills more processes before it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Mime;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Updater.DecompressionSetup;
using Updater.Files;
using Updater.Logging;
using Updater.MyControl;
using Updater.Properties;

namespace Updater
{
    /// <summary>
    /// All update state lives in instance fields shared by the UI thread, the WebClient callbacks,
    /// the BackgroundWorker and the Task.Run bodies. Background code touches controls only through
    /// Invoke, which runs the delegate on the UI thread and blocks until it returns.
    /// </summary>
    public class FmUpdate : Form
    {
        /// <summary>
        /// Points at the host program folder, whose files are backed up and deleted before the new
        /// ones are moved in. All four providers are created in ButtonUpdate_Click, so they are
        /// null until the update button is pressed.
        /// </summary>
        private IFilesProvider _filesProvider;
        /// <summary>
        /// Points at the folder the package is unpacked into. Each of its files is moved to the
        /// same relative path under the host folder.
        /// </summary>
        private IFilesProvider _tempFilesProvider;
        /// <summary>
        /// Points at the backup folder. Cancel reads it to restore files and to find the processes
        /// holding them.
        /// </summary>
        private IFilesProvider _backUpProvider;
        private IFilesProvider _backUpClearProvider;
        /// <summary>
        /// Zero until the worker starts backing up host files, then one until every new file has
        /// been moved in. Cancel restores the backup only while this is above zero, so a failure
        /// anywhere between those two moments rolls the host back, and a failure before or after
        /// them does not.
        /// </summary>
        private int backupStage = 0;
        /// <summary>
        /// Counts quick right clicks on the top panel toward turning logging on; see
        /// PanelCenter_MouseDown.
        /// </summary>
        private int rightClickCount = 0;
        /// <summary>
        /// Time of the previous counted right click, null until the first one.
        /// </summary>
        private DateTime? lastRightClickTime = null;
        private MyWebClient _webClient;
        /// <summary>
        /// Set by the first download progress event; default(DateTime) means that no event has
        /// arrived yet.
        /// </summary>
        private DateTime _startedAt;
        /// <summary>
        /// Zero-byte file made by Path.GetTempFileName. The download writes into it, and it is
        /// later renamed to the package name.
        /// </summary>
        private string _tempFile;
        /// <summary>
        /// Blink timer for the top panel. It is created when logging is switched on and set back to
        /// null once it has stopped.
        /// </summary>
        private System.Timers.Timer timer = null;
        /// <summary>
        /// Held for the whole of a Cancel run, so if several failures call Cancel at once, their
        /// restores and cleanups run one at a time. The first run ends the process with
        /// Environment.Exit.
        /// </summary>
        private readonly object _async_backup = new object();
        private readonly object async_kill = new object();

        /// <summary>
        /// Holds the last download percentage that moved the bar. The worker later resets it to
        /// zero and reuses it as a running file counter for the backup and update steps.
        /// </summary>
        private int currentProgressValue = 0;

        private Panel panelTop;
        private Panel panelCenter;
        private Panel panelButtom;
        private LabelEx labelExTitle;
        private PictureBox pictureBoxClose;
        private Button buttonUpdate;
        private GradientProgressBar progressBar;
        private Button buttonRun;
        private Panel panelTilte;
        private LabelPanel labelSize;
        private LabelEx labelExCurrentVersion;
        private Button buttonNoUpdate;
        private LabelEx labelExNewVersion;
        private MyRichtextBox richTextBoxContent;
        private IContainer components = null;

        /// <summary>
        /// The form starts hidden and off the taskbar, and it stays unseen until FmUpdate_Load has
        /// checked the settings and made it visible.
        /// </summary>
        public FmUpdate(string[] args)
        {
            InitializeComponent();

            panelTop.MouseDown += new System.Windows.Forms.MouseEventHandler(this.PanelTop_MouseDown);
            panelTop.MouseMove += new System.Windows.Forms.MouseEventHandler(this.PanelTop_MouseMove);
            pictureBoxClose.MouseLeave += new System.EventHandler(this.PictureBoxClose_MouseLeave);
            pictureBoxClose.MouseEnter += new System.EventHandler(this.PictureBoxClose_MouseEnter);
            pictureBoxClose.Click += new System.EventHandler(this.PictureBoxClose_Click);
            Visible = false;
            ShowInTaskbar = false;
            Load += FmUpdate_Load;
            // Right clicks on the top panel also reach PanelCenter_MouseDown, which counts them
            // toward turning logging on.
            panelTop.MouseDown += new System.Windows.Forms.MouseEventHandler(this.PanelCenter_MouseDown);
            buttonUpdate.Click += ButtonUpdate_Click;
            // buttonRun appears only after a successful update. Its handler calls Cancel, which
            // finds backupStage back at zero, so it skips the restore, deletes the backup folder
            // and starts the host.
            buttonRun.Click += new System.EventHandler(ButtonCancel_Click);
            panelTilte.Paint += panelTilte_Paint;
            panelCenter.Paint += panelCenter_Paint;
            this.Paint += FmUpdate_Paint;
            buttonNoUpdate.Click += ButtonNoUpdate_Click;
        }

        private void ButtonNoUpdate_Click(object sender, EventArgs e)
        {
            // Exits at once without restoring anything or launching the host. The button is
            // visible only before an update begins, so nothing has been backed up yet.
            Environment.Exit(0);
        }

        private void FmUpdate_Paint(object sender, PaintEventArgs e)
        {
            // Draws a one-pixel outline just inside the borderless form's edges. Width - 1 and
            // Height - 1 keep the right and bottom lines inside the client area.
            Pen p = new Pen(Color.FromArgb(113, 139, 194), 1);
            e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }

        private void panelTilte_Paint(object sender, PaintEventArgs e)
        {
            // Draws a light separator along the bottom pixel row of the version title panel.
            Pen p = new Pen(Color.FromArgb(242, 241, 250), 1);
            e.Graphics.DrawLine(p, 0, panelTilte.Height - 1, panelTilte.Width - 1, panelTilte.Height - 1);
        }

        private void panelCenter_Paint(object sender, PaintEventArgs e)
        {
            // Outlines the change log panel with a one-pixel gray border.
            Pen p = new Pen(Color.FromArgb(217, 217, 217), 1);
            e.Graphics.DrawRectangle(p, 0, 0, panelCenter.Width - 1, panelCenter.Height - 1);
        }

        private void PanelCenter_MouseDown(object sender, MouseEventArgs e)
        {
            // Hidden switch: while logging is off, a run of quick right clicks turns it on, blinks
            // the top panel and shows a message box. A right click less than two seconds after the
            // previous one adds one to rightClickCount. A slower one subtracts one but never goes
            // below zero, and the very first click only records the time. The count is checked
            // before it is updated, so clicks two to six raise it from 0 to 5 and the seventh
            // quick click triggers.
            if (e.Button == MouseButtons.Right)
            {
                //debug mode
                if (!CommonConst.IS_ENABL_LOG)
                {
                    if (rightClickCount == 5)
                    {
                        // SynchronizingObject is the form, so Elapsed runs on the UI thread and
                        // can set control colors directly.
                        timer = new System.Timers.Timer();
                        timer.Interval = 200;
                        timer.SynchronizingObject = this;
                        int blinks = 0;
                        timer.Elapsed += (m, g) =>
                        {
                            // Ticks 0 to 5 alternate white and red. Tick 6 stops and disposes the
                            // timer, then still falls through to paint white, so at 200 ms per
                            // tick the panel ends white after about 1.4 seconds.
                            if (blinks == 6)
                            {
                                if (timer != null)
                                {
                                    lock (this)
                                    {
                                        panelTop.BackColor = Color.White;
                                        timer.Stop();
                                        timer.Dispose();
                                        timer = null;

                                    }
                                }
                            }

                            if (blinks % 2 == 0)
                            {
                                panelTop.BackColor = Color.White;
                            }
                            else
                            {
                                panelTop.BackColor = Color.Red;
                            }

                            blinks++;

                        };

                        timer.Start();

                        // Once IS_ENABL_LOG is set, later right clicks skip this whole block,
                        // because it runs only while logging is off.
                        rightClickCount = 0;
                        CommonConst.IS_ENABL_LOG = true;
                        MessageBox.Show("当前版本3.5.2");
                        return;
                    }

                    if (!lastRightClickTime.HasValue)
                    {
                        lastRightClickTime = DateTime.Now;
                    }
                    else
                    {
                        double secondsSinceLastClick = DateTime.Now.Subtract(lastRightClickTime.Value).TotalSeconds;

                        lastRightClickTime = DateTime.Now;

                        // A gap over two seconds counts against the run rather than starting a new
                        // one. For example, a count of 3 drops to 2 after one slow click.
                        if (secondsSinceLastClick > 2)
                        {
                            rightClickCount -= rightClickCount > 0 ? 1 : 0;
                        }
                        else
                        {
                            rightClickCount++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Package address. FmUpdate_Load copies it from CommonConst.DOWNLOAD_URL, and InitDownload
        /// cancels when it is null or empty.
        /// </summary>
        public string DownloadURL { get; set; }

        /// <summary>
        /// Optional credentials. Their ToString result is sent as the Authorization header, and
        /// only for http or https addresses.
        /// </summary>
        public BasicAuthentication BasicAuthDownload { get; set; }

        /// <summary>
        /// Expected package fingerprint, copied from CommonConst.CHECKSUM. When it is null or
        /// empty, the downloaded package is not checked at all.
        /// </summary>
        public string Checksum { get; set; }

        public string UpdateLog { get; set; }

        public int IsUpdate { get; set; }

        private void InitDownload()
        {
            // Starts the asynchronous package download into a fresh temp file. Progress and
            // completion arrive through the two handlers attached below, which must be in place
            // before DownloadFileAsync starts. The Uri constructor throws on a malformed address,
            // and nothing in this method catches it.
            if (string.IsNullOrEmpty(DownloadURL))
            {
                LogQueue.CurrentLogQueue.Enqueue(new LogMsg($"下载地址为空，请检查更新服务器....", LogType.Info));
                Cancel();
                return;
            }

            var uri = new Uri(DownloadURL);

            _webClient = new MyWebClient();

            // Credentials are attached only for http and https. For any other scheme the
            // Authorization header is not set.
            if (uri.Scheme.Equals(Uri.UriSchemeHttp) || uri.Scheme.Equals(Uri.UriSchemeHttps))
            {
                if (BasicAuthDownload != null)
                {
                    _webClient.Headers[HttpRequestHeader.Authorization] = BasicAuthDownload.ToString();
                }
            }

            // NoCacheNoStore sends each request to the server rather than using a cached copy, so
            // a changed package at the same address is fetched fresh.
            _webClient.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            _tempFile = Path.GetTempFileName();

            _webClient.DownloadProgressChanged += OnDownloadProgressChanged;
            _webClient.DownloadFileCompleted += WebClientOnDownloadFileCompleted;

            _webClient.DownloadFileAsync(uri, _tempFile);

        }

        // 取消更新
        private void Cancel(bool close = false)
        {
            // Cancel is the one path that ends the updater. It runs on a thread pool thread,
            // restores the backup if one is in progress, removes the backup folder, starts the
            // host unless close is true, and always finishes with Environment.Exit(0). Every
            // caller returns right after calling it, so the UI thread stays free to service the
            // Invoke calls made from here.
            Task.Run(() =>
            {
                lock (_async_backup)
                {
                    int index;


                    // backupStage above zero means host files may already be deleted or replaced.
                    // Every file in the backup folder is therefore copied back to the same
                    // relative path under the host folder.
                    if (backupStage > 0)
                    {
                        // Invoke blocks this thread until the UI thread has updated the controls,
                        // so the label and the bar stay in step with the restore loop.
                        this.Invoke(new MethodInvoker(() =>
                        {
                            progressBar.Visible = true;
                            labelSize.Text = $"正在还原";
                        }));


                        // The backup provider lists only what has been saved so far, so after a
                        // failure partway through, only the files already backed up are restored.
                        var files = _backUpProvider.GetAllFiles(null, null);
                        ///恢复文件
                        if (files.Any())
                        {
                            this.Invoke(new MethodInvoker(() =>
                            {
                                // The bar is rescaled to one step per restored file. With 4 files
                                // the label reads 25%, 50%, 75% and 100%.
                                progressBar.Maximum = files.Count;
                                progressBar.Value = 0;
                            }));


                            foreach (var backupFile in files)
                            {
                                this.Invoke(new MethodInvoker(() =>
                                {
                                    progressBar.Value += 1;
                                    labelSize.Text =
                                        $"正在还原...{progressBar.Value * 100 / progressBar.Maximum}%";
                                }));


                                // Each restore gets up to four tries, 300 ms apart. Every failure
                                // closes the KILL_EXE_FILES processes. The second failure also
                                // kills the processes RMProcessHelper reports as holding the
                                // target file, the third kills those HandleProcessHelper finds
                                // under the host folder, and the fourth gives up.
                                int i = 0;
                                while (i < 4)
                                {
                                    try
                                    {
                                        backupFile.Value.Restore(Path.Combine(CommonConst.Host_Exec_Path, backupFile.Value.RelativePath));
                                        break;
                                    }
                                    catch (Exception exception)
                                    {
                                        // KILL_EXE_FILES is a comma-separated list. When it is
                                        // null, an empty list is used and no process is closed by
                                        // name.
                                        KillProcess(CommonConst.KILL_EXE_FILES?.Split(',')?.ToList() ??
                                                    new List<string> { });

                                        if (i == 1)
                                        {
                                            var holders = RMProcessHelper.GetProcessByFile(
                                                Path.Combine(CommonConst.Host_Exec_Path, backupFile.Value.RelativePath));

                                            KillProcessByid(holders.Keys.ToList());

                                            foreach (var holder in holders)
                                            {
                                                LogQueue.CurrentLogQueue.Enqueue(
                                                    new LogMsg(
                                                        $"文件还原 rm 文件句柄被占用的进程 ID：{holder.Key} Name：{holder.Value.AppName ?? holder.Value.ServiceName}",
                                                        LogType.Info));
                                            }
                                        }

                                        //获取进程信息
                                        else if (i == 2)
                                        {
                                            var infos = HandleProcessHelper.GetRunProcessInfos(CommonConst.Host_Exec_Path);

                                            KillProcessByid(infos.Keys.ToList());
                                        }
                                        else if (i == 3)
                                        {
                                            // On the fourth failure the user is offered Explorer
                                            // windows on the backup and host folders to copy the
                                            // files by hand. The process then exits without trying
                                            // the remaining files and without deleting the backup
                                            // folder.
                                            LogQueue.CurrentLogQueue.Enqueue(new LogMsg($"{exception.Message}", LogType.Error, exception));
                                            this.Invoke(new MethodInvoker(() =>
                                            {
                                                TitleTip titleTip = new TitleTip("还原失败，是否手动还原文件");
                                                titleTip.Location = new Point(Location.X, Location.Y);
                                                DialogResult result = titleTip.ShowDialog();
                                                if (result == DialogResult.Yes)
                                                {
                                                    Process.Start("Explorer.exe", CommonConst.Backup_File_Directory);
                                                    Process.Start("Explorer.exe", CommonConst.Host_Exec_Path);
                                                }


                                            }));

                                            Environment.Exit(0);
                                        }

                                       

                                        Thread.Sleep(300);

                                        i++;

                                    }
                                }

                            }



                        }
                    }

                    // Everything from here on runs for every Cancel, whether or not a restore took
                    // place.
                    this.Invoke(new MethodInvoker(() =>
                    {
                        buttonRun.Text = "启动中...";
                    }));

                    //删除 backup 
                    index = 0;
                    // Deletes the backup folder with up to four tries. After the second failure
                    // the processes holding any backed-up file are killed. After the fourth, the
                    // error is logged and the loop ends with the folder left in place.
                    while (true)
                    {
                        try
                        {
                            if (Directory.Exists(Path.Combine(CommonConst.Host_Exec_Path, CommonConst.Backup_File_Directory)))
                            {
                                Directory.Delete(Path.Combine(CommonConst.Host_Exec_Path, CommonConst.Backup_File_Directory), true);
                            }
                            break;
                        }
                        catch (Exception e)
                        {
                            KillProcess(CommonConst.KILL_EXE_FILES?.Split(',')?.ToList() ??
                                        new List<string> { });

                            if (index == 1)
                            {
                                try
                                {
                                    var files = this._backUpProvider.GetAllFiles(null, null);

                                    if (files != null)
                                    {
                                        List<int> holderIds = new List<int>();

                                        foreach (var backupFile in files)
                                        {
                                            holderIds.AddRange(RMProcessHelper.GetProcessByFile(backupFile.Value.Path).Keys
                                               .ToList());
                                        }

                                        KillProcessByid(holderIds);
                                    }
                                }
                                catch (Exception exception)
                                {

                                }

                            }
                            else if(index == 3)
                            {

                                LogQueue.CurrentLogQueue.Enqueue(new LogMsg("清除backup文件失败 " + e.Message, LogType.Error, e));
                                break;
                            }
                           
                        }

                        index++;

                        Thread.Sleep(300);
                    }

                    // The close button passes true, so the host is not started. Every other caller
                    // relaunches it.
                    if (!close)
                    {
                        RunMainExec();
                    }

                    Environment.Exit(0);

                }
            });
        }

        private void WebClientOnDownloadFileCompleted(object sender, AsyncCompletedEventArgs asyncCompletedEventArgs)
        {
            // Runs when the download ends. Cancellation, an error or a failed rename all lead to
            // Cancel, which at this point has nothing to restore because backupStage is still
            // zero, so it relaunches the host. Otherwise the package is renamed, checked against
            // Checksum and passed to a BackgroundWorker.
            if (asyncCompletedEventArgs.Cancelled)
            {
                LogQueue.CurrentLogQueue.Enqueue(
                    new LogMsg("下载更新包任务被取消了", LogType.Error, asyncCompletedEventArgs.Error));
                Cancel();
                return;
            }

            if (asyncCompletedEventArgs.Error != null)
            {
                LogQueue.CurrentLogQueue.Enqueue(
                    new LogMsg("asyncCompletedEventArgs.Error：" + asyncCompletedEventArgs.Error.Message,
                        LogType.Error,
                        asyncCompletedEventArgs.Error));
                _webClient = null;
                Cancel();
                return;
            }

            // The saved name comes from the Content-Disposition header when that header carries a
            // file name. Otherwise it is the last segment of the final response address: a
            // response at /files/app%20setup.exe with no header is saved as appsetup.exe in the
            // temp folder.
            ContentDisposition contentDisposition = null;
            if (_webClient.ResponseHeaders["Content-Disposition"] != null)
            {
                contentDisposition = new ContentDisposition(_webClient.ResponseHeaders["Content-Disposition"]);
            }

            var downloadFileName = string.IsNullOrEmpty(contentDisposition?.FileName)
                ? Path.GetFileName(_webClient.ResponseUri.LocalPath)
                : contentDisposition.FileName;

            var downloadFileSaveFullName = Path.Combine(Path.GetTempPath(),
                downloadFileName.Replace(" ", "")); //window explorer in Windows 10 while a save the file not replace blank space, it will cause path not found

            try
            {
                // Any older file with the same name is removed first, because File.Move fails when
                // the destination already exists.
                if (File.Exists(downloadFileSaveFullName))
                {
                    File.Delete(downloadFileSaveFullName);
                }

                File.Move(_tempFile, downloadFileSaveFullName);

            }
            catch (Exception ex)
            {
                _webClient = null;

                LogQueue.CurrentLogQueue.Enqueue(new LogMsg($"复制更新包到临时目录错误 {ex.Message}", LogType.Error, ex));
                Cancel();
                return;
            }

            if (!string.IsNullOrEmpty(Checksum) && !CompareChecksum(downloadFileSaveFullName, Checksum))
            {
                LogQueue.CurrentLogQueue.Enqueue(new LogMsg("更新包校验失败", LogType.Error));
                Cancel();
                return;
            }

            // The worker receives the package path as its argument. Its result decides, in the
            // completion handler, whether the update finishes or rolls back.
            BackgroundWorker bkw = new BackgroundWorker();
            bkw.DoWork += BackgroundWorkerDoWork;
            bkw.RunWorkerCompleted += BackgroundWorkerOnRunWorkerCompleted;
            bkw.RunWorkerAsync(downloadFileSaveFullName);
        }

        private static bool CompareChecksum(string fileName, string checksum)
        {

            // Compares the fingerprint that FileHashFeatures computes for the file with the
            // expected text, ignoring letter case, so the same value written in upper or lower
            // case still matches.
            return string.Equals(new FileHashFeatures().GetFileFeature(fileName), checksum, StringComparison.OrdinalIgnoreCase);
        }

        private void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (_startedAt == default(DateTime))
            {
                _startedAt = DateTime.Now;
            }
            else
            {
                var timeSpan = DateTime.Now - _startedAt;

                var elapsedSeconds = (long)timeSpan.TotalSeconds;

                var bytesPerSecond = elapsedSeconds == 0
                    ? 0
                    : e.BytesReceived / elapsedSeconds;
            }

            // Maps the download onto the first third of the bar. The bar moves by one only when
            // the reported percentage is a positive multiple of three, above the last one that
            // moved it, and at most 99. Percentages 3, 6, ..., 99 give up to 33 steps, and reports
            // such as 2 or 4 are ignored.
            if (e.ProgressPercentage > 0 && currentProgressValue < e.ProgressPercentage && e.ProgressPercentage % 3 == 0 && e.ProgressPercentage <= 99)
            {
                currentProgressValue = e.ProgressPercentage;
                this.Invoke((MethodInvoker)(() =>
                {
                    progressBar.Value++;
                    labelSize.Text = $"正在下载...{progressBar.Value}%";
                }));
            }

        }

        private void RunMainExec()
        {
            // Starts the host only when no process with the host's file name, minus its extension,
            // is running, so a host that survived the kill steps is not started twice. Disposing
            // the Process object releases only its handle; the started program keeps running. A
            // start failure is logged rather than thrown, so Cancel still reaches its exit.
            try
            {
                var name = Path.GetFileNameWithoutExtension(CommonConst.Host_Name_Full_Path);

                var processes = Process.GetProcessesByName(name);

                if (!processes.Any())
                {
                    using (Process process = new Process())
                    {
                        process.StartInfo.FileName = CommonConst.Host_Name_Full_Path;
                        process.Start();
                    }
                }
            }
            catch (Exception e)
            {
                LogQueue.CurrentLogQueue.Enqueue(new LogMsg("启动host失败" + e.Message, LogType.Error, e));
            }
        }

        private void BackgroundWorkerOnRunWorkerCompleted(
            object sender, RunWorkerCompletedEventArgs e)
        {



            // An exception, a missing result or the default fail result means the host may be half
            // replaced. Cancel is then called to restore the backup and relaunch the host.
            if (e.Error != null || e.Result == null || e.Result.ToString() == "fail")
            {


                this.Invoke((MethodInvoker)(() =>
                {
                    labelSize.Text = "更新失败，稍后还原";
                }));
                LogQueue.CurrentLogQueue.Enqueue(new LogMsg("程序更新失败 " + e.Error?.Message, LogType.Error, e.Error));

                Cancel();
                return;
            }

            LogQueue.CurrentLogQueue.Enqueue(new LogMsg(" 程序更新已完成！ ", LogType.Debug));

            this.Invoke((MethodInvoker)(() =>
            {
                labelSize.Text = "";
                pictureBoxClose.Enabled = true;
                progressBar.Visible = false;
                // On success the progress bar gives way to buttonRun, whose click finishes through
                // Cancel without a restore.
                buttonRun.Location = new Point(157, 14);
                buttonRun.Visible = true;
            }));

        }

        private void BackgroundWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // Result starts as fail, so any early return counts as a failure in the completion
            // handler. Only the path that gets through both the backup loop and the update loop
            // sets done.
            e.Result = "fail";
            var file = e.Argument.ToString();

            this.Invoke((MethodInvoker)(() =>
            {
                // The close button is disabled for the swap, and only the completion handler
                // re-enables it, on success.
                pictureBoxClose.Enabled = false;
                labelSize.Text = $"正在解压...{progressBar.Value}%";
            }));

            // The decompressor is given the package path, and its return value is only tested with
            // IsNull below. The unpacked files are read back from Temp_APP_Path.
            var decompress = DecompressFactory.CreateDecompress(DecompressType.Inno);

            var unpackOutput = decompress.Decompress(file);


            this.Invoke((MethodInvoker)(() =>
            {
                progressBar.Value++;
                labelSize.Text = $"解压完成...{progressBar.Value}%";
            }));



            if (!unpackOutput.IsNull())
            {
                //查询临时文件
                var dirs = Directory.GetDirectories(CommonConst.Temp_Path).ToList();

                // GetDirectories returns full paths, so this is an exact, case-sensitive string
                // match against Temp_APP_Path. The unpacked folder must be a direct child of
                // Temp_Path.
                if (dirs.Contains(CommonConst.Temp_APP_Path))
                {
                    // The unpacked files are read first. If the result is null, the early return
                    // leaves the host untouched, because backupStage is still zero.
                    var currentDirFiles =
                    _tempFilesProvider.GetAllFiles(Sets.Current.IgnoreDirectories, Sets.Current.IgnoreFiles);

                    if (currentDirFiles == null)
                    {
                        LogQueue.CurrentLogQueue.Enqueue(new LogMsg("安装包解压失败或者未读取到数据", LogType.Error));
                        return;
                    }

                    Thread.Sleep(1000);

                    // Both listings use the same ignore directories and ignore files from
                    // Sets.Current, so an entry skipped on one side is also skipped on the other.
                    var files =
                        _filesProvider.GetAllFiles(Sets.Current.IgnoreDirectories, Sets.Current.IgnoreFiles);

                    Thread.Sleep(1000);

                    currentProgressValue = 0;

                    if (files != null && files.Count() > 0)
                    {

                        var count = files.Count();

                        // Set before the first file is touched, so a failure on any file from here
                        // on makes Cancel restore whatever has already been backed up.
                        backupStage = 1;

                        currentProgressValue = 0;

                        int filesPerStep = 0;
                        if (count > 0)
                        {
                            // Spreads the backup over 33 bar steps. With 330 files the bar moves
                            // every 10 files. With fewer than 33 files, filesPerStep is 0 and the
                            // bar jumps 33 at once. The value <= 66 check stops this phase at 67.
                            filesPerStep = count / 33;
                        }

                        if (filesPerStep == 0)
                        {
                            this.Invoke((MethodInvoker)(() =>
                            {
                                progressBar.Value += 33;
                                labelSize.Text = $"备份完成...{progressBar.Value}%";
                            }));
                        }

                        foreach (var hostFile in files)
                        {

                            currentProgressValue += 1;

                            if (filesPerStep != 0)
                            {
                                if (currentProgressValue % filesPerStep == 0)
                                {
                                    this.Invoke((MethodInvoker)(() =>
                                    {
                                        if (progressBar.Value <= 66)
                                        {
                                            progressBar.Value += 1;
                                            labelSize.Text = $"正在备份...{progressBar.Value}%";
                                        }
                                    }));
                                }
                            }

                            // Backup and Delete sit in one try, so Delete is reached only after
                            // Backup has returned, and the file counts as done only when both
                            // succeed. Failures follow the same four-try escalation as the restore
                            // in Cancel, and the last one returns with the result still fail.
                            int i = 0;
                            while (i < 4)
                            {
                                try
                                {
                                    hostFile.Value.Backup();

                                    hostFile.Value.Delete();

                                    System.Threading.Thread.Sleep(0);

                                    break;
                                }
                                catch (Exception e1)
                                {
                                    KillProcess(CommonConst.KILL_EXE_FILES?.Split(',')?.ToList() ??
                                                new List<string> { });

                                    if (i == 1)
                                    {
                                        var holders = RMProcessHelper.GetProcessByFile(hostFile.Value.Path);

                                        KillProcessByid(holders.Keys.ToList());

                                        foreach (var holder in holders)
                                        {
                                            LogQueue.CurrentLogQueue.Enqueue(
                                                new LogMsg(
                                                    $"备份 rm 文件句柄被占用的进程 ID：{holder.Key} Name：{holder.Value.AppName ?? holder.Value.ServiceName}",
                                                    LogType.Info));
                                        }
                                    }

                                    //获取进程信息
                                    else if (i == 2)
                                    {
                                        var infos = HandleProcessHelper.GetRunProcessInfos(CommonConst.Host_Exec_Path);

                                        KillProcessByid(infos.Keys.ToList());
                                    }
                                    else if (i == 3)
                                    {
                                        LogQueue.CurrentLogQueue.Enqueue(
                                            new LogMsg(
                                                "备份文件失败：" + e1.StackTrace + "  full_path " + hostFile.Value.Path,
                                                LogType.Error, e1));
                                        return;
                                    }

                                    Thread.Sleep(300);

                                    i++;


                                }
                            }

                            // With logging on, each file gets two entries: one naming its source
                            // and backup target, and one naming the deleted path.
                            if (CommonConst.IS_ENABL_LOG)
                            {
                                LogQueue.CurrentLogQueue.Enqueue(
                                    new LogMsg("备份文件操作  源 " + hostFile.Value.Path + " 备份文件操作目标 " +
                                               Path.Combine(CommonConst.Backup_File_Path, hostFile.Value.RelativePath),
                                        LogType.Info));
                                LogQueue.CurrentLogQueue.Enqueue(
                                    new LogMsg("备份删除文件操作路径 " + hostFile.Value.Path, LogType.Info));
                            }
                        }
                    }

                    Thread.Sleep(1000);

                    currentProgressValue = 0;

                    //更新
                    {
                        // Uses the same 33-step split as the backup, here capped below 100. Fewer
                        // than 33 unpacked files make the bar jump by 33 in one go.
                        int filesPerStep = 0;
                        if (currentDirFiles.Count > 0)
                        {
                            filesPerStep = currentDirFiles.Count / 33;
                        }

                        if (filesPerStep == 0)
                        {
                            this.Invoke((MethodInvoker)(() =>
                            {
                                progressBar.Value += 33;
                            }));
                        }

                        foreach (var cfile in currentDirFiles)
                        {
                            currentProgressValue += 1;

                            if (filesPerStep != 0)
                            {
                                if (currentProgressValue % filesPerStep == 0)
                                {
                                    this.Invoke((MethodInvoker)(() =>
                                    {
                                        if (progressBar.Value < 100)
                                        {
                                            progressBar.Value += 1;
                                            labelSize.Text = $"正在更新...{progressBar.Value}%";
                                        }
                                    }));
                                }
                            }


                            // Moves each unpacked file into the host folder with the same four-try
                            // escalation. On the second failure the RMProcessHelper lookup is made
                            // for the destination path.
                            int i = 0;
                            while (i < 4)
                            {
                                try
                                {
                                    // The entry is looked up by its key, so each file moves to
                                    // Host_Exec_Path joined with its own RelativePath.
                                    currentDirFiles[cfile.Key].Move(Path.Combine(CommonConst.Host_Exec_Path,
                                        currentDirFiles[cfile.Key].RelativePath));

                                    Thread.Sleep(0);

                                    break;
                                }
                                catch (Exception exception)
                                {
                                    KillProcess(CommonConst.KILL_EXE_FILES?.Split(',')?.ToList() ??
                                                new List<string> { });


                                    if (i == 1)
                                    {
                                        var holders = RMProcessHelper.GetProcessByFile(Path.Combine(
                                            CommonConst.Host_Exec_Path,
                                            currentDirFiles[cfile.Key].RelativePath));

                                        KillProcessByid(holders.Keys.ToList());

                                        foreach (var holder in holders)
                                        {
                                            LogQueue.CurrentLogQueue.Enqueue(
                                                new LogMsg(
                                                    $"更新 rm 文件句柄被占用的进程 ID：{holder.Key} Name：{holder.Value.AppName ?? holder.Value.ServiceName}",
                                                    LogType.Info));
                                        }
                                    }
                                    //获取进程信息
                                    else if (i == 2)
                                    {
                                        var infos = HandleProcessHelper.GetRunProcessInfos(CommonConst.Host_Exec_Path);

                                        KillProcessByid(infos.Keys.ToList());
                                    }
                                    else if (i == 3)
                                    {
                                        LogQueue.CurrentLogQueue.Enqueue(
                                            new LogMsg($"更新文件失败：{exception.Message}", LogType.Error, exception));
                                        return;
                                    }

                                    Thread.Sleep(300);

                                    i++;

                                }
                            }

                            if (CommonConst.IS_ENABL_LOG)
                            {
                                LogQueue.CurrentLogQueue.Enqueue(new LogMsg(
                                    "更新文件操作" +
                                    $"  源 {Path.Combine(CommonConst.Host_Exec_Path, currentDirFiles[cfile.Key].RelativePath)}" +
                                    $" 更新文件操作目标 {currentDirFiles[cfile.Key].Path}", LogType.Debug));
                            }
                        }
                    }

                    // Every new file is now in place, so a later Cancel no longer restores the
                    // backup.
                    backupStage = 0;

                    try
                    {
                        // VERSION holds the current and new version separated by a comma, as
                        // FmUpdate_Load also reads it. The second part is written to updater.txt
                        // in the host folder. A failure here is only logged, and the update still
                        // counts as done.
                        string[] versions = CommonConst.VERSION.Split(',');

                        File.WriteAllText(CommonConst.Host_Exec_Path + "\\updater.txt", versions[1]);
                    }
                    catch (Exception exception)
                    {
                        LogQueue.CurrentLogQueue.Enqueue(new LogMsg($" 写入版本号错误 {exception.Message} ", LogType.Error));
                    }


                    e.Result = "done";

                }
                else
                {
                    LogQueue.CurrentLogQueue.Enqueue(new LogMsg("临时文件夹没有解包目录...", LogType.Error));
                }
            }
            else
            {
                LogQueue.CurrentLogQueue.Enqueue(new LogMsg("启动解包工具失败...", LogType.Error));
            }

        }


        private void FmUpdate_Load(object sender, EventArgs e)
        {
            // Checks the CommonConst settings before showing anything. Each failed check logs and
            // calls Cancel, which has nothing to restore, so it deletes the backup folder,
            // relaunches the host and exits, and the form is never shown.
            SetDouble(this);

            if (string.IsNullOrEmpty(CommonConst.VERSION))
            {
                LogQueue.CurrentLogQueue.Enqueue(new LogMsg($"版本号为null", LogType.Error));
                Cancel();
                return;
            }

            if (string.IsNullOrEmpty(CommonConst.Host_Name_Full_Path) || !File.Exists(CommonConst.Host_Name_Full_Path))
            {
                LogQueue.CurrentLogQueue.Enqueue(new LogMsg($"host主程为null或者不包含这个文件", LogType.Error));
                Cancel();
                return;
            }

            // WORKER_TYPE must be exactly "0" or "1"; a null or any other value cancels.
            if (string.IsNullOrEmpty(CommonConst.WORKER_TYPE) || (CommonConst.WORKER_TYPE != "1" && CommonConst.WORKER_TYPE != "0"))
            {
                LogQueue.CurrentLogQueue.Enqueue(new LogMsg($"worker类型只能为0 | 1", LogType.Error));
                Cancel();
                return;
            }

            try
            {
                // VERSION is read as current,new: "1.0.0,1.0.1" shows 现版本1.0.0 and —>新版本1.0.1.
                // With no comma, versions[1] throws, the log records it, and the labels keep their
                // designer text.
                var versions = CommonConst.VERSION.Split(',');

                labelExCurrentVersion.Text = $"现版本{versions[0]}";

                labelExNewVersion.Text = $"—>新版本{versions[1]}";
            }
            catch (Exception exception)
            {
                LogQueue.CurrentLogQueue.Enqueue(new LogMsg($"版本参数错误." + exception.Message, LogType.Error, exception));
            }


            try
            {
                // Any running innounp is closed first, so its old copy in the temp folder can be
                // deleted and the embedded copy written fresh. A failed write cancels the update.
                KillProcess(new List<string> { "innounp.exe" });

                Thread.Sleep(200);

                var innounpPath = Path.GetTempPath() + "innounp.exe";

                if (File.Exists(innounpPath))
                {
                    File.Delete(innounpPath); //确保最新的文件
                }

                if (!ReleaseFile("updater.innounp.exe", innounpPath))
                {
                    LogQueue.CurrentLogQueue.Enqueue(new LogMsg("释放innounp错误", LogType.Error));
                    Cancel();
                    return;
                }


                // The address and checksum are copied here, before the user can press update.
                DownloadURL = CommonConst.DOWNLOAD_URL;
                Checksum = CommonConst.CHECKSUM;

                // Fills Sets.Current, whose IgnoreDirectories and IgnoreFiles are later passed to
                // both file listings in BackgroundWorkerDoWork.
                Sets.Current.Init(new List<Setting>
                {
                    new Setting()
                    {
                        DictType="ignore",
                        ParentKey="00001",
                        Value="getword.dll"
                    },
                     new Setting()
                    {
                        DictType="ignore",
                        ParentKey="00001",
                        Value="getword_x64.dll"
                    },
                      new Setting()
                    {
                        DictType="ignore",
                        ParentKey="00001",
                        Value="getwordnt.dll"
                    },
                       new Setting()
                    {
                        DictType="ignore",
                        ParentKey="00001",
                        Value="getwordnt_x64.dll"
                    },
                     new Setting()
                    {
                        DictType="ignore",
                        ParentKey="00001",
                        Value="unins000.dat"
                    },
                     new Setting()
                    {
                        DictType="ignore",
                        ParentKey="00001",
                        Value="uninstall.exe"
                    },
                      new Setting()
                    {
                        DictType="ignore",
                        ParentKey="00001",
                        Value="unins000.exe"
                    },
                       new Setting()
                    {
                        DictType="ignore",
                        ParentKey="00001",
                        Value="channel.ini"
                    },
                        new Setting()
                    {
                        DictType="ignore",
                        ParentKey="00001",
                        Value="updater.txt"
                    },
                        new Setting()
                    {
                        DictType="ignore",
                        ParentKey="00002",
                        Value="autoupdate_log"
                    },
                      new Setting()
                    {
                        DictType="ignore",
                        ParentKey="00002",
                        Value="backup_autoupdate_directory"
                    },

                });

                //判断是否有备份文件 没有创建文件夹
                if (!Directory.Exists(CommonConst.Backup_File_Path))
                {
                    if (CommonConst.IS_ENABL_LOG)
                    {
                        LogQueue.CurrentLogQueue.Enqueue(new LogMsg($"创建备份 文件夹 " + CommonConst.Backup_File_Path, LogType.Debug));
                    }
                  
                    Directory.CreateDirectory(CommonConst.Backup_File_Path);
                }

              

                ShowChangeLog();

                // When Is_Updater is false, the user may skip the update. When it is true, the
                // skip button is hidden and the update button takes buttonRun's centered spot at
                // (157, 14).
                if (!CommonConst.Is_Updater)
                {
                    buttonNoUpdate.Visible = true;
                }
                else
                {
                    buttonUpdate.Location = buttonRun.Location;
                    buttonNoUpdate.Visible = false;
                }
                buttonUpdate.Visible = true;
                buttonRun.Visible = false;
                progressBar.Visible = false;

                // The form appears only here, undoing the hidden start set in the constructor and
                // the designer.
                Visible = true;
                ShowInTaskbar = true;
                this.Opacity = 1;
                this.Activate();


            }
            catch (Exception exception)
            {
                LogQueue.CurrentLogQueue.Enqueue(new LogMsg($"初始化错误." + exception.Message, LogType.Error, exception));

                Cancel();
            }
        }

        //替换更换日志
        private void ShowChangeLog()
        {
            // Turns Channel_Log into lines. Literal backslash-t becomes four spaces, and literal
            // backslash-r-backslash-n, real CRLF and literal backslash-n all become a newline
            // before the split. The literal pair is replaced before the lone backslash-n, or a
            // stray backslash-r would stay in the text; a\r\nb written with backslashes becomes
            // the lines a and b. A null log skips everything.
            var logs = CommonConst.Channel_Log?.Replace("\\t", "    ")
                .Replace("\\r\\n", "\n")
                .Replace("\r\n", "\n")
                .Replace("\\n", "\n").Split('\n');

            if (logs != null && logs.Length > 0)
            {

                for (int i = 0; i < logs.Length; i++)
                {
                    // Blank lines are dropped. After each append the whole text is selected and
                    // indented by 5, so every line ends up with the same indent.
                    if (!string.IsNullOrWhiteSpace(logs[i]))
                    {
                        richTextBoxContent.AppendTextColorful(logs[i] ?? "", Color.Red, true);

                        richTextBoxContent.SelectionStart = 0;
                        richTextBoxContent.SelectionLength = richTextBoxContent.Text.Length;
                        richTextBoxContent.SelectionIndent = 5;
                    }
                }

            }
        }

        /// <summary>
        /// Mouse position inside panelTop when the button went down. It is the drag anchor, because
        /// the form has no system title bar.
        /// </summary>
        private Point downPoint;

        private void PanelTop_MouseDown(object sender, MouseEventArgs e)
        {
            downPoint = new Point(e.X, e.Y);
        }

        private void PanelTop_MouseMove(object sender, MouseEventArgs e)
        {
            // Moves the form by how far the pointer has moved from the anchor: pressed at (10, 5)
            // and now at (30, 8), the form shifts 20 right and 3 down. The panel moves with the
            // form, so later events measure from the same anchor.
            if (e.Button == MouseButtons.Left)
            {
                this.Location = new Point(this.Location.X + e.X - downPoint.X,
                    this.Location.Y + e.Y - downPoint.Y);
            }
        }

        private void PictureBoxClose_MouseLeave(object sender, EventArgs e)
        {
            // Swaps the close image back to its normal look and restores the default cursor.
            pictureBoxClose.BackgroundImage = Resources.sysbtn_close_normal;
            this.Cursor = Cursors.Default;
        }

        private void PictureBoxClose_MouseEnter(object sender, EventArgs e)
        {
            // Shows the hover image and a hand cursor while the pointer is over the close button.
            pictureBoxClose.BackgroundImage = Resources.sysbtn_close_hover;
            this.Cursor = Cursors.Hand;
        }

        private void PictureBoxClose_Click(object sender, EventArgs e)
        {

            // Closing still restores a backup that is in progress, but the host is not started
            // again.
            Cancel(true);
        }

        private void ButtonCancel_Click(object sender, EventArgs e)
        {
            Cancel();
        }


        #region 启动并备份与安装新版本

        private void ButtonUpdate_Click(object sender, EventArgs e)
        {

            // Starts with all four names and removes each one found among the host folder's
            // top-level files, compared without regard to case. Whatever is left is treated as
            // missing. Meanwhile the click closes the configured processes, swaps the buttons for
            // the progress bar and creates the providers the worker and Cancel rely on.
            var missingGetWordFiles = new List<string>() { "GetWord.dll", "GetWord_x64.dll", "GetWordNT.dll", "GetWordNT_x64.dll" };

            KillProcess(CommonConst.KILL_EXE_FILES?.Split(',')?.ToList() ??
                        new List<string> { });

            buttonUpdate.Visible = false;
            buttonRun.Visible = false;
            buttonNoUpdate.Visible = false;
            progressBar.Visible = true;
            labelSize.Text = "正在下载...";

            //备份文件文件夹
            _backUpClearProvider = new BinFilesProvider(CommonConst.Backup_File_Path, new FileHashFeatures());


            //备份文件文件夹
            _backUpProvider = new BinFilesProvider(CommonConst.Backup_File_Path, new FileHashFeatures());
            //主程序文件夹
            _filesProvider = new BinFilesProvider(CommonConst.Host_Exec_Path, new FileHashFeatures());

            //解包文件夹
            _tempFilesProvider = new BinFilesProvider(CommonConst.Temp_APP_Path, new FileHashFeatures());

            // This task and the ContinueWith after it run alongside the download. InitDownload at
            // the end is called without waiting for either.
            Task.Run(() =>
            {
                try
                {
                    // Only the host folder's top level is scanned, so a GetWord file in a
                    // subfolder still counts as missing.
                    var hostFiles = GetAllBinFiles(CommonConst.Host_Exec_Path);

                    hostFiles.ForEach(o =>
                    {
                        var fileName = Path.GetFileName(o);

                        if (fileName.ToLower() == "GetWord.dll".ToLower())
                        {
                            missingGetWordFiles.Remove("GetWord.dll");
                        }
                        else if (fileName.ToLower() == "GetWord_x64.dll".ToLower())
                        {
                            missingGetWordFiles.Remove("GetWord_x64.dll");
                        }
                        else if (fileName.ToLower() == "GetWordNT.dll".ToLower())
                        {
                            missingGetWordFiles.Remove("GetWordNT.dll");
                        }
                        else if (fileName.ToLower() == "GetWordNT_x64.dll".ToLower())
                        {
                            missingGetWordFiles.Remove("GetWordNT_x64.dll");
                        }

                    });


                    if (missingGetWordFiles.Any())
                    {

                        // For each missing name, a fresh temp copy is written from the embedded
                        // resource updater.<name> and copied into the host folder. If the old temp
                        // copy cannot be deleted, that copy is used as it is. File.Copy does not
                        // overwrite, and an error on one file is swallowed so the others are still
                        // tried.
                        foreach (var file in missingGetWordFiles)
                        {
                            try
                            {
                                bool canRelease = true;

                                var getWordPath = Path.GetTempPath() + file;

                                if (File.Exists(getWordPath))
                                {
                                    try
                                    {
                                        File.Delete(getWordPath);
                                    }
                                    catch (Exception)
                                    {
                                        canRelease = false;
                                    }
                                }

                                if (canRelease)
                                {
                                    if (ReleaseFile("updater." + file, getWordPath))
                                    {
                                        File.Copy(getWordPath,
                                            $@"{CommonConst.Host_Exec_Path}{Path.DirectorySeparatorChar}{file}");
                                    }

                                }
                                else
                                {
                                    File.Copy(getWordPath,
                                        $@"{CommonConst.Host_Exec_Path}{Path.DirectorySeparatorChar}{file}");
                                }
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }


                }
                catch (Exception exception)
                {
                    LogQueue.CurrentLogQueue.Enqueue(new LogMsg($" {exception.Message}", LogType.Info));
                }
            }).ContinueWith(task =>
            {
                // Runs after the first task, whether that task succeeded or failed. It writes a
                // fresh handle.exe from the embedded resource into the temp folder and, only if
                // that worked, kills every process HandleProcessHelper reports under the host
                // folder.
                try
                {
                    bool handleReleased = true;
                    KillProcess(new List<string>() { "handle.exe" });

                    Thread.Sleep(200);

                    var handleFilePath = Path.GetTempPath() + "handle.exe";

                    if (File.Exists(handleFilePath))
                    {
                        File.Delete(handleFilePath);
                    }

                    var result = ReleaseFile("updater.handle.exe", handleFilePath);

                    if (!result)
                    {
                        handleReleased = false;
                    }


                    if (handleReleased)
                    {
                        var holders = HandleProcessHelper.GetRunProcessInfos(CommonConst.Host_Exec_Path);

                        KillProcessByid(holders.Keys.ToList());
                    }

                }
                catch (Exception exception)
                {
                    LogQueue.CurrentLogQueue.Enqueue(new LogMsg($"释放handle文件失败 " + exception.Message, LogType.Info));
                }
            });

            InitDownload();

        }
        #endregion

        #region 杀死进程

        public void KillProcess(List<string> names)
        {
            // Takes file names such as those in KILL_EXE_FILES and strips the extension, because
            // Process.GetProcessesByName matches names without it: app.exe looks up app. Null or
            // empty entries are skipped.
            foreach (var name in names)
            {
                if (string.IsNullOrEmpty(name))
                    continue;

                var exeName = Path.GetFileNameWithoutExtension(name);

                KillProcess(exeName);
            }
        }

        private void KillProcess(string processName)
        {

            // Asks each matching process to close its main window first. It is killed only when
            // CloseMainWindow returns false or throws. A process that accepts the close request is
            // neither waited for nor killed.
            var processes = Process.GetProcessesByName(processName);

            foreach (var p in processes)
            {
                var closed = true;
                
                try {
                    if (!p.CloseMainWindow()) closed = false;
                }
                  catch (Exception exception)
                {
                    closed = false;
                    LogQueue.CurrentLogQueue.Enqueue(new LogMsg($"close main window by name 进程失败 ：{exception.Message}" +
                        $" 进程名称 {processName} ", LogType.Info));
                }


                if (!closed)
                {
                    try
                    {
                        //无法通过鼠标右击关闭的进程关闭 采用强制关闭
                        p.Kill();
                    }
                    catch (Exception exception)
                    {
                        LogQueue.CurrentLogQueue.Enqueue(new LogMsg($"kill进程失败 ：{exception.Message}" +
                      $" 进程名称 {processName} ", LogType.Info));
                    }
                }
            }
        }

        private void KillProcessByid(List<int> ids)
        {
            // Same close-then-kill sequence, by process id. GetProcessById throws for an id that
            // is no longer running, which leaves process null, so the kill is skipped and only the
            // log records it.
            foreach (var id in ids)
            {
                var closed = true;

                Process process = null; 
                try
                {
                    process = Process.GetProcessById(id);
                   
                    if (!process.CloseMainWindow())
                    {
                        closed = false;
                    }
                }
                catch (Exception exception)
                {
                    closed = false;
                    LogQueue.CurrentLogQueue.Enqueue(new LogMsg($"close main window by id {exception.Message}", LogType.Info));
                }

                if (!closed)
                {
                    try
                    {
                        if(process != null){
                            process.Kill();
                        }
                    
                    }
                    catch (Exception exception)
                    {
                        LogQueue.CurrentLogQueue.Enqueue(new LogMsg($"kill by id {exception.Message}", LogType.Info));
                    }
                }

            }
        }

        private bool ReleaseFile(string resourceName, string savePath)
        {
            // Copies an embedded assembly resource to savePath, and FileMode.Create replaces any
            // file already there. Any exception, including one caused by a resource name that is
            // not embedded, is logged and gives false.
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                using (System.IO.Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream.CanRead)
                    {
                        var bytes = new byte[stream.Length];
                        stream.Read(bytes, 0, Convert.ToInt32(stream.Length));
                        using (FileStream fileStream = new FileStream(savePath, FileMode.Create))
                        {
                            fileStream.Write(bytes, 0, bytes.Length);
                        }
                    }
                }

                return true;
            }
            catch (Exception exception)
            {
                LogQueue.CurrentLogQueue.Enqueue(new LogMsg(exception.Message, LogType.Error, exception));
                return false;
            }

        }

        #endregion


        #region 获取可执行文件

        private List<string> GetAllBinFiles(string currentPath)
        {
            // Lists the full paths of the files directly inside currentPath, skipping subfolders
            // and not descending into them. A folder that does not exist gives an empty list.
            List<string> bins = new List<string>();
            DirectoryInfo dir = new DirectoryInfo(currentPath);
            if (!dir.Exists)
            {
                return new List<string>();
            }
            FileSystemInfo[] fileInfos = dir.GetFileSystemInfos(); //返回目录中所有文件和子目录
            foreach (var item in fileInfos)
            {
                if (item is DirectoryInfo)
                {
                    continue;
                }

                bins.Add(item.FullName);
            }
            return bins;

        }

        #endregion

        //other
        protected override CreateParams CreateParams
        {
            get
            {
                // Adds one extended window style bit to those the base form sets, before the
                // window handle is created.
                CreateParams param = base.CreateParams;
                param.ExStyle |= 0x80;
                return param;
            }
        }

        public void SetDouble(Control control)////针对Form及内部的容器的控件  
        {
            // Turns on the protected DoubleBuffered property through reflection, since it cannot
            // be set from outside the control. Only leaf controls are changed; a control with
            // children is recursed into but not set itself.
            foreach (Control item in control.Controls)
            {
                if (item.Controls.Count > 0)
                {
                    SetDouble(item);
                }
                else
                {
                    item.GetType().GetProperty("DoubleBuffered", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(item, true, null);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer's components container, then lets the base class dispose the
            // form and its controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// Designer layout: a borderless 446 by 378 window with a custom top bar, the change log
        /// panel, and a bottom strip holding the buttons, status label and bar. Opacity starts at
        /// 0, and FmUpdate_Load raises it to 1 once its checks pass.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FmUpdate));
            this.panelTop = new System.Windows.Forms.Panel();
            this.pictureBoxClose = new System.Windows.Forms.PictureBox();
            this.panelButtom = new System.Windows.Forms.Panel();
            this.buttonRun = new System.Windows.Forms.Button();
            this.buttonUpdate = new System.Windows.Forms.Button();
            this.buttonNoUpdate = new System.Windows.Forms.Button();
            this.panelCenter = new System.Windows.Forms.Panel();
            this.panelTilte = new System.Windows.Forms.Panel();
            this.progressBar = new GradientProgressBar();
            this.labelSize = new LabelPanel();
            this.richTextBoxContent = new MyRichtextBox();
            this.labelExNewVersion = new LabelEx();
            this.labelExCurrentVersion = new LabelEx();
            this.labelExTitle = new LabelEx();
            this.panelTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxClose)).BeginInit();
            this.panelButtom.SuspendLayout();
            this.panelCenter.SuspendLayout();
            this.panelTilte.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelTop
            // 
            this.panelTop.BackColor = System.Drawing.Color.White;
            this.panelTop.Controls.Add(this.pictureBoxClose);
            this.panelTop.Controls.Add(this.labelExTitle);
            this.panelTop.Location = new System.Drawing.Point(1, 1);
            this.panelTop.Name = "panelTop";
            this.panelTop.Size = new System.Drawing.Size(444, 36);
            this.panelTop.TabIndex = 0;
            // 
            // pictureBoxClose
            // 
            this.pictureBoxClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pictureBoxClose.BackgroundImage = Resources.sysbtn_close_normal;
            this.pictureBoxClose.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.pictureBoxClose.Location = new System.Drawing.Point(416, 0);
            this.pictureBoxClose.Name = "pictureBoxClose";
            this.pictureBoxClose.Size = new System.Drawing.Size(28, 29);
            this.pictureBoxClose.TabIndex = 1;
            this.pictureBoxClose.TabStop = false;
            // 
            // panelButtom
            // 
            this.panelButtom.BackColor = System.Drawing.Color.White;
            this.panelButtom.Controls.Add(this.buttonRun);
            this.panelButtom.Controls.Add(this.buttonUpdate);
            this.panelButtom.Controls.Add(this.buttonNoUpdate);
            this.panelButtom.Controls.Add(this.progressBar);
            this.panelButtom.Controls.Add(this.labelSize);
            this.panelButtom.Location = new System.Drawing.Point(10, 311);
            this.panelButtom.Name = "panelButtom";
            this.panelButtom.Size = new System.Drawing.Size(423, 65);
            this.panelButtom.TabIndex = 2;
            // 
            // buttonRun
            // 
            this.buttonRun.BackColor = System.Drawing.Color.FromArgb(81, 119, 199);
            this.buttonRun.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(81, 119, 199);
            this.buttonRun.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonRun.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.buttonRun.ForeColor = System.Drawing.Color.White;
            this.buttonRun.Location = new System.Drawing.Point(157, 14);
            this.buttonRun.Name = "buttonRun";
            this.buttonRun.Size = new System.Drawing.Size(124, 36);
            this.buttonRun.TabIndex = 10;
            this.buttonRun.Text = "立即体验";
            this.buttonRun.UseVisualStyleBackColor = false;
            this.buttonRun.Visible = false;
            // 
            // buttonUpdate
            // 
            this.buttonUpdate.BackColor = System.Drawing.Color.FromArgb(81, 119, 199);
            this.buttonUpdate.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(81, 119, 199);
            this.buttonUpdate.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonUpdate.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.buttonUpdate.ForeColor = System.Drawing.Color.White;
            this.buttonUpdate.Location = new System.Drawing.Point(92, 14);
            this.buttonUpdate.Name = "buttonUpdate";
            this.buttonUpdate.Size = new System.Drawing.Size(124, 36);
            this.buttonUpdate.TabIndex = 3;
            this.buttonUpdate.Text = "更新";
            this.buttonUpdate.UseVisualStyleBackColor = false;
            // 
            // buttonNoUpdate
            // 
            this.buttonNoUpdate.BackColor = System.Drawing.Color.FromArgb(114, 126, 156);
            this.buttonNoUpdate.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(81, 119, 199);
            this.buttonNoUpdate.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonNoUpdate.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.buttonNoUpdate.ForeColor = System.Drawing.Color.White;
            this.buttonNoUpdate.Location = new System.Drawing.Point(230, 14);
            this.buttonNoUpdate.Name = "buttonNoUpdate";
            this.buttonNoUpdate.Size = new System.Drawing.Size(124, 36);
            this.buttonNoUpdate.TabIndex = 10;
            this.buttonNoUpdate.Text = "暂不更新";
            this.buttonNoUpdate.UseVisualStyleBackColor = false;
            // 
            // panelCenter
            // 
            this.panelCenter.Controls.Add(this.richTextBoxContent);
            this.panelCenter.Controls.Add(this.panelTilte);
            this.panelCenter.Location = new System.Drawing.Point(13, 38);
            this.panelCenter.Name = "panelCenter";
            this.panelCenter.Size = new System.Drawing.Size(420, 271);
            this.panelCenter.TabIndex = 1;
            // 
            // panelTilte
            // 
            this.panelTilte.BackColor = System.Drawing.Color.FromArgb(250, 250, 252);
            this.panelTilte.Controls.Add(this.labelExNewVersion);
            this.panelTilte.Controls.Add(this.labelExCurrentVersion);
            this.panelTilte.Location = new System.Drawing.Point(1, 1);
            this.panelTilte.Name = "panelTilte";
            this.panelTilte.Size = new System.Drawing.Size(418, 38);
            this.panelTilte.TabIndex = 1;
            // 
            // progressBar
            // 
            this.progressBar.BackColor = System.Drawing.Color.Gainsboro;
            this.progressBar.IsShowPercent = false;
            this.progressBar.Location = new System.Drawing.Point(5, 29);
            this.progressBar.Name = "progressBar";
            this.progressBar.ProgressBarColorEnd = System.Drawing.Color.FromArgb(137, 175, 229);
            this.progressBar.ProgressBarColorStart = System.Drawing.Color.FromArgb(81, 119, 199);
            this.progressBar.ShowPercent = false;
            this.progressBar.Size = new System.Drawing.Size(415, 15);
            this.progressBar.TabIndex = 9;
            // 
            // labelSize
            // 
            this.labelSize.BackColor = System.Drawing.Color.Transparent;
            this.labelSize.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.labelSize.ForeColor = System.Drawing.Color.DimGray;
            this.labelSize.IsDispayBottomLine = false;
            this.labelSize.Location = new System.Drawing.Point(2, 7);
            this.labelSize.Name = "labelSize";
            this.labelSize.Size = new System.Drawing.Size(157, 17);
            this.labelSize.TabIndex = 8;
            this.labelSize.Text = null;
            // 
            // richTextBoxContent
            // 
            this.richTextBoxContent.BackColor = System.Drawing.Color.White;
            this.richTextBoxContent.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.richTextBoxContent.Cursor = System.Windows.Forms.Cursors.Arrow;
            this.richTextBoxContent.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.richTextBoxContent.Location = new System.Drawing.Point(3, 41);
            this.richTextBoxContent.Name = "richTextBoxContent";
            this.richTextBoxContent.ReadOnly = true;
            this.richTextBoxContent.Size = new System.Drawing.Size(414, 227);
            this.richTextBoxContent.TabIndex = 2;
            this.richTextBoxContent.Text = "";
            // 
            // labelExNewVersion
            // 
            this.labelExNewVersion.ArtTextStyle = ArtTextStyle.Border;
            this.labelExNewVersion.AutoSize = true;
            this.labelExNewVersion.BackColor = System.Drawing.Color.Transparent;
            this.labelExNewVersion.BorderColor = System.Drawing.Color.White;
            this.labelExNewVersion.BorderSize = 1;
            this.labelExNewVersion.Effect = false;
            this.labelExNewVersion.EffectWidth = 0;
            this.labelExNewVersion.EffetBack = System.Drawing.Color.Empty;
            this.labelExNewVersion.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.labelExNewVersion.ForeColor = System.Drawing.Color.Red;
            this.labelExNewVersion.Image = null;
            this.labelExNewVersion.Location = new System.Drawing.Point(73, 10);
            this.labelExNewVersion.Name = "labelExNewVersion";
            this.labelExNewVersion.Size = new System.Drawing.Size(93, 17);
            this.labelExNewVersion.TabIndex = 1;
            this.labelExNewVersion.Text = "—>新版本1.0.1";
            // 
            // labelExCurrentVersion
            // 
            this.labelExCurrentVersion.ArtTextStyle = ArtTextStyle.Border;
            this.labelExCurrentVersion.AutoSize = true;
            this.labelExCurrentVersion.BackColor = System.Drawing.Color.Transparent;
            this.labelExCurrentVersion.BorderColor = System.Drawing.Color.White;
            this.labelExCurrentVersion.BorderSize = 1;
            this.labelExCurrentVersion.Effect = false;
            this.labelExCurrentVersion.EffectWidth = 0;
            this.labelExCurrentVersion.EffetBack = System.Drawing.Color.Empty;
            this.labelExCurrentVersion.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.labelExCurrentVersion.Image = null;
            this.labelExCurrentVersion.Location = new System.Drawing.Point(3, 10);
            this.labelExCurrentVersion.Name = "labelExCurrentVersion";
            this.labelExCurrentVersion.Size = new System.Drawing.Size(71, 17);
            this.labelExCurrentVersion.TabIndex = 0;
            this.labelExCurrentVersion.Text = "现版本1.0.0";
            // 
            // labelExTitle
            // 
            this.labelExTitle.ArtTextStyle = ArtTextStyle.Border;
            this.labelExTitle.AutoSize = true;
            this.labelExTitle.BackColor = System.Drawing.Color.Transparent;
            this.labelExTitle.BorderColor = System.Drawing.Color.White;
            this.labelExTitle.BorderSize = 1;
            this.labelExTitle.Effect = false;
            this.labelExTitle.EffectWidth = 0;
            this.labelExTitle.EffetBack = System.Drawing.Color.Empty;
            this.labelExTitle.Font = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.labelExTitle.ForeColor = System.Drawing.Color.FromArgb(121, 122, 126);
            this.labelExTitle.Image = null;
            this.labelExTitle.Location = new System.Drawing.Point(5, 5);
            this.labelExTitle.Name = "labelExTitle";
            this.labelExTitle.Size = new System.Drawing.Size(65, 20);
            this.labelExTitle.TabIndex = 0;
            this.labelExTitle.Text = "版本更新";
            // 
            // FmUpdate
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(446, 378);
            this.Controls.Add(this.panelButtom);
            this.Controls.Add(this.panelCenter);
            this.Controls.Add(this.panelTop);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FmUpdate";
            this.Opacity = 0D;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "自动更新";
            this.panelTop.ResumeLayout(false);
            this.panelTop.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxClose)).EndInit();
            this.panelButtom.ResumeLayout(false);
            this.panelCenter.ResumeLayout(false);
            this.panelTilte.ResumeLayout(false);
            this.panelTilte.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
