using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Message boxes are shared by the whole process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorlaVo.Tests
{
    /// <summary>
    /// Closes the message box that the code under test shows and tells what it showed.
    /// </summary>
    static class Box
    {
        /// <summary>
        /// Waits for the open message box, closes it from its own thread and returns "caption: text".
        /// Mono's message box keeps its text in the field msgbox_text.
        /// </summary>
        public static string Take()
        {
            Form box = null;
            Assert.True(SpinWait.SpinUntil(() => Application.OpenForms.Count > 0
                && (box = Application.OpenForms[0]).IsHandleCreated && box.Visible, 10000), "no message box");
            string shown = box.Text + ": "
                + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            box.Invoke(new Action(box.Close));
            Assert.True(SpinWait.SpinUntil(() => Application.OpenForms.Count == 0, 5000));
            return shown;
        }

        /// <summary>
        /// Runs a call that shows a box on a thread of its own, as the box blocks it until closed.
        /// </summary>
        public static string From(Action call)
        {
            Thread thread = new Thread(() => call()) { IsBackground = true };
            thread.Start();
            string shown = Take();
            Assert.True(thread.Join(5000));
            return shown;
        }
    }
}
