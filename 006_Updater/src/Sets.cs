/*
 * Holds one process-wide pair of name lists, filled once from Setting entries. Current lazily
 * creates the single instance under a lock, and Init copies values of entries typed "ignore" under
 * parent key 00001 into IgnoreFiles and under 00002 into IgnoreDirectories.
 */
using System.Collections.Generic;
using System.Linq;

namespace Updater
{
    public class Sets
    {
        static readonly object _async_lock = new object();
        private Sets()
        {
            IgnoreFiles = new List<string>();
            IgnoreDirectories = new List<string>();
        }

        private static Sets sets;

        /// <summary>
        /// 单写模式
        /// </summary>
        public static Sets Current
        {
            get
            {
                if (sets == null)
                {
                    lock (_async_lock)
                    {
                        // Checked again inside the lock so two threads that both passed the first
                        // check still create only one instance.
                        if (sets == null)
                        {
                            sets = new Sets();
                        }
                    }
                }
                return sets;
            }
        }

        static readonly object _async_init = new object();
        private static bool _init = false;

        /// <summary>
        /// 初始化
        /// </summary>
        public void Init(List<Setting> lst)
        {
            if (_init)
            {
                return;
            }
            lock (_async_init)
            {
                if (_init)
                {
                    return;//排除等待的后续操作
                }

                // A null or empty list leaves both lists empty but still marks initialization
                // done, so later calls cannot fill them.
                if (lst != null && lst.Count > 0)
                {
                    IgnoreFiles = lst.Where(o => o.ParentKey == "00001" && o.DictType == "ignore").Select(o => o.Value).ToList();
                    IgnoreDirectories = lst.Where(o => o.ParentKey == "00002" && o.DictType == "ignore").Select(o => o.Value).ToList();
                }
                _init = !_init;
            }
        }

        public List<string> IgnoreFiles { get; set; }

        public List<string> IgnoreDirectories { get; set; }
    }
}
