/*
 * Stops a pending scan task by calling the scanner's Cancel again every 100 ms until the task
 * finishes, then disposes it. A null task is ignored, and a task that has already finished is only
 * disposed. Any exception is swallowed, including the AggregateException that Wait throws for a
 * faulted task. A task ending 250 ms after the first call sees three Cancel calls.
 */
using System;
using System.Threading.Tasks;

namespace LandeTro
{
    public partial class PalmSecureServer
    {
        private void CancelTaskAndWait(Task t)
        {
            if (t == null)
            {
                return;
            }
            try
            {
                if (t.IsCompleted)
                {
                    /* 既に終わってる */
                    return;
                }

                /* Cancelできるまで */
                while (true)
                {
                    mPalmSecure.Cancel();

                    /* 完了までの待ち */
                    if (t.Wait(100))
                    {
                        break;
                    }
                    Console.WriteLine("Cancel retry!");
                }
                Console.WriteLine("Canceled");
            }
            catch (Exception)
            {
            }
            finally
            {
                t.Dispose();
            }
        }
    }
}
