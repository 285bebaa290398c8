using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Xunit;

namespace Melretro.SQLsafe.Tests
{
    /// <summary>
    /// The console's main window, run in this process on its own UI thread under the display that
    /// .ci/run starts (Xvfb); tests reach its forms and their handlers through this class.
    /// </summary>
    internal static class Ui
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        internal static readonly Console.MainForm Main;

        static Ui()
        {
            // The programs take the service's remoting name from their exe name, which here is the test host's.
            typeof(SharedConstants).GetProperty("FilterServerRemotingName").SetValue(null, SharedConstants.SQLsafeOLRRemotingName);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Programs.RegistryFolder);
            // The console signs in to SQL Server with the Windows logon, which GSSAPI's NTLM (gss-ntlmssp) takes from this file.
            string logon = Path.Combine(Path.GetTempPath(), "sqlvdb-ntlm-" + Process.GetCurrentProcess().Id);
            File.WriteAllText(logon, "WORKGROUP:" + Environment.UserName + ":logon\n");
            Environment.SetEnvironmentVariable("NTLM_USER_FILE", logon);
            // The forms' font families, as the README starts the console.
            Environment.SetEnvironmentVariable("FONTCONFIG_FILE", Path.Combine(Programs.BinFolder, "fonts.conf"));

            Console.MainForm main = null;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                main = new Console.MainForm();
                main.Shown += (s, e) => ready.Set();
                Application.Run(main);
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(ready.WaitOne(60000), "The main window did not open");
            Main = main;
        }

        internal static T Run<T>(Func<T> function)
        {
            return (T)Main.Invoke(function);
        }

        internal static void Run(Action action)
        {
            Main.Invoke(action);
        }

        /// <summary>Runs a handler that opens a modal dialog; it returns while the dialog is open.</summary>
        internal static void Post(Action action)
        {
            Main.BeginInvoke(action);
        }

        internal static T Wait<T>(Func<T> value, int seconds = 30) where T : class
        {
            for (int i = 0; i < seconds * 10; i++)
            {
                T result = Run(value);
                if (result != null)
                    return result;
                Thread.Sleep(100);
            }
            throw new TimeoutException("Waited in vain for " + typeof(T).Name);
        }

        internal static void Until(Func<bool> condition, int seconds = 30)
        {
            Wait(() => condition() ? "" : null, seconds);
        }

        /// <summary>The open form of that type, once it shows.</summary>
        internal static T Dialog<T>(int seconds = 30) where T : Form
        {
            return Wait(() => Application.OpenForms.OfType<T>().LastOrDefault(f => f.Visible), seconds);
        }

        /// <summary>Clicks a button of a form as the user does; a dialog it opens stays open.</summary>
        internal static void Click(Control form, string button)
        {
            Button control = Get<Button>(form, button);
            Post(() => control.PerformClick());
        }

        internal static void Close(Form form, DialogResult result)
        {
            Run(() => form.DialogResult = result);
            Until(() => !form.Visible);
        }

        /// <summary>Calls a member (a handler, most often) on the UI thread.</summary>
        internal static object Call(object target, string method, params object[] args)
        {
            MethodInfo info = target.GetType().GetMethods(Members).First(m => m.Name == method && m.GetParameters().Length == args.Length);
            return Run(() => info.Invoke(target, args));
        }

        internal static T Get<T>(object target, string field)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo info = type.GetField(field, Members);
                if (info != null)
                    return (T)info.GetValue(target);
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        /// <summary>The control and its children of that type, at any depth.</summary>
        internal static T[] All<T>(Control control) where T : Control
        {
            return control.Controls.Cast<Control>().SelectMany(c => (c is T ? new[] { (T)c } : new T[0]).Concat(All<T>(c))).ToArray();
        }

        /// <summary>All texts a control and its children show.</summary>
        internal static string Texts(Control control)
        {
            return Run(() => control.Text + "\n" + string.Join("\n", control.Controls.Cast<Control>().Select(Texts)));
        }
    }

    /// <summary>
    /// The SQL Server stand-in on a free loopback port and the filter service, for the console's
    /// jobs; databases are created behind the licence check through the service's
    /// CreateVirtualDatabaseMountSafe.
    /// </summary>
    public sealed class ConsoleHosts : IDisposable
    {
        private readonly Process sqlServer;
        private readonly Programs.RunningService service;

        internal readonly string Instance;
        internal readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sqlvdb-console-" + Guid.NewGuid().ToString("N"))).FullName;

        public ConsoleHosts()
        {
            Ui.Run(() => 0);
            Programs.RemoveMounts();
            string port;
            sqlServer = Programs.StartSqlServer(out port);
            Instance = "127.0.0.1," + port;
            service = Programs.StartService();
            Ui.Run(() => Console.Properties.Settings.Default.PreviousHostInstance = Instance);
        }

        /// <summary>An archive of one full backup of the database, in the test's folder.</summary>
        internal string Archive(string file, string database, int daysAgo = 1)
        {
            string path = Path.Combine(Folder, file + ".bak");
            if (!File.Exists(path))
                ArchiveBuilder.Write(path, database, DateTime.Today.AddDays(-daysAgo).AddHours(22));
            return path;
        }

        /// <summary>Closes the dialogs a test left open, the innermost first, down to the one kept.</summary>
        internal static void CloseDialogs(Form keep = null)
        {
            for (int i = 0; i < 10; i++)
            {
                Form open = Ui.Run(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f != Ui.Main && f.Visible));
                if (open == null || open == keep)
                    return;
                Ui.Run(() => open.DialogResult = DialogResult.Cancel);
                System.Threading.Thread.Sleep(300);
            }
        }

        /// <summary>
        /// A virtual database on the stand-in, created by the service behind the licence check;
        /// the port, when given, is that of a relay in front of it.
        /// </summary>
        internal void CreateDatabase(string name, string port = null)
        {
            var config = new InstantRestoreOperationConfig(true);
            config.DatabaseName = name;
            config.HostName = "127.0.0.1";
            config.InstanceName = port ?? Instance.Split(',')[1];
            ((OperationConfig)config).BackupFilename = Archive(name, name + "_src");
            config.BackupSetIndex = 1;
            config.DatabaseFiles.Add(new DatabaseFile("PRIMARY", name + "_src", @"C:\Data\" + name + "_src.mdf", Path.Combine(Folder, name + ".mdf"), DatabaseFileType.Data));
            config.DatabaseFiles.Add(new DatabaseFile(null, name + "_src_log", @"C:\Data\" + name + "_src_log.ldf", Path.Combine(Folder, name + "_log.ldf"), DatabaseFileType.Log));
            string output;
            OperationStatusCode status;
            Assert.True(Core.Service.ServiceInterface.FilterService.CreateVirtualDatabaseMountSafe(config, null, false, out output, out status), output);
        }

        public void Dispose()
        {
            CloseDialogs();
            service.Dispose();
            Programs.RemoveMounts();
            Directory.Delete(Folder, true);
            sqlServer.Kill();
            sqlServer.Dispose();
        }
    }
}
