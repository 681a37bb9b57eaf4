using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ArchiveTools.Tests
{
    /// <summary>
    /// Runs program code on the one UI thread that all tests share (Mono binds the first UI
    /// thread's synchronization context for good), and answers the windows that the code opens:
    /// each step is tried on the topmost open form until it says it handled it, then the next
    /// step waits.
    /// </summary>
    internal static class Ui
    {
        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        static Ui()
        {
            Thread thread = new Thread(delegate() { foreach (Action action in work.GetConsumingEnumerable()) action(); });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static T Run<T>(Func<T> body, params Func<Form, bool>[] steps)
        {
            T result = default(T);
            Exception error = null;
            Queue<Func<Form, bool>> queue = new Queue<Func<Form, bool>>(steps);
            ManualResetEventSlim done = new ManualResetEventSlim();
            work.Add(delegate
            {
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += delegate
                {
                    Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                    if (queue.Count > 0 && top != null && queue.Peek()(top)) queue.Dequeue();
                };
                timer.Start();
                // Application.Run leaves the thread without the context that awaits resume on.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                try { result = body(); }
                catch (Exception ex) { error = ex; }
                timer.Dispose();
                done.Set();
            });
            Assert.True(done.Wait(90000), "the program did not finish; open: " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.Text)));
            if (error != null) throw new Exception("the program threw: " + error, error);
            Assert.True(queue.Count == 0, queue.Count + " step(s) never found their window");
            return result;
        }

        /// <summary>Fills the form's text boxes, in order, then clicks the button with the given text.</summary>
        public static Func<Form, bool> Answer<T>(string button, params string[] texts) where T : Form
        {
            return delegate(Form form)
            {
                if (!(form is T)) return false;
                List<TextBox> boxes = All<TextBox>(form).ToList();
                for (int i = 0; i < texts.Length; i++) boxes[i].Text = texts[i];
                Press(form, button);
                return true;
            };
        }

        /// <summary>
        /// Clicks the button once the timer's tick has returned, so that a window the click
        /// opens is answered by the next step.
        /// </summary>
        private static void Press(Form form, string button)
        {
            Button target = All<Button>(form).First(b => b.Text == button);
            form.BeginInvoke((Action)delegate { target.PerformClick(); });
        }

        /// <summary>Clicks a button of a message box, and keeps its text in the list given.</summary>
        public static Func<Form, bool> Message(string button, List<string> seen = null)
        {
            return delegate(Form form)
            {
                if (!form.GetType().FullName.Contains("MessageBox")) return false;
                // Mono's message box keeps its text in fields, not in labels.
                FieldInfo[] fields = form.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance);
                if (seen != null) seen.Add(string.Join(" ", fields.Select(f => f.GetValue(form) as string)) + " " + form.Text);
                Press(form, button);
                return true;
            };
        }

        /// <summary>Runs an action on a form of the given type, then closes it.</summary>
        public static Func<Form, bool> Inspect<T>(Action<T> action) where T : Form
        {
            return delegate(Form form)
            {
                if (!(form is T)) return false;
                action((T)form);
                form.Close();
                return true;
            };
        }

        public static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T) yield return (T)child;
                foreach (T inner in All<T>(child)) yield return inner;
            }
        }

        /// <summary>Pumps the UI thread's messages until the condition holds.</summary>
        public static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < 30, "timed out waiting");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static void Click(MainForm form, string kind)
        {
            Field<ToolStrip>(form, "toolbar").Items[kind].PerformClick();
        }

        public static void DoubleClick(Control control)
        {
            typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
        }
    }

    /// <summary>A fresh folder for each test, with archives made by the 7-Zip the engine runs.</summary>
    public class Scratch : IDisposable
    {
        public readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wvtest-" + Guid.NewGuid().ToString("N"))).FullName;

        public string File(string name, string text)
        {
            string path = Path.Combine(Dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Makes an archive of the named sources (relative to Dir) with 7-Zip's own switches.</summary>
        public string Archive(string name, string switches, params string[] sources)
        {
            ProcessStartInfo psi = new ProcessStartInfo(new SevenZipRunner().ExecutablePath, "a -bso0 " + switches + " \"" + name + "\" " + string.Join(" ", sources.Select(s => "\"" + s + "\"")))
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardInput = true
            };
            using (Process process = Process.Start(psi))
            {
                process.StandardInput.Close();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            return Path.Combine(Dir, name);
        }

        /// <summary>A zip of docs/one.txt, docs/deep/two.md and top.txt.</summary>
        public string SampleZip(string name = "sample.zip", string switches = "")
        {
            File("docs/one.txt", "one");
            File("docs/deep/two.md", "two two");
            File("top.txt", "top");
            return Archive(name, switches, "docs", "top.txt");
        }

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
