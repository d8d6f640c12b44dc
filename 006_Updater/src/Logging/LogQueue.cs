/*
 * Process-wide logging entry point: CurrentLogQueue lazily builds a single LogQueue that owns one
 * Log writer. Enqueue passes each message straight to that writer according to its LogType, so the
 * write happens on the caller's thread. Start holds a loop that drains _concurrentQueue on a
 * background task, and Count reports that queue's length.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Updater.Logging
{
    public class LogQueue
    {
        ConcurrentQueue<LogMsg> _concurrentQueue;
        private static readonly object _asyncLog = new object();
        private static LogQueue _logQueue;
        private ILog _log;

        LogQueue()
        {
            _log = new Log();
            _concurrentQueue = new ConcurrentQueue<LogMsg>();
        }

        public int Count => _concurrentQueue.Count;
        public static LogQueue CurrentLogQueue
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the instance exists,
                // and the inner check stops two threads that both saw null from each creating one.
                if (_logQueue == null)
                {
                    lock (_asyncLog)
                    {
                        if (_logQueue == null)
                        {
                            _logQueue = new LogQueue();
                        }
                    }
                }

                return _logQueue;
            }
        }

        public void Enqueue(LogMsg logMsg)
        {
            // Null messages are ignored, and a LogType outside the three cases writes nothing.
            if (logMsg != null)
            {
                switch (logMsg.LogType)
                {
                    case LogType.Error:
                        _log.Error(logMsg);
                        break;
                    case LogType.Info:
                        _log.Info(logMsg);
                        break;
                    case LogType.Debug:
                        _log.Debug(logMsg);
                        break;
                }
            }
        }

        private void Start()
        {
            Task.Factory.StartNew(() =>
              {
                  while (true)
                  {

                      // When the queue is empty, the loop sleeps a second before checking again
                      // instead of spinning.
                      if (_concurrentQueue.Count > 0)
                      {
                          try
                          {
                              _concurrentQueue.TryDequeue(out LogMsg logMsg);
                              if (logMsg != null)
                              {
                                  switch (logMsg.LogType)
                                  {
                                      case LogType.Error:
                                          _log.Error(logMsg);
                                          break;
                                      case LogType.Info:
                                          _log.Info(logMsg);
                                          break;
                                      case LogType.Debug:
                                          _log.Debug(logMsg);
                                          break;
                                  }
                              }

                          }
                          catch (Exception ex)
                          {
                              // An error while writing is shown in a message box, and the loop
                              // then goes on with the next message.
                              System.Windows.Forms.MessageBox.Show(ex.Message);
                              continue;
                          }
                      }
                      else
                      {
                          Thread.Sleep(1000);
                      }
                  }
              });
        }

    }
}
