/*
 * Gathers static helpers for a device application: a size-capped trace log, window and input-panel
 * calls through platform P/Invoke, posting window messages to a service window or an installer
 * dialog, registry getters and setters for installer state and trusted issuers, and conversion
 * between an AppData object and an encrypted key=value file through native encrypt and decrypt
 * exports. Most methods stand alone. AppDataToEncryptedFile and EncryptedFileToAppData share the
 * line format "key=value\n", and many methods call Trace, which never throws.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.WindowsCE.Forms;

namespace EvnoVan
{
    class Util
    {
        /// <summary>
        /// Flag values for SIPINFO.fdwFlags; getSIPHeight tests for the combination SIPF_ON |
        /// SIPF_DOCKED, which is 0x3.
        /// </summary>
        public static readonly uint SIPF_OFF = 0;
        public static readonly uint SIPF_ON = 0x00000001;
        public static readonly uint SIPF_DOCKED = 0x00000002;
        public static readonly uint SIPF_LOCKED = 0x00000004;
        public static readonly String WC_SIPPREF = "SIPPREF";
        public static readonly uint WS_CHILD = 0x40000000;
        const int SW_MINIMIZED = 6;

        #region Structures

        /// <summary>
        /// Field order and 32-bit widths follow the native layout that SipGetInfo fills; reordering
        /// them would corrupt the marshalled data.
        /// </summary>
        private struct RECT
        {
            public Int32 left;
            public Int32 top;
            public Int32 right;
            public Int32 bottom;
        }

        private struct SIPINFO
        {
            /// <summary>
            /// cbSize must hold the marshalled size of this struct before the call, which
            /// getSIPHeight sets.
            /// </summary>
            public Int32 cbSize;
            public Int32 fdwFlags;
            public RECT rcVisibleDesktop;
            public RECT rcSipRect;
            public Int32 dwImDataSize;
            public Int32 pvImData;
        }

        #endregion

        [DllImport("coredll.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("coredll.dll")]
        private static extern int ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("coredll.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("coredll.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, String lpWindowName);

        [DllImport("coredll.dll", SetLastError = true)]
        private static extern bool DestroyWindow(IntPtr hWnd);
        
        /// <summary>
        /// These native exports take UTF-16 strings; the decrypt calls return a pointer that
        /// callers read as a UTF-16 string.
        /// </summary>
        [DllImport("EvnoVanUtilDLL.dll")]
        public static extern IntPtr Clic_Decrypt([MarshalAs(UnmanagedType.LPWStr)] String pEncrypted);
        
        [DllImport("EvnoVanUtilDLL.dll")]
        public static extern void LMI_Encrypt_File([MarshalAs(UnmanagedType.LPWStr)] String source, [MarshalAs(UnmanagedType.LPWStr)] String fileName /*out file*/);
        
        [DllImport("EvnoVanUtilDLL.dll")]
        public static extern IntPtr LMI_Decrypt_File([MarshalAs(UnmanagedType.LPWStr)] String fileName /*input*/);

        [DllImport("aygshell.dll")]
        public extern static Int32 SHInitExtraControls();

        [DllImport("coredll.dll")]
        public static extern IntPtr CreateWindowEx(uint dwExStyle, String lpClassName, String lpWindowName, uint dwStyle, int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

        [DllImport("coredll.dll")]
        private static extern bool SipGetInfo(ref SIPINFO pSipInfo);

        [DllImport("coredll.dll")]
        public static extern IntPtr GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("coredll.dll")]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, IntPtr newWndProc);

        [DllImport("coredll.dll")]
        public static extern IntPtr CallWindowProc(IntPtr lpPrevWndFunc, IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Appends one timestamped line to a log file, formatting Message with args as
        /// String.Format does. Once the file is larger than 5 * 1024 * 1024 = 5,242,880 bytes it is
        /// deleted and started again, so the log stays near 5 MB. Any exception, such as a missing
        /// Logs folder or a bad format string, is swallowed, so callers can trace anywhere without
        /// handling errors.
        /// </summary>
        public static void Trace(string Message, params object[] args)
        {
            string filePath = "\\EvnoVan\\Logs\\LMIRuntime_log.txt";
            try
            {
                StreamWriter f = null;
                if (File.Exists(filePath))
                {
                    FileInfo fileInfo = new FileInfo(filePath);
                    if (fileInfo.Length > 5 * 1024 * 1024)
                    {
                        File.Delete(filePath);
                        f = File.CreateText(filePath);
                    }
                    else
                    {
                        f = File.AppendText(filePath);
                    }
                }
                else
                {
                    f = File.CreateText(filePath);
                }
                // Each entry reads "MM/dd/yyyy HH:mm:ss - text".
                Message = DateTime.Now.ToString("MM/dd/yyyy") + " " + DateTime.Now.ToString("HH:mm:ss") + " - " + String.Format(Message, args);
                f.WriteLine(Message);
                f.Close();
            }
            catch (Exception)
            {
                //Do Nothing
            }

        }
        public static void BringToForeground(IntPtr handle)
        {
            //Only bring it to the foreground if it is not
            if (GetForegroundWindow() != handle)
            {
                SetForegroundWindow(handle);
            }
        }

        public static bool IsForeground(IntPtr handle)
        {
            if (GetForegroundWindow() == handle)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The form only receives border and box style changes; the window actually minimized is
        /// the one named by handle, through ShowWindow with SW_MINIMIZED (6).
        /// </summary>
        public static void SendToBackground(Form form, IntPtr handle)
        {
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.WindowState = FormWindowState.Normal;
            form.ControlBox = true;
            form.MinimizeBox = true;
            form.MaximizeBox = true;
            ShowWindow(handle, SW_MINIMIZED);
        }

        public static void PostMessageToService(int message)
        {
            PostMessageToService(message, System.IntPtr.Zero);
        }

        /// <summary>
        /// Finds the service by window class name and posts message with value as wParam and zero
        /// as lParam. PostMessage queues without waiting, so no reply comes back; when no such
        /// window exists the message is dropped and only a trace line records it.
        /// </summary>
        public static void PostMessageToService(int message, IntPtr value)
        {
            IntPtr handle = FindWindow("LMI_SERVICE_CLASS", null);
            if (handle != System.IntPtr.Zero)
            {
                Microsoft.WindowsCE.Forms.Message m = Microsoft.WindowsCE.Forms.Message.Create(handle, message, value, IntPtr.Zero);
                MessageWindow.PostMessage(ref m);
            }
            else
            {
                Trace("PostMessageToService - error:  cannot find LMI service");
            }
        }

        /// <summary>
        /// Looks for a top-level window titled "Installation" and asks it to close; when there is
        /// none, the service is sent message 1036 instead.
        /// </summary>
        public static void CloseInstallDialog()
        {
            IntPtr handle = FindWindow(null, "Installation");
            if (handle != System.IntPtr.Zero)
            {
                //Post the close message to the installation dialog
                Microsoft.WindowsCE.Forms.Message m = Microsoft.WindowsCE.Forms.Message.Create(handle, 0x0012 /*WM_CLOSE*/, IntPtr.Zero, IntPtr.Zero);
                MessageWindow.PostMessage(ref m);
            }
            else
            {
                Util.PostMessageToService(1036);
            }
        }

        /// <summary>
        /// Builds "key=value" lines in a fixed order (DownloadLink, AppName, Version,
        /// LMIAppConfigFile, Port, DocPath, Server, Userid, Password) and leaves out each empty
        /// field, then passes the whole text to the native encryptor, which writes fileName.
        /// DownloadLink carries the server string and is written only when a downloaded-file path
        /// is set.
        /// </summary>
        public static void AppDataToEncryptedFile(AppData appData, String fileName)
        {
            Util.Trace("AppDataToEncryptedFile - Entry");
            String fileContents = "";
            if (!String.IsNullOrEmpty(appData.pathToDownloadedFile))
            {
                fileContents += "DownloadLink";
                fileContents += "=";
                fileContents += appData.server;
                fileContents += '\n';
            }

            if (!String.IsNullOrEmpty(appData.name))
            {
                fileContents += "AppName";
                fileContents += "=";
                fileContents += appData.name;
                fileContents += '\n';
            }
            if (!String.IsNullOrEmpty(appData.version))
            {
                fileContents += "Version";
                fileContents += "=";
                fileContents += appData.version;
                fileContents += '\n';
            }            

            if (!String.IsNullOrEmpty(appData.configFilePath))
            {
                fileContents += "LMIAppConfigFile";
                fileContents += "=";
                fileContents += appData.configFilePath;
                fileContents += '\n';
            }

            String host = appData.server.Trim();
            if (!String.IsNullOrEmpty(host))
            {
                if (host.ToLower().StartsWith("https://"))
                {
                    host = host.Substring("https://".Length);
                }
                else if (host.ToLower().StartsWith("http://"))
                {
                    host = host.Substring("http://".Length);
                }
                int port_index = host.IndexOf(':');
                int path_index = host.IndexOf('/', 0);
                String portText = "";
                String pathText = "";
                if (port_index > -1 && path_index > port_index)
                {
                    portText = host.Substring(port_index + 1, path_index - port_index - 1);
                    pathText = host.Substring(path_index);
                    host = host.Substring(0, port_index);
                }
                else if (port_index > -1 && path_index == -1)
                {
                    portText = host.Substring(port_index + 1);
                    host = host.Substring(0, port_index);
                }
                else if (path_index > -1)
                {
                    pathText = host.Substring(path_index);
                    host = host.Substring(0, path_index);
                }
                if (!String.IsNullOrEmpty(portText))
                {
                    fileContents += "Port";
                    fileContents += "=";
                    fileContents += portText;
                    fileContents += '\n';
                }
                if (!String.IsNullOrEmpty(pathText))
                {
                    fileContents += "DocPath";
                    fileContents += "=";
                    fileContents += pathText;
                    fileContents += '\n';
                }
                // Server is written whenever the trimmed server text was non-empty, so ":8443"
                // yields Port=8443 and a Server line with an empty value.
                fileContents += "Server";
                fileContents += "=";
                fileContents += host;
                fileContents += '\n';
            }

            if (!String.IsNullOrEmpty(appData.userid))
            {
                fileContents += "Userid";
                fileContents += "=";
                fileContents += appData.userid;
                fileContents += '\n';
            }

            if (!String.IsNullOrEmpty(appData.password))
            {
                fileContents += "Password";
                fileContents += "=";
                fileContents += appData.password;
                fileContents += '\n';
            }
            LMI_Encrypt_File(fileContents, fileName);
            Util.Trace("AppDataToEncryptedFile - Exit");
        }

        /// <summary>
        /// Reads path\fileName, decrypts it natively and fills AppData from its lines. Only
        /// AppName, Userid, Server and Version are taken; Port, DocPath and other keys are skipped,
        /// and lines without '=' are ignored. For a missing file or any decrypt or parse error, the
        /// object keeps the path fields plus whatever was parsed before the error.
        /// </summary>
        public static AppData EncryptedFileToAppData(String path, String fileName)
        {
            Trace("EncryptedFileToAppData - Entry");
            AppData appData = new AppData();

            appData.configFilePath = path + "\\" + fileName;
            appData.configFile = fileName;
            if (File.Exists(appData.configFilePath))
            {
                // read contents of config file
                try
                {
                    IntPtr ptr = LMI_Decrypt_File(appData.configFilePath);
                    String appDataContents = System.Runtime.InteropServices.Marshal.PtrToStringUni(ptr);
                    // Each line is trimmed before it is split, so a "\r" left over from CRLF text
                    // never ends up in a value.
                    String[] keyValuePairs = appDataContents.Split('\n');
                    foreach (string pair in keyValuePairs)
                    {
                        string pairTrimmed = pair.Trim();
                        if (pairTrimmed != "")
                        {
                            // Keys and values are trimmed too, so "Server = srv" reads as key
                            // Server and value srv.
                            String[] keyValuePair = pairTrimmed.Split('=');
                            if (keyValuePair.Length > 1)
                            {
                                String key = keyValuePair[0].Trim();
                                String val = keyValuePair[1].Trim();
                                switch (key)
                                {
                                    case "AppName":
                                        appData.name = val;
                                        break;
                                    case "Userid":
                                        appData.userid = val;
                                        break;
                                    case "Server":
                                        appData.server = val;
                                        break;
                                    case "Version":
                                        appData.version = val;
                                        break;
                                    default:
                                        continue;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace("EncryptedFileToAppData - error = {0}", ex.ToString());
                }
            }
            // For this file name the name read from the file is replaced, whether or not the file
            // existed.
            if (appData.configFile == "lmi.properties")
            {
                appData.name = Properties.Resources.EvnoVan;
            }

            Trace("EncryptedFileToAppData - Exit");
            return appData;
        }

        /// <summary>
        /// Registry.LocalMachine turns into its name, "HKEY_LOCAL_MACHINE", giving the full key
        /// path that Registry.GetValue expects. If the Program Files value is absent, progPath is
        /// null and the result is just "\EvnoVan".
        /// </summary>
        public static String getLMIProgFiles()
        {
            String key = Microsoft.Win32.Registry.LocalMachine + "\\System\\Explorer\\Shell Folders";
            String progPath = (String)Microsoft.Win32.Registry.GetValue(key, "Program Files", null);
            return progPath + "\\EvnoVan";
        }

        /// <summary>
        /// Registry.GetValue returns the "" default when the value is missing but null when the key
        /// itself is absent, which holds for each getter below that passes "".
        /// </summary>
        public static String getCurDLFile()
        {
            String key = Microsoft.Win32.Registry.LocalMachine + "\\Software\\IBM\\Lotus\\Installer";
            return (String)Microsoft.Win32.Registry.GetValue(key, "CurDLFile", "");
        }

        public static String getCurPropFile()
        {
            String key = Microsoft.Win32.Registry.LocalMachine + "\\Software\\IBM\\Lotus\\Installer";
            return (String)Microsoft.Win32.Registry.GetValue(key, "CurPropFile", "");
        }

        public static void setCurPropFile(String value)
        {
            String key = Microsoft.Win32.Registry.LocalMachine + "\\Software\\IBM\\Lotus\\Installer";
            Microsoft.Win32.Registry.SetValue(key, "CurPropFile", value);
        }

        public static String getCurrentLMIVersion()
        {
            String key = Microsoft.Win32.Registry.LocalMachine + "\\Software\\IBM\\Lotus\\Installer";
            return (String)Microsoft.Win32.Registry.GetValue(key, "CurrentVersion", "");
        }

        public static String getLMIUpdateVersion()
        {
            String key = Microsoft.Win32.Registry.LocalMachine + "\\Software\\IBM\\Lotus\\Installer";
            return (String)Microsoft.Win32.Registry.GetValue(key, "UpdateVersion", "");
        }

        public static String getLMICurrentIssuer()
        {
            String key = Microsoft.Win32.Registry.LocalMachine + "\\Software\\IBM\\Lotus\\Installer";
            return (String)Microsoft.Win32.Registry.GetValue(key, "CurrentIssuer", "");
        }

        /// <summary>
        /// Reads a multi-string value: null when it is absent, and the cast throws when the value
        /// holds another type.
        /// </summary>
        public static String[] getTrustedIssuer()
        {
            String key = Microsoft.Win32.Registry.LocalMachine + @"\Software\IBM\Lotus\Notes Traveler\Security";
            return (String[])Microsoft.Win32.Registry.GetValue(key, "TrustedIssuer", null);
        }

        /// <summary>
        /// Writes a list with value first and the other issuers after it in their old order, so
        /// existing {A, B} plus C becomes {C, A, B}. When value is already present nothing is
        /// written, so its position does not change.
        /// </summary>
        public static void setTrustedIssuer(String value)
        {
            String[] currentTrustedIssuer = getTrustedIssuer();

            List<String> issuer = new List<string>();

            issuer.Add(value);

            // Add unique issuers
            bool add = true;
            for (int i = 0; currentTrustedIssuer != null && i < currentTrustedIssuer.Length; i++)
            {
                if (currentTrustedIssuer[i] == value)
                {
                    add = false;
                }
                else
                {
                    issuer.Add(currentTrustedIssuer[i]);
                }
            }

            if (add)
            {
                // Add the new one at the front
                String key = Microsoft.Win32.Registry.LocalMachine + @"\Software\IBM\Lotus\Notes Traveler\Security";
                Microsoft.Win32.Registry.SetValue(key, "TrustedIssuer", issuer.ToArray());
            }
        }

        /// <summary>
        /// Returns the input panel's pixel height only when fdwFlags is exactly 0x3 (SIPF_ON and
        /// SIPF_DOCKED) or 0xb (those plus the 0x8 bit); every other state gives 0, as do flags
        /// left at their initial zero. A panel from top 240 to bottom 320 yields 80.
        /// </summary>
        public static int getSIPHeight()
        {
            SIPINFO sipInfo = new SIPINFO();

            sipInfo.cbSize = Marshal.SizeOf(typeof(SIPINFO));

            SipGetInfo(ref sipInfo);

            if (sipInfo.fdwFlags == 0x3 || sipInfo.fdwFlags == 0xb)
            {
                return sipInfo.rcSipRect.bottom - sipInfo.rcSipRect.top;
            }
            return 0;
        }
    }
}
