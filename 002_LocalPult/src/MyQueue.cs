using System;
using System.Collections.Generic;

namespace LocalPult
{
  /// <summary>
  /// Requests waiting to go to the device, first in first out. The window queues them and the
  /// writer thread takes them, so every member locks.
  /// </summary>
  public class MyQueue
  {
    private readonly Queue<FrameName_and_FileName_Struct> items = new Queue<FrameName_and_FileName_Struct>();
    private readonly Queue<int> times = new Queue<int>();
    private readonly object lockQueue = new object();

    /// <summary>
    /// False while a request taken by Get is in flight; set true again once its answer is shown
    /// or the request has failed.
    /// </summary>
    public bool CanSend = true;

    public string TekFileName = "";
    public string TekFrameName = "";

    public void Set(FrameName_and_FileName_Struct item)
    {
      lock (lockQueue)
      {
        items.Enqueue(item);
        times.Enqueue(Environment.TickCount & Int32.MaxValue);
      }
    }

    public int Count
    {
      get { lock (lockQueue) return items.Count; }
    }

    /// <summary>
    /// When the request at the head was queued, as Environment.TickCount &amp; Int32.MaxValue.
    /// </summary>
    public int CreationTime
    {
      get { lock (lockQueue) return times.Peek(); }
    }

    public FrameName_and_FileName_Struct Get()
    {
      lock (lockQueue)
      {
        times.Dequeue();
        FrameName_and_FileName_Struct item = items.Dequeue();
        TekFileName = item.FileName;
        TekFrameName = item.FrameName;
        CanSend = false;
        return item;
      }
    }
  }
}
