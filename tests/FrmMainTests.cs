/*
 * Runs xUnit tests against FrmMain by writing the service's state as a word into a file in a
 * temporary SCM_DIR folder, which the ServiceController stub reads, and then watching the form's
 * tray icon and menu. Every test body is queued to one background STA thread, and the test thread
 * blocks until that body has run. Private controls and fields are read by reflection. Waits pump
 * the message loop so that the form's timer ticks and message boxes can run, and a failure is
 * rethrown on the test thread.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Wallboard.Service.Controller.Properties;
using Xunit;

namespace Wallboard.Service.Controller.Tests
{
    public class FrmMainTests
    {
        /// <summary>
        /// The folder is what SCM_DIR points to, and the file name is the service name the stub
        /// looks up, so writing "Running" here makes the service appear to be running.
        /// </summary>
        private static readonly string s_service = Path.Combine(Path.GetTempPath(), "Wallboard.Tests", "Wallboard.Service");
        // FrmMain keeps its mutex in a static field, so every form is loaded on this one thread.
        private static readonly BlockingCollection<Action> s_ui = new BlockingCollection<Action>();

        /// <summary>
        /// This must run before any FrmMain exists, because the stub reads SCM_DIR when it is
        /// constructed. The worker thread takes queued actions one at a time for the life of the
        /// process, and IsBackground stops it from keeping the test host alive.
        /// </summary>
        static FrmMainTests()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(s_service));
            Environment.SetEnvironmentVariable("SCM_DIR", Path.GetDirectoryName(s_service));
            Thread thread = new Thread(() => { foreach (Action action in s_ui.GetConsumingEnumerable()) action(); });
            // Windows Forms and its modal message boxes need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        [Fact]
        public void StartShowsNotFoundForAnUnknownService()
        {
            // With a null state the file is deleted, so the stub's Refresh throws "not found".
            WithForm(null, form => AssertShows(form, Resources.icoServiceNotFound, "Not Found"));
        }

        [Fact]
        public void StartExitsWhenAConfigKeyIsMissing()
        {
            string config = typeof(FrmMain).Assembly.Location + ".config";
            string shipped = File.ReadAllText(config);
            // Renaming the quoted key makes it look absent to the form, while the rest of the
            // shipped file stays the same.
            File.WriteAllText(config, shipped.Replace("\"ServiceName\"", "\"Other\""));
            try
            {
                // Load ends the program, so the form is gone before it can be shown.
                OnUi(() => Assert.Throws<ObjectDisposedException>(() => new FrmMain().Show()));
            }
            finally
            {
                // The config is restored even when the assertion fails; otherwise every later form
                // would load the broken config.
                File.WriteAllText(config, shipped);
            }
        }

        [Fact]
        public void StatusFollowsTheServiceOnEveryTick()
        {
            WithForm("Running", form =>
            {
                AssertShows(form, Resources.icoServiceIsRunning, "Running");
                File.WriteAllText(s_service, "Stopped");
                AssertShows(form, Resources.icoServiceIsStopped, "Stopped");
                File.WriteAllText(s_service, "StopPending");
                // StopPending is expected to count as paused: both the icon and the text change to
                // "Paused".
                AssertShows(form, Resources.icoServiceIsPaused, "Paused");
            });
        }

        [Fact]
        public void MenuOffersOnlyTheActionThatFitsTheState()
        {
            WithForm("Stopped", form =>
            {
                ToolStripMenuItem start = Field<ToolStripMenuItem>(form, "contextMenuStart");
                ToolStripMenuItem stop = Field<ToolStripMenuItem>(form, "contextMenuStop");
                // The enabled states are checked only after opening the menu, so the form is
                // expected to update them when the menu opens.
                OpenMenu(form);
                Assert.Equal(new[] { true, false }, new[] { start.Enabled, stop.Enabled });
                File.WriteAllText(s_service, "Running");
                OpenMenu(form);
                Assert.Equal(new[] { false, true }, new[] { start.Enabled, stop.Enabled });
                // With the file gone, Refresh throws, and the test expects both items to be
                // disabled and the not-found icon to be shown.
                File.Delete(s_service);
                OpenMenu(form);
                Assert.Equal(new[] { false, false }, new[] { start.Enabled, stop.Enabled });
                Assert.Equal(Pixel(Resources.icoServiceNotFound), Pixel(Field<NotifyIcon>(form, "notifyIcon").Icon));
            });
        }

        [Fact]
        public void StartServiceStartsAStoppedService()
        {
            WithForm("Stopped", form =>
            {
                OpenMenu(form);
                Click(form, "contextMenuStart");
                // The stub writes the exact text of the new state with no newline, so an exact
                // comparison works.
                Assert.Equal("Running", File.ReadAllText(s_service));
            });
        }

        [Fact]
        public void StopServiceAsksAndStopsOnlyOnYes()
        {
            WithForm("Running", form =>
            {
                OpenMenu(form);
                // Answering No must leave the file at "Running". The text and default button are
                // private fields of the box form; Button2 means No has the focus.
                Form box = Answer("No", () => Click(form, "contextMenuStop"));
                Assert.Equal("This will stop the Wallboard.Service for Cisco CTIOS.\nAre you sure?", Field<string>(box, "msgbox_text"));
                Assert.Equal(MessageBoxDefaultButton.Button2, Field<MessageBoxDefaultButton>(box, "msgbox_default"));
                Assert.Equal("Running", File.ReadAllText(s_service));
                Answer("Yes", () => Click(form, "contextMenuStop"));
                Assert.Equal("Stopped", File.ReadAllText(s_service));
            });
        }

        [Fact]
        public void LaunchAdminStartsTheAdminProgram()
        {
            // Started at logon, the program runs from another folder than its own, where the build
            // puts Wallboard.Admin.exe.
            Environment.CurrentDirectory = Path.GetTempPath();
            WithForm("Running", form =>
            {
                Click(form, "contextMenuAdmin");
                Process admin = null;
                // Until returns after five seconds even when no match is found; the NotNull
                // assertion then reports the failure.
                Until(() => (admin = Process.GetProcesses().FirstOrDefault(p => CommandLine(p).Contains("Wallboard.Admin.exe"))) != null);
                Assert.NotNull(admin);
                // Killing the process keeps the admin window from outliving the test.
                admin.Kill();
            });
        }

        [Fact]
        public void AboutShowsProductAndVersion()
        {
            WithForm("Running", form =>
            {
                Form box = Answer("OK", () => Click(form, "contextMenuAbout"));
                Assert.Equal("About Wallboard", box.Text);
                Assert.Equal("Wallboard.Service.Controller\nVersion 1.0.0", Field<string>(box, "msgbox_text"));
                Assert.False(form.IsDisposed);
            });
        }

        [Fact]
        public void ExitClosesTheFormAndRemovesTheTrayIcon()
        {
            WithForm("Running", form =>
            {
                NotifyIcon notifyIcon = Field<NotifyIcon>(form, "notifyIcon");
                Click(form, "contextMenuExit");
                // The test expects Exit to dispose the form, hide the icon and clear both fields,
                // not just close a window.
                Assert.True(form.IsDisposed);
                Assert.False(notifyIcon.Visible);
                Assert.Null(Field<object>(form, "m_timer"));
                Assert.Null(Field<object>(form, "m_controller"));
            });
        }

        // Registers the service in the given state (none when null), then loads a FrmMain as Program does.
        private static void WithForm(string state, Action<FrmMain> test)
        {
            OnUi(() =>
            {
                // The state is written before the form is built, so the form's first read already
                // sees it.
                if (state == null) File.Delete(s_service); else File.WriteAllText(s_service, state);
                FrmMain form = new FrmMain();
                try
                {
                    form.Show();
                    test(form);
                }
                finally
                {
                    // Exit and a failed Load can leave the form disposed already, and closing it
                    // again would throw.
                    if (!form.IsDisposed) form.Close();
                }
            });
        }

        private static void OnUi(Action action)
        {
            // The failure is captured so it can be rethrown on the test thread with its original
            // stack trace.
            ExceptionDispatchInfo failure = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                s_ui.Add(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        failure = ExceptionDispatchInfo.Capture(e);
                    }
                    // Drains what the test left, such as the quit message that Application.Exit posts.
                    Application.DoEvents();
                    done.Set();
                });
                // This blocks the xUnit thread until the worker has run the action and drained its
                // messages, so tests never overlap on the form's static state.
                done.Wait();
            }
            if (failure != null) failure.Throw();
        }

        // Pumps messages, so that timer ticks run, until the condition holds or five seconds pass.
        private static void Until(Func<bool> condition)
        {
            // The condition is checked before each pump, so one that already holds costs no wait.
            // With 10 ms sleeps the loop runs at most about 500 times, and on timeout it returns
            // without throwing.
            for (Stopwatch watch = Stopwatch.StartNew(); !condition() && watch.ElapsedMilliseconds < 5000; Thread.Sleep(10))
            {
                Application.DoEvents();
            }
        }

        private static void AssertShows(FrmMain form, Icon icon, string status)
        {
            NotifyIcon notifyIcon = Field<NotifyIcon>(form, "notifyIcon");
            string text = String.Format("Wallboard.Service for Cisco CTIOS: {0}", status);
            Until(() => notifyIcon.Text == text);
            // The assertion is repeated after the wait so that a timeout reports the actual text.
            Assert.Equal(text, notifyIcon.Text);
            Assert.Equal(Pixel(icon), Pixel(notifyIcon.Icon));
        }

        // Each state's icon is one flat colour.
        private static int Pixel(Icon icon)
        {
            // Only one pixel's ARGB value is compared, so two icons with the same colour at that
            // point count as equal.
            return icon.ToBitmap().GetPixel(8, 8).ToArgb();
        }

        private static void OpenMenu(FrmMain form)
        {
            ContextMenuStrip menu = Field<ContextMenuStrip>(form, "contextMenu");
            // Showing the menu raises its opening events; closing it straight away leaves nothing
            // on screen.
            menu.Show();
            menu.Close();
        }

        private static void Click(FrmMain form, string item)
        {
            // PerformClick runs the item's Click handler on this thread and returns only when the
            // handler does.
            Field<ToolStripMenuItem>(form, item).PerformClick();
        }

        // Clicks the named button of the message box that the action opens, and returns the box.
        private static Form Answer(string button, Action action)
        {
            Form box = null;
            // MessageBox.Show blocks in its own modal loop, but that loop still pumps this timer,
            // so every 100 ms the tick looks for any open form other than FrmMain and clicks the
            // button whose text matches.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is FrmMain));
                    if (box != null)
                    {
                        timer.Stop();
                        box.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
                    }
                };
                timer.Start();
                // The timer has to be started before the action, because the action returns only
                // after the box is closed.
                action();
            }
            // If the action opened no box, box stays null and the test fails here.
            Assert.NotNull(box);
            return box;
        }

        private static string CommandLine(Process process)
        {
            try
            {
                // This reads the command line from /proc, where arguments are separated by NUL
                // bytes; Contains still finds the program name. A process that exits between
                // listing and reading raises an IOException, and it then counts as having an empty
                // command line.
                return File.ReadAllText(String.Format("/proc/{0}/cmdline", process.Id));
            }
            catch (IOException)
            {
                return "";
            }
        }

        private static T Field<T>(object target, string name)
        {
            // GetField returns null for a name that does not exist, so a misspelt field fails with
            // a NullReferenceException and not an assertion.
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }
    }
}
