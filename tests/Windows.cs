using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Message boxes and dialogs are shared by the whole process, so one test runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Answers the windows that the code under test opens, as the user would.
    /// </summary>
    static class Windows
    {
        /// <summary>
        /// Runs action; each window it opens is handed to answer on the window's own thread (by
        /// default it is closed). Returns each window's text: a message box's message, else its title.
        /// </summary>
        public static List<string> Answer(Action action, Action<Form> answer = null)
        {
            var seen = new List<string>();
            var handled = new HashSet<Form>();
            bool done = false;
            var watcher = new Thread(() =>
            {
                while (!Volatile.Read(ref done))
                {
                    Form[] forms;
                    try { forms = Application.OpenForms.Cast<Form>().ToArray(); }
                    catch (InvalidOperationException) { continue; }
                    foreach (Form form in forms.Where(f => f.Visible && f.IsHandleCreated && handled.Add(f)))
                    {
                        FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                        form.Invoke((Action)(() =>
                        {
                            seen.Add(text == null ? form.Text : (string)text.GetValue(form));
                            (answer ?? (f => f.Close()))(form);
                        }));
                    }
                    Thread.Sleep(50);
                }
            });
            watcher.Start();
            try { action(); }
            finally { Volatile.Write(ref done, true); watcher.Join(); }
            return seen;
        }
    }
}
