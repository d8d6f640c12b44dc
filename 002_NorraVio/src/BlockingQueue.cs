/*
 * Bounded producer-consumer queue guarded by Monitor on the inner Queue. Enqueue blocks while
 * Count is at the size limit and TryDequeue blocks while the queue is empty. After Close,
 * TryDequeue still drains what is left and then returns false.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace NorraVio
{
 internal class BlockingQueue<T>
 {
  public BlockingQueue(int size = 100)
  {
   _size = size;
  }

  public void Enqueue(T item)
  {
   lock (_queue)
   {
    while (_queue.Count >= _size)
    {
     Monitor.Wait(_queue);
    }

    _queue.Enqueue(item);
    Console.Error.WriteLine("Queue Length: " + _queue.Count);

    // Pulsing only on the step from 0 to 1 is enough, because consumers wait only while the queue
    // is empty.
    if (_queue.Count == 1)
    {
     // wake up any blocked dequeue
     Monitor.PulseAll(_queue);
    }
   }
  }

  public bool TryDequeue(out T item)
  {
   lock (_queue)
   {
    while (_queue.Count == 0)
    {
     if (_closing)
     {
      item = default(T);
      return false;
     }

     Monitor.Wait(_queue);
    }

    item = _queue.Dequeue();
    if (_queue.Count == _size - 1)
    {
     // wake up any blocked enqueue
     Monitor.PulseAll(_queue);
    }
    return true;
   }
  }

  public void Close()
  {
   lock (_queue)
   {
    _closing = true;
    Monitor.PulseAll(_queue);
   }
  }

  private readonly int _size;
  private readonly Queue<T> _queue = new Queue<T>();
  private bool _closing;
 }
}
