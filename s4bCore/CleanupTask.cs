/*
 * Runs one background loop that, every SleepTimeMs, calls CyclicCleanup on each registered object.
 * Registration and the sweep share one lock, so an add waits for a running sweep to finish. Start
 * launches the loop, and the finalizer cancels it.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;


namespace s4bCore
{
  public class CleanupTask
  {
    private readonly List<ICyclicCleanup> objectsToCyclicCleanup = new List<ICyclicCleanup>();
    private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
    private Task cleanupTask;
    private readonly object lockObject = new object();

    /// <summary>
    /// The value is read at each pass, so a change takes effect on the next sleep.
    /// </summary>
    public int SleepTimeMs = 25;

    ~CleanupTask()
    {
      if (cleanupTask != null)
      {
        cancellationTokenSource.Cancel();
      }
    }

    public void AddObjectToCleanup(ICyclicCleanup cyclicCleanupObject)
    {
      lock (lockObject)
      {
        objectsToCyclicCleanup.Add(cyclicCleanupObject);
      }

    }

    public void Start()
    {
      cleanupTask = Task.Run(() =>
      {
        while (!cancellationTokenSource.IsCancellationRequested)
        {
          Thread.Sleep(SleepTimeMs);
          // The lock is held for the whole sweep, so one slow CyclicCleanup delays the others and
          // any registration.
          lock (lockObject)
          {
            foreach (ICyclicCleanup cyclicCleanupObject in objectsToCyclicCleanup)
            {
              cyclicCleanupObject.CyclicCleanup();
            }
          }
        }
      });
    }
  }
}
