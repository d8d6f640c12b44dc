namespace Updater
{
    /// <summary>
    /// 常用变量
    /// </summary>
    public static class CommonConst
    {
        /// <summary>
        /// 可执行文件路径
        /// </summary>
        public static string Host_Exec_Path;

        /// <summary>
        /// 备份文件存储路径
        /// </summary>
        public static string Backup_File_Path;

        /// <summary>
        /// 配置文件下载地址
        /// </summary>
        public static string DOWNLOAD_URL;

        /// <summary>
        /// 更新包的SHA-1校验值（十六进制，可选）
        /// </summary>
        public static string CHECKSUM;

        /// <summary>
        /// 待杀进程的绝对路径
        /// </summary>
        public static string Host_Name_Full_Path;

        /// <summary>
        /// 配置文件版本
        /// </summary>
        public static string VERSION;

        /// <summary>
        /// 是否杀进程
        /// </summary>
        public static string KILL_EXE_FILES;

        /// <summary>
        /// 类型
        /// </summary>
        public static string WORKER_TYPE;


        /// <summary>
        /// 系统缓存路径
        /// </summary>
        public static string Temp_Path = System.IO.Path.GetTempPath();

        /// <summary>
        /// 当前运行缓存路径
        /// </summary>
        public static string Temp_APP_Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "{app}");

        /// <summary>
        /// 自动替换后需要回滚的文件目录
        /// </summary>
        public static string Backup_File_Directory = "backup_autoupdate_directory";

        /// <summary>
        /// 控制首次进入逻辑 主程序自动更新器的一半逻辑
        /// </summary>
        public static bool CURRENT_IS_TEMP = false;


        /// <summary>
        /// 控制首次进入逻辑 专用于控制主程序标题打印
        /// </summary>
        public static bool IS_ENABL_LOG = false;


        /// <summary>
        /// 专用于记录日志
        /// </summary>
        public static string Channel_Log = string.Empty;

        /// <summary>
        /// 专用于控制正式更新更新器启动
        /// </summary>
        public static bool Is_Updater = false;
    }
}
