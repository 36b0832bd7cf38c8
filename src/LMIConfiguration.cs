/*
 * Keeps the installer's list of apps and two user preferences. The constructor makes the \EvnoVan
 * and \EvnoVan\appConfig folders; InitLMIConfiguration then loads the two flags from the registry,
 * and each setter writes its flag back at once. RefreshAllApps rebuilds appDataTable from the
 * encrypted .properties files in appConfig, while GetApp, DoesAppExist and RemoveApp work only on
 * that in-memory table and touch no files. CheckForOldTraveler turns an older client's registry
 * settings into traveler.properties and reloads the table, and
 * PopulateTravelerBootstrapFromLMIAppConfigFile writes that client's setup file from an AppData.
 */
#region
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows.Forms;
#endregion
namespace EvnoVan
{
    /// <summary>
    /// Application configuration state for the EvnoVan for Pocket PC.
    /// Holds a list of applications that accept installations via EvnoVan for Pocket PC
    /// </summary>
    public class LMIConfiguration
    {
        #region State variables
        private bool askBeforeDownloading; /** Flag indicating if the user should be prompted before download and install begins */
        private bool connectWhenRoaming;   /** Flag indicating if connections are allowed while roaming */
        /// <summary>
        /// Keyed by AppData.name with the AppData as value; RefreshAllApps clears and refills it,
        /// so entries callers remove last only until the next refresh.
        /// </summary>
        public Hashtable appDataTable = new Hashtable();
        #endregion
        #region Constructor
        /// <summary>
        /// Configuration Constructor
        /// </summary>
        public LMIConfiguration()
        {
            // These values hold only until InitLMIConfiguration runs, and its registry defaults
            // differ: with no stored value, askBeforeDownloading becomes true there.
            this.askBeforeDownloading = false;
            this.connectWhenRoaming = false;
            // Folder creation failures are traced inside EnsureLMIDirExists rather than thrown, so
            // construction goes on even if the folders could not be made.
            EnsureLMIDirExists();
        }
        #endregion
        // End Constructor

        #region Public methods
        public void InitLMIConfiguration()
        {
            Util.Trace("InitLMIConfiguration - ENTRY");
           // RegistryKey.ToString gives the key's name, so this builds the full HKEY_LOCAL_MACHINE
           // path that the static Registry.GetValue and SetValue expect; both setters build the
           // same path.
           string regPath = Registry.LocalMachine + "\\Software\\IBM\\Lotus\\Installer";

            // A missing value yields the default of 1, so asking is on by default, and any value
            // above zero counts as true. If the key itself is absent, GetValue returns null and
            // the same defaults apply.
            int val = (int)(Registry.GetValue(regPath, "askBeforeDownload", 1) ?? 1);
            askBeforeDownloading = (val > 0);

            val = (int)(Registry.GetValue(regPath, "connectWhenRoaming", 0) ?? 0);
            connectWhenRoaming = (val > 0);
            Util.Trace("InitLMIConfiguration - EXIT");
        }
        /// <summary>
        /// Refreshes the list of app configurations using a file search.
        /// </summary>
        public void RefreshAllApps()
        {
            Util.Trace("RefreshAllApps - ENTRY");
            try
            {
                // Clear out the old list
                this.appDataTable.Clear();
                // Loop through the directory and fetch the new list
                DirectoryInfo dirInfo = new DirectoryInfo(@"\EvnoVan\appConfig");
                // Only the appConfig folder itself is searched, not its subfolders.
                FileInfo[] fileInfo = dirInfo.GetFiles("*.properties");
                foreach (FileInfo fi in fileInfo)
                {
                    // These two files share the extension but are not app entries, so they are
                    // skipped.
                    if (fi.Name != "newapp.properties" && fi.Name != "lmi.properties")
                    {
                        // The returned AppData gets configFile set to the bare file name, which
                        // ties the table entry back to its file.
                        AppData ad = Util.EncryptedFileToAppData(@"\EvnoVan\appConfig", fi.Name);
                        ad.configFile = fi.Name;
                        Util.Trace("RefreshAllApps - Adding app " + ad.name + " to array");
                        // Hashtable.Add throws if a second file yields the same name, or none when
                        // the file could not be read; that file is skipped and the rest still load.
                        try
                        {
                            this.appDataTable.Add(ad.name, ad);
                        }
                        catch (Exception ex)
                        {
                            Util.Trace("RefreshAllApps - skipping {0} e = {1}", fi.Name, ex.ToString());
                        }
                    }
                } // end loop through files
            }
            catch (Exception ex)
            {
                Util.Trace("RefreshAllApps - e = {0}", ex.ToString());
            }
            Util.Trace("RefreshAllApps -  EXIT");
        } // End refreshAllApps

        /// <summary>
        /// Returns the count of apps.
        /// </summary>
        /// <returns>count</returns>
        public int NumberOfApps()
        {
            int count = this.appDataTable.Count;
            Util.Trace("NumberOfApps - count = {0}",count);
            return count;
        } // End NumberOfApps

        public AppData GetApp(string name){
            Util.Trace("GetApp - ENTRY name = {0}", name);
            AppData appData = null;
            // A null name returns null without touching the table, since Hashtable lookups throw
            // on a null key.
            if( name != null)
            {
              try
              {
                   if(this.appDataTable.ContainsKey(name))
                   {
                       Util.Trace("GetApp - app found");
                        appData = (AppData)this.appDataTable[name];
                    }
              }
              catch(Exception e)
              {
                  Util.Trace(e.ToString()); 
              }
            }
            Util.Trace("GetApp - EXIT");
            return appData;
        } // End GetApp

        /// <summary>
        /// Unlike GetApp there is no null guard here: a null name makes ContainsKey throw
        /// ArgumentNullException to the caller.
        /// </summary>
        public bool DoesAppExist(string name)
        {
            Util.Trace("DoesAppExist - ENTRY name = {0}", name);
            bool rc = false;
            if (this.appDataTable.ContainsKey(name))
            {
                rc = true;
            }
            Util.Trace("DoesAppExist - EXIT - rc({0})", rc);
            return rc;
        }
        /// <summary>
        /// Removes a AppData object from the Hashtable.
        /// </summary>
        public bool RemoveApp(string name)
        {
            Util.Trace("RemoveApp - ENTRY name = {0}", name);
            bool rc = false;
            // Returns false when the name is absent. Only the in-memory table changes and the
            // app's .properties file stays, so the next RefreshAllApps brings the entry back. A
            // null name throws here as in DoesAppExist.
            if( this.appDataTable.ContainsKey(name) )
            {
                this.appDataTable.Remove(name);
                rc = true;
            }
            Util.Trace("RemoveApp - EXIT - rc({0})",rc);
            return rc;
        }

        #region AskBeforeDownloade Accessors
        public bool AskBeforeDownloading()
        {
            return this.askBeforeDownloading;
        }
        public void SetAskBeforeDownloading(bool value)
        {
            Util.Trace("SetAskBeforeDownloading - ENTRY value = {0}", value);
            this.askBeforeDownloading = value;
            // The flag is written through to the registry at once as 1 or 0, the form
            // InitLMIConfiguration reads back with val > 0.
            int val = value == true ? 1 : 0;
            string regPath = Registry.LocalMachine + "\\Software\\IBM\\Lotus\\Installer";
            Registry.SetValue(regPath, "askBeforeDownload", val);
            Util.Trace("SetAskBeforeDownloading - EXIT");
        }
        #endregion
        #region connectWhenRoaming() Accessors
        public bool ConnectWhenRoaming()
        {
            return this.connectWhenRoaming;
        }
        public void SetConnectWhenRoaming(bool value)
        {
            Util.Trace("SetConnectWhenRoaming - ENTRY value = {0}", value);
            this.connectWhenRoaming = value;
            // Same write-through as SetAskBeforeDownloading, under the connectWhenRoaming value
            // name.
            int val = value == true ? 1 : 0;
            string regPath = Registry.LocalMachine + "\\Software\\IBM\\Lotus\\Installer";
            Registry.SetValue(regPath, "connectWhenRoaming", val);
            Util.Trace("SetConnectWhenRoaming - EXIT");
        }
        #endregion
        public void CheckForOldTraveler()
        {
            Util.Trace("CheckForOldTraveler - ENTRY");
            // Migration is keyed on the client's executable. If it is present and old,
            // traveler.properties is rebuilt from the registry; if it is absent, any leftover
            // traveler.properties is deleted. Either way RefreshAllApps runs so appDataTable
            // matches the files, and any exception is traced rather than thrown.
            try
            {
                bool doesTravelerExeExist = System.IO.File.Exists(@"\Windows\LotusTraveler.exe");
                bool doesTravelerPropsExist = System.IO.File.Exists(@"\EvnoVan\appConfig\traveler.properties");
                Util.Trace( "CheckForOldTraveler - doesTravelerExeExist = {0}",doesTravelerExeExist);
                //
                // if we don't have an exe, we don't have a running Traveler
                //
                if (doesTravelerExeExist)
                {
                    // Check registry to get version
                    string path = Registry.LocalMachine + "\\Software\\IBM\\Lotus\\Notes Traveler";
                    // ClientVersion may be missing in 8.5.1, so default to "8.5.1.0"
                    string versionFromRegistry = (string)Registry.GetValue(path, "ClientVersion", "");
                    if (String.IsNullOrEmpty(versionFromRegistry))
                    {
                       // An empty or missing ClientVersion is replaced by this default string, so
                       // the old-version test below treats it as old.
                       versionFromRegistry = "8.5.1.0";
                    }
                    string buildNumberFromRegistry = (string)Registry.GetValue(path, "Build Number", "");
                    if( ! String.IsNullOrEmpty(versionFromRegistry)  )
                    {
                        Util.Trace("CheckForOldTraveler - versionFromRegistry = {0}",versionFromRegistry);
                    }
                    if (!String.IsNullOrEmpty(buildNumberFromRegistry))
                    {
                        Util.Trace("CheckForOldTraveler - buildNumberFromRegistry = {0}",buildNumberFromRegistry);
                        versionFromRegistry = versionFromRegistry + " " + buildNumberFromRegistry;
                    }
                    // Any combined string containing this build id is replaced whole with a fixed
                    // string that starts with 8.0, so it is treated as old below.
                    if( versionFromRegistry.IndexOf("200903032231") >0)
                    {
                        versionFromRegistry = "8.0.1.3 200903032231";
                    }
                    if (versionFromRegistry != null && 
                        versionFromRegistry != "0" && 
                        !versionFromRegistry.StartsWith("8.5.0") &&
                        !versionFromRegistry.StartsWith("8.5.1") &&
                        !versionFromRegistry.StartsWith("8.0"))
                    {
                        // Traveler is not the old one, but is newer than 8.5.1
                        return ;
                    }
                    //
                    // if this is a pre 8.5.2 Traveler, we need to add it to our list of available apps!
                    //
                    Util.Trace("CheckForOldTraveler - old Traveler (pre 8.5.2) is detected");
                    // This object is written to disk, not added to the table; the table entry
                    // comes from RefreshAllApps reading the file back.
                    AppData ad = new AppData();
                    ad.name = "Lotus Traveler";
                    Util.Trace("CheckForOldTraveler - Setting App version to {0}", versionFromRegistry);
                    ad.version = versionFromRegistry;
                    //
                    // get traveler values from registry
                    //
                    string tPath = Registry.LocalMachine + "\\Software\\IBM\\Lotus\\Notes Traveler\\Sync";
                    string serverFromRegistry = (string)Registry.GetValue(tPath, "Server", "");
                    bool sslEnabled = false;
                    int port = 80;
                    // Any value starting with "1" turns SSL on. The port is then read from
                    // HTTPSPort, otherwise from HTTPPort, each defaulting to its scheme's standard
                    // port.
                    string sslEnabledString = (string)Registry.GetValue(tPath, "SSLEnabled", "0");
                    if (sslEnabledString != null && sslEnabledString.StartsWith("1"))
                    {
                        sslEnabled = true;
                    }
                    if (sslEnabled)
                    {
                        port = (int)Registry.GetValue(tPath, "HTTPSPort", 443);
                    }
                    else
                    {
                        port = (int)Registry.GetValue(tPath, "HTTPPort", 80);
                    }
                    string useridFromRegistry = (string)Registry.GetValue(tPath, "UserID", "");
                    Util.Trace("ssl = {0} port = {1} servlet = {2} userid = {3}", sslEnabled, port, serverFromRegistry, useridFromRegistry);
                    if (serverFromRegistry != null && serverFromRegistry.Length > 0)
                    {
                        // Null characters at either end of the registry string are stripped before
                        // use.
                        string serverBuffer = serverFromRegistry.Trim('\0');
                        // The port is added after the host only when it differs from the scheme's
                        // default. For example, SSL on with 8443 gives "host:8443/servlet" from
                        // "host/servlet", while SSL off with 80 leaves "host" unchanged.
                        if ((sslEnabled && port != 443) || (!sslEnabled && port != 80))
                        {
                            int schemeIndex = serverBuffer.IndexOf("://");
                            int pathIndex = serverBuffer.IndexOf('/', schemeIndex < 0 ? 0 : schemeIndex + 3);
                            serverBuffer = pathIndex > -1 ? serverBuffer.Insert(pathIndex, ":" + port) : serverBuffer + ":" + port;
                        }
                        Util.Trace("CheckForOldTraveler - Setting running appData server to {0}", serverBuffer);
                        ad.server = String.Copy(serverBuffer);
                    }
                    if (useridFromRegistry != null && useridFromRegistry.Length > 0)
                    {
                        string useridBuffer = useridFromRegistry.Trim('\0');
                        Util.Trace("CheckForOldTraveler - Setting running appData userid to {0}", useridBuffer);
                        ad.userid = String.Copy(useridBuffer);
                    }
                    //
                    // password stored in plaintext or encrypted?
                    //
                    tPath = Registry.LocalMachine + "\\Software\\IBM\\Lotus\\Notes Traveler\\Sync";
                    // The "" default means a missing value still goes through Util.Clic_Decrypt.
                    // The returned pointer is read as a Unicode string, and a null result leaves
                    // ad.password unset.
                    string pwFromRegistry = (string)Registry.GetValue(tPath, "Password", "");
                    if (pwFromRegistry != null)
                    {
                        IntPtr decryptedPW = Util.Clic_Decrypt(pwFromRegistry);
                        string decryptedPWString = Marshal.PtrToStringUni(decryptedPW);
                        if (decryptedPWString != null)
                        {
                            ad.password = decryptedPWString;
                        }
                    }
                    // The file is written under the same fixed name the else branch deletes. The
                    // configFile set next is only on this local object.
                    Util.AppDataToEncryptedFile(ad, @"\EvnoVan\appConfig\traveler.properties");
                    ad.configFile = @"traveler.properties";
                    //
                    // refresh traveler in AppData hashtable
                    //
                    RefreshAllApps();
                }
                else
                {
                    // With no executable, a leftover traveler.properties is removed and the table
                    // reloaded so its entry disappears; if neither file exists, nothing changes.
                    if( doesTravelerPropsExist)
                    {
                        // no exe, but old traveler.properties exist, time to blow away the old file!
                        System.IO.File.Delete(@"\EvnoVan\appConfig\traveler.properties");
                        // and clean out our array
                        RefreshAllApps();
                        
                    }
                }
            }
            catch (Exception e)
            {
                Util.Trace("CheckForOldTraveler - e.Message = {0} e = {1}", e.Message, e.ToString());
            }
            Util.Trace("CheckForOldTraveler - EXIT");
        }
        /// <summary>
        /// dynamically generates a traveler bootstrap from the traveler.properties file
        /// this mechanism has *no* defense for a user's unsynchronized changes
        /// should only be called if updates are proceeding
        /// </summary>
        public void PopulateTravelerBootstrapFromLMIAppConfigFile(AppData appData)
        {
            Util.Trace("PopulateTravelerBootstrapFromLMIAppConfigFile - ENTRY");
            try
            {
                // The old file is deleted before anything is parsed, so if the Uri below is
                // rejected the method ends in the catch with no bootstrap file at all.
                System.IO.File.Delete(@"\My Documents\bootstrap.nts");
                Util.Trace("PopulateTravelerBootstrapFromLMIAppConfigFile - Setting userid to {0}", appData.userid);
                // appData.server must be an absolute URI for Uri to accept it; the host, port and
                // path written below all come from it.
                Uri serverUri = new Uri(appData.server);
                Util.Trace("PopulateTravelerBootstrapFromLMIAppConfigFile - Server = {0}", appData.server);
                int useHttps = 1;
                // Only plain http turns SSL off; any other scheme, including https, writes 1.
                if (serverUri.Scheme == Uri.UriSchemeHttp)
                {
                    useHttps = 0;
                }
                string bootstrap = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                    "<!DOCTYPE profiledocument SYSTEM \"deviceConfig.dtd\">\r\n" +
                    "<profiledocument name='devprofile' username='00000000-0000-0000-0000-000000000000'>\r\n" +
                    "<item name='devPuserid'><text>{0}</text></item>\r\n" +
                    "<item name='devPprimary'><text>{1}</text></item>\r\n" +
                    "<item name='devPSSL'><text>{2}</text></item>\r\n" +
                    "<item name='devPsyncP'><number>{3}</number></item>\r\n" +
                    "<item name='devPsyncPS'><number>{4}</number></item>\r\n" +
                    "<item name='devPservR'><text>{5}</text></item>\r\n" +
                    "</profiledocument>";
                string bootstrapData = String.Format(bootstrap,appData.userid,
                    serverUri.Host, 
                    useHttps, 
                    serverUri.Port,
                    serverUri.Port,
                    serverUri.PathAndQuery);
                // Disposing the writer flushes the buffered text to the file and closes it, also
                // when Write throws.
                using (TextWriter writer = new StreamWriter(@"\My Documents\bootstrap.nts"))
                {
                    writer.Write(bootstrapData);
                }
            }
            catch (Exception e)
            {
                Util.Trace("PopulateTravelerBootstrapFromLMIAppConfigFile - e.Message = {0} e = {1}", e.Message, e.ToString());
            }

            Util.Trace("PopulateTravelerBootstrapFromLMIAppConfigFile - EXIT");
        }
        /// <summary>
        /// Creates the data root first, then appConfig beneath it. Each step's failure is traced,
        /// and the other step is still tried.
        /// </summary>
        private void EnsureLMIDirExists()
        {
            // Main Update Directory
            if (!Directory.Exists(@"\EvnoVan"))
            {
                try
                {
                    Directory.CreateDirectory(@"\EvnoVan");
                }
                catch (Exception e)
                {
                    Util.Trace("EnsureLMIDirExists - Main dir e.Message = {0} e = {1}", e.Message, e.ToString());
                }
            }
            // App Config
            if (!Directory.Exists(@"\EvnoVan\appConfig"))
            {
                try
                {
                    Directory.CreateDirectory(@"\EvnoVan\appConfig");
                }
                catch (Exception e)
                {
                    Util.Trace("EnsureLMIDirExists - App dir e.Message = {0} e = {1}", e.Message, e.ToString());
                }
            }
        }
        #endregion
        /// <summary>
        /// Enqueues appData only if Queue.Contains, which compares with AppData's Equals, finds no
        /// match. It returns true when the item was added and false when it was already queued, and
        /// it uses no configuration state.
        /// </summary>
        public static bool InsertNoDuplicates(Queue<AppData> queue, AppData appData)
        {
            Util.Trace("InsertNoDuplicates - ENTRY");
            bool rc = false;
            if (queue.Contains(appData))
            {
                Util.Trace("InsertNoDuplicates - app already in queue");
            }
            else
            {
                queue.Enqueue(appData);
                rc = true;
            }
            Util.Trace("InsertNoDuplicates - EXIT rc({0})", rc);
            return rc;
        }
    }
}
