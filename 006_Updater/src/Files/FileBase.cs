namespace Updater.Files
{
   /// <summary>
   /// Base for a file the updater can move, copy, delete, back up and restore.
   /// </summary>
   public abstract class FileBase
    {
        public FileBase(string name,string path, int size=0) {
            Name = name;
            Path = path;
            Size = size;
        }
        public string Path { get; set; }

        public int Size { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// 移动
        /// </summary>
        public abstract void Move(string desPath);
        /// <summary>
        /// 复制文件
        /// </summary>
        /// <param name="desPath"></param>
        public abstract void Copy(string desPath);

        /// <summary>
        /// 删除文件
        /// </summary>
        public abstract void Delete();

        /// <summary>
        /// 备份【源文件】到备份文件夹
        /// </summary>
        public abstract void Backup();
        /// <summary>
        /// 从备份文件中还原
        /// </summary>
        /// <param name="desPath"></param>
        public abstract void Restore(string desPath);
    }
}
