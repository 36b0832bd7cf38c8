// Test helpers: the device's state (this machine's root and Mono's registry), the updater service
// stand-in as its own process, and EvnoVan started through its entry point and used as a user does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvnoVan.Tests
{
    public class Device : IDisposable
    {
        public const string Installer = @"HKEY_LOCAL_MACHINE\Software\IBM\Lotus\Installer";
        public readonly string ServerFolder = Path.Combine(Path.GetTempPath(), "evnovan-servers");
        private Process service;
        private readonly List<string> serviceOutput = new List<string>();

        private static readonly string SystemPath = Environment.GetEnvironmentVariable("PATH");

        public Device()
        {
            // stubs/ holds the device's CAB installer, wceload.exe, started by name.
            string stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Device).Assembly.Location), "../../../../../stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + SystemPath);
            foreach (string dir in new[] { "/EvnoVan", "/Windows", "/My Documents", "/Program Files", ServerFolder })
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
            Directory.CreateDirectory("/EvnoVan/Logs");
            Directory.CreateDirectory("/EvnoVan/appConfig");
            Directory.CreateDirectory("/My Documents");
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\IBM", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"System", false);
            File.Delete("/tmp/coredll-windows/LMI_SERVICE_CLASS");
            // The controller's thread waits on a static event: a fresh one keeps an earlier test's
            // controller from taking this test's wake-ups.
            typeof(LMIController).GetField("waitHandle", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new AutoResetEvent(false));
        }

        public static void RemoveInstaller()
        {
            Environment.SetEnvironmentVariable("PATH", SystemPath);
        }

        public void Dispose()
        {
            // The controller's last steps first, then what a failed test left open; a form whose
            // thread has ended takes no Invoke.
            foreach (MainFormNoTouch main in OpenForms().OfType<MainFormNoTouch>())
            {
                for (int wait = 0; wait < 100 && main.progressDialogForm.Visible; wait++)
                {
                    Thread.Sleep(100);
                }
            }
            foreach (Form form in OpenForms().Where(f => f.Visible).OrderBy(f => f is MainFormNoTouch))
            {
                try { form.BeginInvoke(new Action(form.Close)); } catch (Exception) { }
            }
            AppEnded(10);
            if (service != null && !service.HasExited)
            {
                service.Kill();
                service.WaitForExit();
            }
        }

        /// <summary>An installed app's encrypted .properties file, as EvnoVan writes it.</summary>
        public static void AddApp(string file, string name, string version, string server)
        {
            AppData appData = new AppData();
            appData.name = name;
            appData.version = version;
            appData.server = server;
            Util.AppDataToEncryptedFile(appData, @"\EvnoVan\appConfig\" + file);
        }

        /// <summary>An offer on the server host, with its package: a cabinet of one file.</summary>
        public void Offer(string host, string id, string lines, string installs)
        {
            string folder = Path.Combine(ServerFolder, host);
            string content = Path.Combine(ServerFolder, "content", id);
            Directory.CreateDirectory(Path.Combine(content, Path.GetDirectoryName(installs)));
            File.WriteAllText(Path.Combine(content, installs), id);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, id + ".properties"), lines + "\nPackage=" + id + ".cab\n");
            Run("gcab", "-c \"" + Path.Combine(folder, id + ".cab") + "\" \"" + installs + "\"", content);
        }

        private static void Run(string program, string arguments, string folder)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments);
            start.WorkingDirectory = folder;
            start.UseShellExecute = false;
            Process.Start(start).WaitForExit();
        }

        public void StartService(int pollSeconds = 0)
        {
            string exe = Path.Combine(Path.GetDirectoryName(typeof(Device).Assembly.Location), "LMIService.exe");
            Directory.CreateDirectory(ServerFolder);
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + ServerFolder + "\" " + pollSeconds);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            service = Process.Start(start);
            service.OutputDataReceived += (sender, e) => { lock (serviceOutput) { if (e.Data != null) serviceOutput.Add(e.Data); } };
            service.BeginOutputReadLine();
            WaitFor(() => ServiceSaid("LMIService: window"), "the service to start");
        }

        public bool ServiceSaid(string text)
        {
            lock (serviceOutput)
            {
                return serviceOutput.Any(line => line.Contains(text));
            }
        }

        // Mono's WinForms posts every SynchronizationContext callback to a control made on the first
        // UI thread, so each start of EvnoVan in this process runs on that one thread.
        private static readonly BlockingCollection<Action> uiWork = StartUiThread();
        private readonly ManualResetEvent appEnded = new ManualResetEvent(true); // no app started yet

        private static BlockingCollection<Action> StartUiThread()
        {
            BlockingCollection<Action> work = new BlockingCollection<Action>();
            Thread ui = new Thread(() =>
            {
                foreach (Action action in work.GetConsumingEnumerable())
                {
                    try { action(); } catch (Exception) { } // the test that started it fails on its own
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            return work;
        }

        /// <summary>Starts EvnoVan through its entry point, as the device starts it.</summary>
        public void StartApp()
        {
            appEnded.Reset();
            uiWork.Add(() =>
            {
                try { typeof(MainFormNoTouch).Assembly.EntryPoint.Invoke(null, null); }
                finally { appEnded.Set(); }
            });
        }

        public bool AppEnded(int seconds = 20)
        {
            return appEnded.WaitOne(seconds * 1000);
        }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        private static Form[] OpenForms()
        {
            while (true)
            {
                try
                {
                    return Application.OpenForms.Cast<Form>().ToArray();
                }
                catch (InvalidOperationException)
                {
                    // the collection changed while it was read
                }
            }
        }

        public static T Wait<T>(Func<T, bool> match = null, int seconds = 30) where T : Form
        {
            T found = null;
            WaitFor(() => (found = OpenForms().OfType<T>().FirstOrDefault(f => f.Visible && !f.IsDisposed
                && f.GetType().Name != "MessageBoxForm" && (match == null || match(f)))) != null, typeof(T).Name, seconds);
            return found;
        }

        public static void On(Control control, Action action)
        {
            control.Invoke(action);
        }

        /// <summary>Clicks a menu item without waiting, since the click may open a modal dialog.</summary>
        public static void Click(Form form, params int[] menuPath)
        {
            form.BeginInvoke(new Action(() =>
            {
                Menu.MenuItemCollection items = form.Menu.MenuItems;
                MenuItem item = null;
                foreach (int index in menuPath)
                {
                    item = items[index];
                    items = item.MenuItems;
                }
                item.PerformClick();
            }));
        }

        public static void WaitClosed(Form form)
        {
            WaitFor(() => !form.Visible, form.Name + " to close");
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            // on the form's thread: Mono's control collections are not safe to read from another
            T found = null;
            On(form, () => found = (T)form.Controls.Find(name, true)[0]);
            return found;
        }

        /// <summary>Waits for a message box, does what comes before the answer, answers it and returns its text.</summary>
        public static string Answer(DialogResult answer, Action before = null)
        {
            Form box = null;
            WaitFor(() => (box = OpenForms().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible)) != null, "a message box");
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            before?.Invoke();
            On(box, () => box.DialogResult = answer);
            WaitFor(() => !OpenForms().Contains(box), "the message box to close");
            return text;
        }

        /// <summary>Waits until the main window lists these apps ("name version"), in any order.</summary>
        public static void AssertListed(MainFormNoTouch main, params string[] expected)
        {
            ListView list = Find<ListView>(main, "appsListView");
            string[] apps = null;
            Func<bool> listed = () =>
            {
                On(main, () => apps = list.Items.Cast<ListViewItem>().Select(i => i.Text + " " + i.SubItems[1].Text).OrderBy(a => a).ToArray());
                return apps.SequenceEqual(expected.OrderBy(a => a));
            };
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!listed() && DateTime.Now < end)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(expected.OrderBy(a => a), apps);
        }
    }
}
