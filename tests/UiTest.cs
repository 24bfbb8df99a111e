using System;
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
        public static void Run(Action<MainForm> body, Action beforeStart = null)
        {
            Exception failure = null;
            Thread thread = new Thread(delegate()
            {
                try
                {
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
                }
                catch (Exception ex) { failure = ex; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) throw new Exception(failure.ToString(), failure);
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
