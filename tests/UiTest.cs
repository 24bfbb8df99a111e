using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NR2003SeasonBuilder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NR2003SeasonBuilder.Tests
{
    /// <summary>
    /// Runs a test body against the real main window on an STA thread with a fresh Data folder,
    /// and reaches the form's private members by name.
    /// </summary>
    internal static class UiTest
    {
        // Every test runs on this one STA thread: Mono binds the Windows Forms message context,
        // and with it timers and await continuations, to the first thread that makes one.
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
        private static bool stuck;

        /// <summary>
        /// The repository's stubs/ (explorer.exe, notepad.exe stand-ins) go first on PATH, as in the
        /// README's start command; each call they record lands in this file.
        /// </summary>
        public static readonly string StubLog = Path.Combine(Path.GetTempPath(), "nrsg-stubs-" + Guid.NewGuid().ToString("N") + ".log");

        static UiTest()
        {
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(repo, "stubs"))) repo = Path.GetDirectoryName(repo.TrimEnd(Path.DirectorySeparatorChar));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(repo, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("NRSG_STUB_LOG", StubLog);
            // Mono's file dialogs open in the last folder used, else in Desktop; where neither
            // exists a typed full path is refused and the dialog stays open.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            Thread thread = new Thread(delegate() { foreach (Action action in Work.GetConsumingEnumerable()) action(); });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action<MainForm> body, Action beforeStart = null)
        {
            Exception failure = null;
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                Work.Add(delegate()
                {
                    try
                    {
                        File.Delete(StubLog);
                        string data = PortableDataStore.DataDirectory;
                        if (Directory.Exists(data)) Directory.Delete(data, true);
                        PortableDataStore.EnsureInitialized();
                        if (beforeStart != null) beforeStart();
                        using (MainForm form = new MainForm())
                        {
                            form.Show();
                            Application.DoEvents();
                            body(form);
                            form.Close();
                        }
                        // A window a test left open would otherwise stay in Application.OpenForms
                        // and be taken for the next test's dialog.
                        foreach (Form leftover in Application.OpenForms.Cast<Form>().ToList()) leftover.Dispose();
                    }
                    catch (Exception ex) { failure = ex; }
                    finally { done.Set(); }
                });
                // A window left waiting (an unanswered dialog) fails the run instead of hanging it;
                // later tests cannot use the blocked thread, so they fail at once.
                if (stuck || !done.WaitOne(TimeSpan.FromMinutes(2)))
                {
                    stuck = true;
                    throw new TimeoutException("The test's window did not finish within 2 minutes.");
                }
            }
            if (failure != null) throw new Exception(failure.ToString(), failure);
        }

        /// <summary>
        /// Pumps the message loop until the condition holds, failing after the timeout.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("Condition not reached in " + seconds + " s");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// The paths the stand-ins were asked to open during the current test, one per call.
        /// </summary>
        public static string[] StubCalls()
        {
            return File.Exists(StubLog) ? File.ReadAllLines(StubLog) : new string[0];
        }

        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static).GetValue(target);
        }

        public static object Call(object target, string name, params object[] args)
        {
            MethodInfo method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static)
                .First(m => m.Name == name && m.GetParameters().Length == args.Length);
            return method.Invoke(target, args);
        }
    }
}
