using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TrayApp.Tests
{
    /// <summary>
    /// Runs test bodies on one long-lived Windows Forms thread with a message loop, as the
    /// program's own Application.Run does, so controls, timers and awaits behave as in the app.
    /// </summary>
    public static class Ui
    {
        private static readonly SynchronizationContext context;

        static Ui()
        {
            var ready = new ManualResetEventSlim();
            SynchronizationContext created = null;
            var thread = new Thread(() =>
            {
                created = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(created);
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            context = created;
        }

        public static void Run(Func<Task> body)
        {
            var done = new TaskCompletionSource<bool>();
            context.Post(async _ =>
            {
                try
                {
                    await body();
                    done.SetResult(true);
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            }, null);
            if (!done.Task.Wait(TimeSpan.FromSeconds(90)))
            {
                throw new TimeoutException("The test body did not finish within 90 s.");
            }
            done.Task.GetAwaiter().GetResult();
        }
    }
}
