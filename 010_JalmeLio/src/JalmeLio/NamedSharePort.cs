/*
 * Shares one port number between processes through a named 32-byte memory-mapped file guarded by a
 * named mutex. The setter writes the port OR-ed with a marker in the upper 16 bits. The getter
 * accepts a stored value only when that marker is present. For example, setting 8080 (0x1F90)
 * stores 0x5A5A1F90, and a later read masks it back to 0x1F90. An all-zero, never-written map
 * fails the marker test, so the getter returns the last known value, which starts at the default.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace JalmeLio
{
    /// <summary>
    /// 提供一个可以保存在MemoryMaps中的可写端口地址
    /// </summary>
    class NamedSharePort : IDisposable
    {
        /// <summary>
        /// 头部MASK，用于在读端判断是否保存了有效数据
        /// </summary>
        const int MASK = 0x5A5A0000;
        /// <summary>
        /// 保存端口地址的MemoryMap名称
        /// </summary>
        const string SHARE_MM_NAME = "ELTAREN_FIREFOX_PORT";
        /// <summary>
        /// MemoryMap的互斥锁
        /// </summary>
        const string SHARE_MM_MTX_NAME = "ELTAREN_FIREFOX_PORT_MUTEX";
        /// <summary>
        /// MemoryMaps容量
        /// </summary>
        const int CAPACITY = 32;
        /// <summary>
        /// 默认的端口值
        /// </summary>
        const int DEFAULT_PORT = 0x25A2;

        /// <summary>
        /// Process-wide single instance; constructing it opens or creates the shared map and mutex.
        /// </summary>
        public static readonly NamedSharePort Instance = new NamedSharePort();


        private MemoryMappedFile _mmf;
        private System.Threading.Mutex _mutex;
        private int _port;
        private bool _isDisposed;

        private NamedSharePort()
        {
            // The first process creates the map and later processes attach to the same named
            // region.
            _mmf = MemoryMappedFile.CreateOrOpen(SHARE_MM_NAME, CAPACITY);
            if (!System.Threading.Mutex.TryOpenExisting(SHARE_MM_MTX_NAME, out _mutex))
            {
                bool createdNew;
                // Created as initially owned and released at once so no thread keeps holding it;
                // createdNew is not checked.
                _mutex = new System.Threading.Mutex(true, SHARE_MM_MTX_NAME, out createdNew);
                _mutex.ReleaseMutex();
            }

            _port = DEFAULT_PORT;
        }

        /// <summary>
        /// 设置或获取端口地址，此地址会保存到内存中供数据端读取
        /// </summary>
        public int Port
        {
            get
            {
                // The mutex keeps a read from overlapping another process's write of the four
                // bytes.
                _mutex.WaitOne();
                using (MemoryMappedViewStream sharedMmvs = _mmf.CreateViewStream(0, CAPACITY))
                {
                    BinaryReader br = new BinaryReader(sharedMmvs);
                    int portValue = br.ReadInt32();
                    // Only the upper 16 bits are tested, so only the low 16 bits of a stored port
                    // survive a round trip.
                    if ((portValue & MASK) == MASK)
                    {
                        _port = portValue & 0xFFFF;
                    }
                }
                _mutex.ReleaseMutex();
                // Returns the cached value, which is unchanged when the stored bytes lacked the
                // marker.
                return _port;
            }

            set
            {
                // Cached before the write, so this process reads back its own value even if the
                // shared read later fails the marker test.
                _port = value;
                _mutex.WaitOne();
                // The writer starts at offset 0, the same position the getter reads from.
                using (MemoryMappedViewStream sharedMmvs = _mmf.CreateViewStream())
                {
                    BinaryWriter bw = new BinaryWriter(sharedMmvs);
                    bw.Write(_port | MASK);
                }
                _mutex.ReleaseMutex();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose releases the mutex and the map; the finalizer path only sets
        /// the flag.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    _mutex.Dispose();
                    _mmf.Dispose();
                }

                _isDisposed = true;
            }
        }

        ~NamedSharePort()
        {
            Dispose(false);
        }
    }
}
