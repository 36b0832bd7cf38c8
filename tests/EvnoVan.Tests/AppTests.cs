/*
 * Drives the main window's jobs end to end as a user would. Each test creates a Device, which
 * empties the device folders and registry keys, then seeds apps, licence files or the old client's
 * registry values. It then starts EvnoVan on the shared UI thread and waits for its forms. Menu
 * items are clicked by index path through Device.Click. Results are read from the app list, from
 * files, from registry values and from the lines the separate service process prints. Disposing
 * the Device closes leftover forms and kills the service, so each test runs inside its using
 * block.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace EvnoVan.Tests
{
    /// <summary>The jobs of the main window: start, licence, welcome, settings, about, migration, uninstall.</summary>
    public class AppTests
    {
        /// <summary>
        /// Root key of the old client's values; InstallOldTraveler writes under it and its Sync
        /// subkey, and the migration tests change values there between checks.
        /// </summary>
        private const string Traveler = @"HKEY_LOCAL_MACHINE\Software\IBM\Lotus\Notes Traveler";

        [Fact]
        public void StartListsEachAppAndRegistersWithTheService()
        {
            // The constructor wipes /EvnoVan, /Windows, /Program Files and the test registry keys,
            // so the apps added below are the only ones found.
            using (Device device = new Device())
            {
                // The list shows name and version joined by a space, so these two apps are
                // expected as "Mail 2.0" and "Notes 1.5 build7".
                Device.AddApp("mail.properties", "Mail", "2.0", "mail.example");
                Device.AddApp("notes.properties", "Notes", "1.5 build7", "notes.example");
                // The service starts before the app so its registration line can be seen;
                // StartService returns only after the service printed its window line.
                device.StartService();
                device.StartApp();
                MainFormNoTouch main = Device.Wait<MainFormNoTouch>();
                Device.AssertListed(main, "Mail 2.0", "Notes 1.5 build7");
                // Registration is seen only in the service's printed line, which carries the
                // handle of this main window's message window; WaitFor polls it for up to 30
                // seconds.
                Device.WaitFor(() => device.ServiceSaid("message 1025 (" + main.MsgWin.Hwnd + ")"), "register");
            }
        }

        /// <summary>
        /// Writes licence texts in two languages under the folder named by the registry value,
        /// installs one app, and returns the licence screen showing the LA_en text.
        /// </summary>
        private static TextBoxForm StartWithLicence(Device device)
        {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\System\Explorer\Shell Folders", "Program Files", @"\Program Files");
            Directory.CreateDirectory("/Program Files/EvnoVan");
            File.WriteAllText("/Program Files/EvnoVan/LA_en", "Licence terms");
            File.WriteAllText("/Program Files/EvnoVan/LA_de", "Lizenz");
            Device.AddApp("mail.properties", "Mail", "2.0", "mail.example");
            device.StartApp();
            TextBoxForm licence = Device.Wait<TextBoxForm>();
            Assert.Equal("Licence terms", Device.Find<TextBox>(licence, "licenseBox").Text);
            return licence;
        }

        [Fact]
        public void AcceptingTheLicenceDeletesItsFilesAndGoesOn()
        {
            using (Device device = new Device())
            {
                // Index 0 accepts: the main window then lists the one app, and both LA_ files are
                // gone.
                Device.Click(StartWithLicence(device), 0);
                Device.AssertListed(Device.Wait<MainFormNoTouch>(), "Mail 2.0");
                Assert.Empty(Directory.GetFiles("/Program Files/EvnoVan", "LA_*"));
            }
        }

        [Fact]
        public void DecliningTheLicenceClosesTheProgram()
        {
            using (Device device = new Device())
            {
                // Index 1 declines: the program ends and the licence files are left in place.
                Device.Click(StartWithLicence(device), 1);
                Assert.True(device.AppEnded());
                Assert.True(File.Exists("/Program Files/EvnoVan/LA_en"));
            }
        }

        [Fact]
        public void WelcomeLeadsToAppSettingsWhoseExitClosesTheProgram()
        {
            using (Device device = new Device())
            {
                // With no app and no licence file, the first form is the welcome screen.
                device.StartApp();
                Device.Click(Device.Wait<TextBoxForm>(), 1); // Next
                AppSettingsForm appSettings = Device.Wait<AppSettingsForm>();
                // The settings screen reached this way shows Exit on its second item, and clicking
                // it ends the program.
                Assert.Equal(Properties.Resources.Exit, appSettings.Menu.MenuItems[1].Text);
                Device.Click(appSettings, 1);
                Assert.True(device.AppEnded());
            }
        }

        [Fact]
        public void ExitOnTheWelcomeScreenClosesTheProgram()
        {
            using (Device device = new Device())
            {
                device.StartApp();
                // On the welcome screen index 0 ends the program, while index 1 goes on to app
                // settings.
                Device.Click(Device.Wait<TextBoxForm>(), 0);
                Assert.True(device.AppEnded());
            }
        }

        /// <summary>
        /// Main menu 0, sub-item 3; an app must already be installed so that the main window, not
        /// the welcome, comes up.
        /// </summary>
        private static SettingsForm OpenSettings(Device device)
        {
            device.StartApp();
            Device.Click(Device.Wait<MainFormNoTouch>(), 0, 3);
            return Device.Wait<SettingsForm>();
        }

        /// <summary>
        /// Reads both check boxes on the form's thread through Device.Find, in the order
        /// ask-before-downloading, connect-when-roaming.
        /// </summary>
        private static bool[] Choices(SettingsForm settings)
        {
            return new[] { Device.Find<CheckBox>(settings, "checkBoxAskBeforeDownloading").Checked,
                Device.Find<CheckBox>(settings, "checkBoxConnectWhenRoaming").Checked };
        }

        [Fact]
        public void SettingsAreKeptAndComeBackAtTheNextStart()
        {
            using (Device device = new Device())
            {
                Device.AddApp("mail.properties", "Mail", "2.0", "mail.example");
                SettingsForm settings = OpenSettings(device);
                Assert.Equal(new[] { true, false }, Choices(settings)); // the defaults, with no key yet
                Device.On(settings, () =>
                {
                    Device.Find<CheckBox>(settings, "checkBoxAskBeforeDownloading").Checked = false;
                    Device.Find<CheckBox>(settings, "checkBoxConnectWhenRoaming").Checked = true;
                });
                // Index 0 saves; the form must be closed before Done is clicked on the main
                // window.
                Device.Click(settings, 0);
                Device.WaitClosed(settings);
                Device.Click(Device.Wait<MainFormNoTouch>(), 1); // Done
                Assert.True(device.AppEnded());

                // A second start reads the saved choices back, so true,false became false,true,
                // and connectWhenRoaming is stored as 1 under the Installer key.
                settings = OpenSettings(device);
                Assert.Equal(new[] { false, true }, Choices(settings));
                Assert.Equal(1, Registry.GetValue(Device.Installer, "connectWhenRoaming", null));
                Device.On(settings, () => Device.Find<CheckBox>(settings, "checkBoxConnectWhenRoaming").Checked = false);
                Device.Click(settings, 1); // closes without saving
                Device.WaitClosed(settings);
                // Unchecking and leaving with index 1 leaves the stored 1 as it was.
                Assert.Equal(1, Registry.GetValue(Device.Installer, "connectWhenRoaming", null));
            }
        }

        [Fact]
        public void AboutShowsItsTextAndDoneDeregisters()
        {
            using (Device device = new Device())
            {
                Device.AddApp("mail.properties", "Mail", "2.0", "mail.example");
                device.StartService();
                device.StartApp();
                MainFormNoTouch main = Device.Wait<MainFormNoTouch>();
                // Main menu 0, sub-item 4 opens the About screen.
                Device.Click(main, 0, 4);
                TextBoxForm about = Device.Wait<TextBoxForm>();
                // The resource text marks line breaks as /n, and the label shows them as CRLF.
                Assert.Equal(Properties.Resources.AboutText.Replace("/n", "\r\n"), Device.Find<Label>(about, "textBox").Text);
                Device.Click(about, 0);
                Device.WaitClosed(about);
                Device.Click(main, 1);
                Assert.True(device.AppEnded());
                // After Done the service prints message 1026 with the same handle, which the test
                // takes as deregistration.
                Device.WaitFor(() => device.ServiceSaid("message 1026 (" + main.MsgWin.Hwnd + ")"), "deregister");
            }
        }

        /// <summary>The old client's registry values and executable.</summary>
        public static void InstallOldTraveler(string sslEnabled, int port, string password)
        {
            // The old executable in /Windows is what the migration test deletes later to make the
            // migrated app go.
            Directory.CreateDirectory("/Windows");
            File.WriteAllText("/Windows/LotusTraveler.exe", "old client");
            Registry.SetValue(Traveler, "ClientVersion", "8.5.1.0");
            Registry.SetValue(Traveler, "Build Number", "201001011200");
            Registry.SetValue(Traveler + @"\Sync", "Server", "traveler.example");
            Registry.SetValue(Traveler + @"\Sync", "SSLEnabled", sslEnabled);
            // The port goes under HTTPSPort when sslEnabled is "1" and under HTTPPort otherwise.
            Registry.SetValue(Traveler + @"\Sync", sslEnabled == "1" ? "HTTPSPort" : "HTTPPort", port);
            Registry.SetValue(Traveler + @"\Sync", "UserID", "alice");
            // The old client kept its password as the hex of its cipher's bytes.
            Util.LMI_Encrypt_File(password, @"\EvnoVan\cipher.tmp");
            // Each cipher byte becomes two uppercase hex digits, so 3 bytes give 6 characters.
            string hex = String.Concat(File.ReadAllBytes("/EvnoVan/cipher.tmp").Select(b => b.ToString("X2")));
            Registry.SetValue(Traveler + @"\Sync", "Password", hex);
        }

        public static string Decrypted(string file)
        {
            // The decrypted result comes back as a pointer to a UTF-16 string and is copied into a
            // managed string.
            return Marshal.PtrToStringUni(Util.LMI_Decrypt_File(file));
        }

        [Fact]
        public void TheOldClientBecomesAnAppAndLeavesWithItsExecutable()
        {
            using (Device device = new Device())
            {
                InstallOldTraveler("1", 8443, "secret");
                device.StartApp();
                MainFormNoTouch main = Device.Wait<MainFormNoTouch>();
                Device.AssertListed(main, "Lotus Traveler 8.5.1.0 201001011200");
                string properties = Decrypted(@"\EvnoVan\appConfig\traveler.properties");
                // The migrated file holds server, user and password in this order, each line
                // ending in a bare newline.
                Assert.Contains("Server=traveler.example\nUserid=alice\nPassword=secret\n", properties);
                Assert.Contains("Port=8443\n", properties);

                // With the executable gone, the next start drops the migrated app and deletes its
                // properties file.
                File.Delete("/Windows/LotusTraveler.exe");
                Device.Click(main, 1);
                Assert.True(device.AppEnded());
                device.StartApp();
                Device.Click(Device.Wait<TextBoxForm>(), 0); // the welcome: no app is left
                Assert.True(device.AppEnded());
                Assert.False(File.Exists("/EvnoVan/appConfig/traveler.properties"));
            }
        }

        [Fact]
        public void TheOldClientsPortGoesBeforeItsPathAndItsDefaultPortIsLeftOut()
        {
            using (Device device = new Device())
            {
                // With SSL off and port 80, no Port line is written; CheckForOldTraveler is called
                // directly, without starting the app.
                InstallOldTraveler("0", 80, "pw");
                new LMIConfiguration().CheckForOldTraveler();
                Assert.DoesNotContain("Port=", Decrypted(@"\EvnoVan\appConfig\traveler.properties"));

                // A server value with a path is split: the path goes to DocPath, the host to
                // Server, and port 8080 is written before both.
                Registry.SetValue(Traveler + @"\Sync", "Server", "traveler.example/servlet/traveler");
                Registry.SetValue(Traveler + @"\Sync", "HTTPPort", 8080);
                new LMIConfiguration().CheckForOldTraveler();
                Assert.Contains("Port=8080\nDocPath=/servlet/traveler\nServer=traveler.example\n",
                    Decrypted(@"\EvnoVan\appConfig\traveler.properties"));
            }
        }

        [Fact]
        public void UninstallRemovesThePackagesFilesAndItsApp()
        {
            using (Device device = new Device())
            {
                // The .unload file lists the package's files, one backslash path per line;
                // uninstall deletes each of them and the list itself.
                InstallOldTraveler("1", 443, "secret");
                Directory.CreateDirectory("/Windows/AppMgr");
                File.WriteAllText("/Windows/traveler.dll", "library");
                File.WriteAllText("/Windows/AppMgr/IBM Lotus Notes Traveler.unload", "\\Windows\\LotusTraveler.exe\n\\Windows\\traveler.dll\n");
                device.StartApp();
                MainFormNoTouch main = Device.Wait<MainFormNoTouch>();
                Device.AssertListed(main, "Lotus Traveler 8.5.1.0 201001011200");
                // Main menu 0, sub-item 1 uninstalls, after which the list is empty.
                Device.Click(main, 0, 1);
                Device.AssertListed(main);
                Assert.False(File.Exists("/Windows/traveler.dll"));
                Assert.False(File.Exists("/Windows/AppMgr/IBM Lotus Notes Traveler.unload"));
            }
        }
    }
}
