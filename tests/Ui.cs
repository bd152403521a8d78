using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The tests share the registry, the log folder and the server's port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrayApp.Tests
{
    /// <summary>
    /// Runs test bodies on one long-lived Windows Forms thread with a message loop, as the
    /// program's own Application.Run does, so controls, timers, awaits and modal dialogs behave
    /// as in the app. While a body runs, every message box is answered Yes (an OK box closes the
    /// same way) and its text is kept in Messages.
    /// </summary>
    public static class Ui
    {
        public static readonly List<string> Messages = new List<string>();

        private static readonly SynchronizationContext context = StartThread();

        private static SynchronizationContext StartThread()
        {
            var started = new TaskCompletionSource<SynchronizationContext>();
            var thread = new Thread(() =>
            {
                try
                {
                    var created = new WindowsFormsSynchronizationContext();
                    SynchronizationContext.SetSynchronizationContext(created);
                    started.SetResult(created);
                }
                catch (Exception ex)
                {
                    // Ends the tests with the reason, such as no display, instead of a hang.
                    started.SetException(ex);
                    return;
                }
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return started.Task.Result;
        }

        public static void Run(Func<Task> body)
        {
            var done = new TaskCompletionSource<bool>();
            context.Post(async _ =>
            {
                Messages.Clear();
                var answerer = new System.Windows.Forms.Timer { Interval = 50 };
                answerer.Tick += AnswerMessageBoxes;
                answerer.Start();
                try
                {
                    await body();
                    done.SetResult(true);
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
                finally
                {
                    answerer.Dispose();
                    // A failed test may leave a dialog open; the next test starts without it.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        form.Close();
                    }
                }
            }, null);
            if (!done.Task.Wait(TimeSpan.FromSeconds(90)))
            {
                throw new TimeoutException("The test body did not finish within 90 s.");
            }
            done.Task.GetAwaiter().GetResult();
        }

        private static void AnswerMessageBoxes(object sender, EventArgs e)
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                // Mono's message box keeps its text in this field.
                FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (text != null && form.Visible && form.DialogResult == DialogResult.None)
                {
                    Messages.Add((string)text.GetValue(form));
                    form.DialogResult = DialogResult.Yes;
                }
            }
        }

        /// <summary>Polls on the UI thread until the probe gives a value, for at most 20 s.</summary>
        public static async Task<T> WaitFor<T>(Func<T> probe) where T : class
        {
            for (int i = 0; i < 400; i++)
            {
                T value = probe();
                if (value != null)
                {
                    return value;
                }
                await Task.Delay(50);
            }
            throw new TimeoutException("Waited 20 s in vain.");
        }

        public static Task Until(Func<bool> condition)
        {
            return WaitFor(() => condition() ? "" : null);
        }

        /// <summary>
        /// Clicks as a user does: the click runs from the message loop, so that a dialog it opens
        /// (the code may reach ShowDialog before its first await yields) does not hold up the test.
        /// </summary>
        public static void Click(ToolStripItem item)
        {
            context.Post(_ => item.PerformClick(), null);
        }

        public static void Click(Control root, string text)
        {
            Button button = Find<Button>(root).Single(b => b.Text == text);
            context.Post(_ => button.PerformClick(), null);
        }

        public static IEnumerable<T> Find<T>(Control root) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T match)
                {
                    yield return match;
                }
                foreach (T inner in Find<T>(child))
                {
                    yield return inner;
                }
            }
        }
    }
}
