/*
 * Shares one TCP port number across processes through a small named memory-mapped region, with a
 * named mutex serializing access. The lazily created singleton opens or creates both objects.
 * Reading Port takes the mutex and accepts the stored int only if it carries the mask bits;
 * otherwise it keeps the current value. Writing Port stores the value ORed with the mask, so later
 * readers recognize it.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace NorraVio.Ports
{
    class ChromeSharePort
    {
  // Mask to identify validity of value
  private const int MASK = 0x5A5A0000; //1515847680
  // Share memory name
  private const string SHARE_MM_NAME = "ELTAREN_CHROME_PORT";
  // Named mutex name to handle multiple process R/W lock
  private const string SHARE_MM_MTX_NAME = "ELTAREN_CHROME_PORT_MUTEX";
  // Share memory volumn
  private const int CAPACITY = 32;
  // Default port number
  private const int DEFAULT_PORT = 9633;
  private static object singleLock = new object();

  private System.IO.MemoryMappedFiles.MemoryMappedFile _mmf;
  private System.Threading.Mutex _mutex;
  private int _port;
  /// <summary>
  /// Holds the last port seen or set. It starts at DEFAULT_PORT and is what Port returns when the
  /// memory holds no masked value.
  /// </summary>
  private static ChromeSharePort _instance = null;

  public static ChromeSharePort Instance
  {
   get
   {
    // Double-checked locking: the outer test skips the lock once the instance exists, and the
    // inner test keeps two racing threads from both constructing it.
    if (_instance == null)
    {
     lock (singleLock)
     {
      if (_instance == null)
      {
       _instance = new ChromeSharePort();
      }
     }
    }
    return _instance;
   }
  }

  private ChromeSharePort()
  {
   _mmf = MemoryMappedFile.CreateOrOpen(SHARE_MM_NAME, CAPACITY);
   // When no process has created the mutex yet, it is created owned and released at once, leaving
   // it free for the first WaitOne.
   if (!Mutex.TryOpenExisting(SHARE_MM_MTX_NAME, out _mutex))
   {
    bool createdNew;
    this._mutex = new Mutex(true, SHARE_MM_MTX_NAME, out createdNew);
    this._mutex.ReleaseMutex();
   }
   this._port = DEFAULT_PORT;
  }

  public int Port
  {
   get
   {
    this._mutex.WaitOne();
    using (MemoryMappedViewStream stream = _mmf.CreateViewStream(0L, CAPACITY))
    {
     BinaryReader reader = new BinaryReader(stream);
     int stored = reader.ReadInt32();
     // Example: a stored 0x5A5A25A1 has both mask bytes set, so the low 16 bits give 9633. A value
     // without them leaves _port unchanged.
     if ((stored & MASK) == MASK)
     {
      _port = stored & 0x0000FFFF;
     }
    }
    this._mutex.ReleaseMutex();
    return this._port;
   }
   set
   {
    this._port = value;
    this._mutex.WaitOne();
    using (MemoryMappedViewStream stream = _mmf.CreateViewStream())
    {
     BinaryWriter writer = new BinaryWriter(stream);
     // Port 9633 (0x25A1) is stored as 0x5A5A25A1 in the first four bytes.
     writer.Write(this._port | MASK);
    }
    this._mutex.ReleaseMutex();
   }
  }

  #region Dispose Pattern (CA1063)
  private bool _isDisposed;
  // Implement IDisposable.
  // Do not make this method virtual.
  // A derived class should not be able to override this method.
  public void Dispose()
  {
   Dispose(true);
   // This object will be cleaned up by the Dispose method.
   // Therefore, you should call GC.SupressFinalize to
   // take this object off the finalization queue
   // and prevent finalization code for this object
   // from executing a second time.
   GC.SuppressFinalize(this);
  }

  // Dispose(bool disposing) executes in two distinct scenarios.
  // If disposing equals true, the method has been called directly
  // or indirectly by a user's code. Managed and unmanaged resources
  // can be disposed.
  // If disposing equals false, the method has been called by the
  // runtime from inside the finalizer and you should not reference
  // other objects. Only unmanaged resources can be disposed.
  private void Dispose(bool disposing)
  {
   // Check to see if Dispose has already been called.
   if (!_isDisposed)
   {
    // If disposing equals true, dispose all managed
    // and unmanaged resources.
    if (disposing)
    {
     // Dispose managed resources.
     _mutex.Dispose();
     _mmf.Dispose();
    }
    _isDisposed = true;
   }
  }

  // Use C# destructor syntax for finalization code.
  // This destructor will run only
  // if the Dispose method does not get called.
  // It gives your base class the opportunity to finalize.
  // Do not provide destructors in types derived from this class.
  ~ChromeSharePort()
  {
   // Do not re-create Dispose clean-up code here.
   // Calling Dispose(false) is optimal in terms of
   // readability and maintainability.
   Dispose(false);
  }
  #endregion
    }
}
