using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The dialogs and the readers share one thread per test; tests don't run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataSetLoading.Tests
{
    internal static class Dialogs
    {
        /// <summary>
        /// Answers the first form of type T that a reader shows modally on this thread: the timer
        /// ticks inside the dialog's own message loop.
        /// </summary>
        public static Timer Answer<T>(Action<T> answer) where T : Form
        {
            Timer timer = new Timer();
            timer.Interval = 50;
            timer.Tick += (sender, e) =>
            {
                T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form != null)
                {
                    timer.Stop();
                    answer(form);
                    ((Button)form.AcceptButton).PerformClick();
                }
            };
            timer.Start();
            return (timer);
        }

        public static string TempDir()
        {
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dsl-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            return (dir);
        }
    }
}
