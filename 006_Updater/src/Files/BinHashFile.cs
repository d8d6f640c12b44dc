/*
 * A file found under the update root, carrying its hash and relative path, with file operations
 * for backing it up before an update and restoring it afterwards. Backup moves the file into
 * CommonConst.Backup_File_Path under its RelativePath, and Restore copies from this object's Path
 * to a target.
 */
namespace Updater.Files
{
    public class BinHashFile : FileBase
    {
        public BinHashFile(string name, string path, string hash, int size = 0) : base(name, path, size)
        {
            Hash = hash;


        }

        public string Hash { get; set; }

        /// <summary>
        /// 相对文件的路径
        /// </summary>
        public string RelativePath { get; set; }

        /// <summary>
        /// 更新前备份文件
        /// </summary>
        public override void Backup()
        {
            // RelativePath must be set before this runs; with it, a file whose relative path is
            // bin\a.dll goes to bin\a.dll inside the backup folder.
            var backup_path = System.IO.Path.Combine(CommonConst.Backup_File_Path, this.RelativePath);
            if (System.IO.File.Exists(backup_path))
            {
                System.IO.File.Delete(backup_path);
            }
            this.Move(backup_path);

        }

        public override void Copy(string desPath = "")
        {

        }

        public override string ToString()
        {

            return "    name   " + this.Name + "      path        " + this.Path;

        }

        public override void Delete()
        {
            System.IO.File.Delete(Path);
        }

        /// <summary>
        /// Overwrites any existing target and creates its folder first. Path still names the old
        /// location afterwards, and the debug entry is written only when CommonConst.IS_ENABL_LOG
        /// is on.
        /// </summary>
        public override void Move(string desPath)
        {
            if (System.IO.File.Exists(desPath))
            {
                System.IO.File.Delete(desPath);
            }
            var des_dir = System.IO.Path.GetDirectoryName(desPath);
            if (!System.IO.Directory.Exists(des_dir))
            {
                System.IO.Directory.CreateDirectory(des_dir);
            }
            if (CommonConst.IS_ENABL_LOG)
            {
                Logging.LogQueue.CurrentLogQueue.Enqueue(new Logging.LogMsg("备份文件 源路径" + this.Path + "  目标路径 " + desPath + "  ", Logging.LogType.Debug));
            }

            System.IO.File.Move(Path, desPath);
        }

        /// <summary>
        /// 从备份文件中还原
        /// </summary>
        /// <param name="desPath"></param>
        public override void Restore(string desPath)
        {
            // Copies with overwrite instead of moving, so the source file stays where it is.
            if (System.IO.File.Exists(desPath))
            {
                System.IO.File.Delete(desPath);
            }
            var des_dir = System.IO.Path.GetDirectoryName(desPath);
            if (!System.IO.Directory.Exists(des_dir))
            {
                System.IO.Directory.CreateDirectory(des_dir);
            }
            System.IO.File.Copy(Path, desPath, true);
        }
    }
}
