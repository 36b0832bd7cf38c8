// Stand-in for the device's updater service (the window of class LMI_SERVICE_CLASS), which can't be
// had here: LMIService.exe <server folder> [poll seconds]. The server folder stands for the apps'
// servers: <server folder>/<host>/<id>.properties is a plain text offer (AppName=, Version=,
// Package= a file beside it, optional Issuer=). It answers EvnoVan's messages as ../../../shared/DESIGN.md
// describes, keeps its state in the installer's registry key and reads and writes the device's
// encrypted .properties files through EvnoVanUtilDLL. Each message and deferred check is printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Microsoft.WindowsCE.Forms;

namespace LMIService
{
    /// <summary>
    /// Answers EvnoVan's numbered messages in WndProc and replies by posting to the window that
    /// last registered. Main wakes every 500 ms to run CheckDue on the checks that message 1028 or
    /// a declined download deferred, a declined download being deferred by one day. Once the poll
    /// interval has passed, CheckDue also checks the app files that are not already deferred. Check
    /// and Download both use FindOffer, where the app's decrypted Server value names a subfolder of
    /// the server folder. The offer's Version is compared with the first word of the installed one,
    /// and an unparsable installed version counts as older. The volatile busy flag is set when
    /// CheckDue offers an update or a download starts, and cleared when the download thread ends or
    /// the offer is declined, so a silent check offers nothing while one is under way. The cancel
    /// flag stops the download between its ten 200 ms steps and deletes the partial file.
    /// </summary>
    class Service : MessageWindow
    {
        private const string INSTALLER = @"HKEY_LOCAL_MACHINE\Software\IBM\Lotus\Installer";
        private const string SECURITY = @"HKEY_LOCAL_MACHINE\Software\IBM\Lotus\Notes Traveler\Security";
        private const string APP_CONFIG = @"\EvnoVan\appConfig\";
        private const string NEW_APP = "newapp.properties";

        private readonly string serverFolder;
        private IntPtr client = IntPtr.Zero;
        private volatile bool busy;   // an update offered by the service, or a download, is under way
        private volatile bool cancel;
        private readonly Dictionary<string, DateTime> deferred = new Dictionary<string, DateTime>();

        [DllImport("EvnoVanUtilDLL.dll")]
        private static extern void LMI_Encrypt_File([MarshalAs(UnmanagedType.LPWStr)] String source, [MarshalAs(UnmanagedType.LPWStr)] String fileName);

        [DllImport("EvnoVanUtilDLL.dll")]
        private static extern IntPtr LMI_Decrypt_File([MarshalAs(UnmanagedType.LPWStr)] String fileName);

        private Service(string serverFolder)
        {
            this.serverFolder = serverFolder;
        }

        static void Main(string[] args)
        {
            Service service = new Service(args[0]);
            int poll = args.Length > 1 ? int.Parse(args[1]) : 0;
            string tmp = Environment.GetEnvironmentVariable("TMPDIR");
            string windows = Path.Combine(String.IsNullOrEmpty(tmp) ? "/tmp" : tmp, "coredll-windows");
            Directory.CreateDirectory(windows);
            string window = Path.Combine(windows, "LMI_SERVICE_CLASS");
            File.WriteAllText(window, service.Hwnd.ToString());
            AppDomain.CurrentDomain.ProcessExit += delegate { File.Delete(window); };
            Console.CancelKeyPress += delegate { File.Delete(window); };
            Console.WriteLine("LMIService: window {0}, servers in {1}, poll {2} s", service.Hwnd, args[0], poll);

            DateTime nextPoll = DateTime.Now.AddSeconds(poll);
            while (true)
            {
                Thread.Sleep(500);
                service.CheckDue(poll > 0 && DateTime.Now >= nextPoll);
                if (DateTime.Now >= nextPoll)
                {
                    nextPoll = DateTime.Now.AddSeconds(poll);
                }
            }
        }

        protected override void WndProc(ref Message m)
        {
            int wParam = m.WParam.ToInt32();
            string prop = (string)Registry.GetValue(INSTALLER, "CurPropFile", "");
            Console.WriteLine("LMIService: message {0} ({1}) for {2}", m.Msg, wParam, prop);
            switch (m.Msg)
            {
                case 1025: // register
                    client = m.WParam;
                    break;
                case 1026: // deregister
                    client = IntPtr.Zero;
                    break;
                case 1028: // check for update, now or after wParam ms
                    if (wParam == 0)
                    {
                        int[] status = Check(prop);
                        Reply(status[0], status[1]);
                    }
                    else
                    {
                        Defer(prop, wParam);
                    }
                    break;
                case 1027: // download: 1 start, 0 declined
                    if (wParam == 1)
                    {
                        busy = true;
                        cancel = false;
                        new Thread(() => Download(prop)).Start();
                    }
                    else
                    {
                        busy = false;
                        Defer(prop, 86400000);
                    }
                    break;
                case 1029: // cancel the download
                    cancel = true;
                    break;
            }
        }

        private void Reply(int msg, int value)
        {
            if (client != IntPtr.Zero)
            {
                Message m = Message.Create(client, msg, new IntPtr(value), IntPtr.Zero);
                PostMessage(ref m);
            }
        }

        private void Defer(string prop, int milliseconds)
        {
            lock (deferred)
            {
                deferred[prop] = DateTime.Now.AddMilliseconds(milliseconds);
            }
            Console.WriteLine("LMIService: check {0} again in {1} ms", prop, milliseconds);
        }

        /// <summary>Silent checks of the deferred apps that are due, and on a poll of every app.</summary>
        private void CheckDue(bool pollAll)
        {
            List<string> due;
            lock (deferred)
            {
                due = deferred.Where(d => d.Value <= DateTime.Now).Select(d => d.Key).ToList();
                due.ForEach(prop => deferred.Remove(prop));
                if (pollAll)
                {
                    due.AddRange(Directory.GetFiles(APP_CONFIG, "*.properties").Select(Path.GetFileName)
                        .Where(prop => prop != NEW_APP && prop != "lmi.properties" && !deferred.ContainsKey(prop)));
                }
            }
            foreach (string prop in due)
            {
                int[] status = Check(prop);
                if (client != IntPtr.Zero && !busy && status[0] == 1032 && status[1] == 1)
                {
                    busy = true;
                    Registry.SetValue(INSTALLER, "CurPropFile", prop);
                    Console.WriteLine("LMIService: offering the update of {0}", prop);
                    Reply(1032, 1);
                }
            }
        }

        /// <summary>The app's offer on its server: 1035 (1) no server, 1032 (0) none; else the offer file.</summary>
        private string FindOffer(string prop, Dictionary<string, string> app, int[] status)
        {
            string host = Value(app, "Server");
            string folder = Path.Combine(serverFolder, host ?? "");
            if (host == null || !Directory.Exists(folder))
            {
                status[0] = 1035;
                status[1] = 1;
                return null;
            }
            string offer = prop == NEW_APP
                ? Directory.GetFiles(folder, "*.properties").OrderBy(f => f).FirstOrDefault()
                : Path.Combine(folder, prop);
            status[0] = 1032;
            status[1] = 0;
            return offer != null && File.Exists(offer) ? offer : null;
        }

        private int[] Check(string prop)
        {
            Dictionary<string, string> app = Read(prop);
            int[] status = new int[2];
            string offerFile = FindOffer(prop, app, status);
            if (offerFile == null)
            {
                return status;
            }
            Dictionary<string, string> offer = Parse(File.ReadAllText(offerFile));
            if (!Trusted(offer))
            {
                return new int[] { 1035, 5 };
            }
            if (prop == NEW_APP)
            {
                string id = Path.GetFileName(offerFile);
                Dictionary<string, string> created = new Dictionary<string, string>();
                created["AppName"] = Value(offer, "AppName");
                created["Version"] = Value(offer, "Version");
                foreach (string key in new string[] { "Server", "Port", "DocPath", "Userid", "Password" })
                {
                    if (app.ContainsKey(key))
                    {
                        created[key] = app[key];
                    }
                }
                Write(id, created);
                Registry.SetValue(INSTALLER, "CurPropFile", id);
                return new int[] { 1032, 1 };
            }
            Version installed;
            bool newer = !Version.TryParse(FirstWord(Value(app, "Version")), out installed)
                || new Version(FirstWord(Value(offer, "Version"))) > installed;
            return new int[] { 1032, newer ? 1 : 0 };
        }

        private void Download(string prop)
        {
            try
            {
                Dictionary<string, string> app = Read(prop);
                int[] status = new int[2];
                string offerFile = FindOffer(prop, app, status);
                Dictionary<string, string> offer = offerFile == null ? new Dictionary<string, string>() : Parse(File.ReadAllText(offerFile));
                if (offerFile != null && !Trusted(offer))
                {
                    Reply(1035, 5);
                    return;
                }
                string package = offerFile == null || Value(offer, "Package") == null ? null
                    : Path.Combine(Path.GetDirectoryName(offerFile), Value(offer, "Package"));
                if (package == null || !File.Exists(package))
                {
                    Reply(1035, 4);
                    return;
                }
                Directory.CreateDirectory(@"\EvnoVan\Downloads");
                string target = @"\EvnoVan\Downloads\" + Path.GetFileName(package);
                byte[] data = File.ReadAllBytes(package);
                using (FileStream output = File.Create(target))
                {
                    for (int step = 1; step <= 10; step++)
                    {
                        Thread.Sleep(200);
                        if (cancel)
                        {
                            Console.WriteLine("LMIService: download of {0} canceled", prop);
                            output.Close();
                            File.Delete(target);
                            return;
                        }
                        output.Write(data, data.Length * (step - 1) / 10, data.Length * step / 10 - data.Length * (step - 1) / 10);
                        Reply(1033, step * 10);
                    }
                }
                Registry.SetValue(INSTALLER, "CurDLFile", target);
                app["Version"] = Value(offer, "Version");
                Write(prop, app);
                Reply(1034, 0);
            }
            finally
            {
                busy = false;
            }
        }

        /// <summary>An offer without Issuer is trusted; else its issuer must be in TrustedIssuer.</summary>
        private static bool Trusted(Dictionary<string, string> offer)
        {
            string issuer = Value(offer, "Issuer");
            string[] trusted = Registry.GetValue(SECURITY, "TrustedIssuer", null) as string[];
            if (issuer == null || (trusted != null && trusted.Contains(issuer)))
            {
                return true;
            }
            Registry.SetValue(INSTALLER, "CurrentIssuer", issuer);
            return false;
        }

        private static string FirstWord(string text)
        {
            return (text ?? "").Split(' ')[0];
        }

        private static string Value(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : null;
        }

        private static Dictionary<string, string> Parse(string text)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string line in text.Split('\n'))
            {
                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            return values;
        }

        private static Dictionary<string, string> Read(string prop)
        {
            IntPtr text = LMI_Decrypt_File(APP_CONFIG + prop);
            return text == IntPtr.Zero ? new Dictionary<string, string>() : Parse(Marshal.PtrToStringUni(text));
        }

        private static void Write(string prop, Dictionary<string, string> values)
        {
            LMI_Encrypt_File(String.Concat(values.Select(v => v.Key + "=" + v.Value + "\n")), APP_CONFIG + prop);
        }
    }
}
