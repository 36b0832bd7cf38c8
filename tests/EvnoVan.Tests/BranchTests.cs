/*
 * Covers the less common paths of the update job, using the helpers imported from UpdateTests. A
 * check is started from main menu 0,0, and each message box is read and answered through
 * Device.Answer in the order the job shows them. Results come from the message-box texts, the
 * service's printed lines, the trusted-issuer list and the app list.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static EvnoVan.Tests.UpdateTests;

namespace EvnoVan.Tests
{
    /// <summary>The update jobs' other branches: trust, roaming, cancel, service-initiated, install failure.</summary>
    public class BranchTests
    {
        /// <summary>
        /// A deferred update shows the one-day notice for Sample App, and the service then prints a
        /// recheck of sample.properties after 86400000 ms, which is 24 hours.
        /// </summary>
        private static void AssertUpdateDeferred(Device device)
        {
            Assert.Equal(Text(Properties.Resources.UpdateInADay, "Sample App"), Device.Answer(DialogResult.OK));
            Device.WaitFor(() => device.ServiceSaid("check sample.properties again in 86400000 ms"), "the deferred check");
        }

        /// <summary>
        /// The untrusted-certificate text takes the issuer and a double CRLF as its two format
        /// arguments.
        /// </summary>
        private static string Untrusted(string issuer)
        {
            return String.Format(Properties.Resources.UntrustedCert, issuer, "\r\n\r\n");
        }

        [Fact]
        public void AnUntrustedIssuerIsAskedAboutAtTheCheckAndAtTheDownload()
        {
            using (Device device = new Device())
            {
                OfferSample(device, "2.0", "CA One");
                MainFormNoTouch main = StartWithSample(device);
                Device.Click(main, 0, 0);
                // Answering No at the check ends the job: a second later the service has printed
                // no message 1027, the line the cancel test waits on as the download.
                Assert.Equal(Untrusted("CA One"), Device.Answer(DialogResult.No));
                Thread.Sleep(1000); // the controller's job ends
                Assert.False(device.ServiceSaid("message 1027"));
                Device.Click(main, 0, 0);
                // Trusting the issuer at the check goes on to the download question.
                Assert.Equal(Untrusted("CA One"), Device.Answer(DialogResult.Yes));
                // the server's certificate changes before the download
                Assert.Equal(Text(Properties.Resources.DownloadAndInstallUpdateQuery, "Sample App"),
                    Device.Answer(DialogResult.Yes, () => OfferSample(device, "2.0", "CA Two")));
                // Only CA One is trusted at this point, so the offer now signed by CA Two is asked
                // about again before the install.
                Assert.Equal(new[] { "CA One" }, Util.getTrustedIssuer());
                Assert.Equal(Untrusted("CA Two"), Device.Answer(DialogResult.Yes));
                Assert.Equal(Text(Properties.Resources.UpdateReadyForInstall, "Sample App"), Device.Answer(DialogResult.OK));
                // The newly trusted issuer is put ahead of the earlier one.
                Assert.Equal(new[] { "CA Two", "CA One" }, Util.getTrustedIssuer());
                Device.AssertListed(main, "Sample App 2.0");
            }
        }

        [Fact]
        public void RoamingAsksBeforeConnectingUnlessAllowed()
        {
            using (Device device = new Device())
            {
                // With this phone status set, the check asks the roaming question, and declining
                // it keeps the service from printing message 1028.
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\System\State\Phone", "Status", 0x201);
                OfferSample(device, "1.0");
                MainFormNoTouch main = StartWithSample(device);
                Device.Click(main, 0, 0);
                Assert.Equal(Properties.Resources.RoamingConfirmation, Device.Answer(DialogResult.No));
                Thread.Sleep(1000);
                Assert.False(device.ServiceSaid("message 1028"));

                // With roaming allowed, the same check asks nothing and reports that 1.0, the
                // listed version, needs no update.
                main.config.SetConnectWhenRoaming(true);
                Device.Click(main, 0, 0);
                Assert.Equal(Text(Properties.Resources.NoUpdateFound, "Sample App"), Device.Answer(DialogResult.OK));
            }
        }

        [Fact]
        public void CancelStopsTheDownloadAndDefersTheUpdate()
        {
            using (Device device = new Device())
            {
                OfferSample(device, "2.0");
                MainFormNoTouch main = StartWithSample(device);
                Device.Click(main, 0, 0);
                // Cancel is clicked only after the service prints message 1027 (1), once the
                // download is running.
                Device.Answer(DialogResult.Yes);
                Device.WaitFor(() => device.ServiceSaid("message 1027 (1)"), "the download");
                // Menu item 0 of the progress dialog cancels; the deferral notice comes first, the
                // service then reports the canceled download, and 1.0 stays listed.
                Device.Click(main.progressDialogForm, 0);
                AssertUpdateDeferred(device);
                Device.WaitFor(() => device.ServiceSaid("download of sample.properties canceled"), "the service to stop");
                Device.AssertListed(main, "Sample App 1.0");
            }
        }

        [Fact]
        public void AnUpdateTheServiceFindsReachesTheUser()
        {
            using (Device device = new Device())
            {
                OfferSample(device, "2.0");
                // With the extra argument no menu is clicked: the download question comes up
                // without the user starting a check.
                MainFormNoTouch main = StartWithSample(device, 1);
                Assert.Equal(Text(Properties.Resources.DownloadAndInstallUpdateQuery, "Sample App"), Device.Answer(DialogResult.Yes));
                Assert.Equal(Text(Properties.Resources.UpdateReadyForInstall, "Sample App"), Device.Answer(DialogResult.OK));
                Device.AssertListed(main, "Sample App 2.0");
            }
        }

        [Fact]
        public void AnInstallerThatCannotStartIsRetriedThenTheUpdateDeferredOrTheNewAppDropped()
        {
            using (Device device = new Device())
            {
                OfferSample(device, "2.0");
                MainFormNoTouch main = StartWithSample(device);
                // PATH is saved because RemoveInstaller resets it to the system path without the
                // stubs folder, so wceload.exe can no longer be started by name.
                string path = Environment.GetEnvironmentVariable("PATH");
                Device.RemoveInstaller();
                Device.Click(main, 0, 0);
                Device.Answer(DialogResult.Yes);
                Device.Answer(DialogResult.OK); // ready for install
                Assert.Equal(Properties.Resources.ErrorInstalling, Device.Answer(DialogResult.Cancel)); // told once
                AssertUpdateDeferred(device);
                // After the failure the Downloads folder is empty and the old version is still
                // listed.
                Assert.Empty(Directory.GetFiles("/EvnoVan/Downloads"));
                Device.AssertListed(main, "Sample App 1.0");

                // the package is kept for the retry, which finds the installer back
                OfferSample(device, "3.0");
                Device.Click(main, 0, 0);
                Device.Answer(DialogResult.Yes);
                Device.Answer(DialogResult.OK);
                // PATH is restored before Retry is answered, so the retry finds the installer and
                // 3.0 is installed into Program Files.
                Assert.Equal(Properties.Resources.ErrorInstalling,
                    Device.Answer(DialogResult.Retry, () => Environment.SetEnvironmentVariable("PATH", path)));
                Device.AssertListed(main, "Sample App 3.0");
                Assert.True(File.Exists("/Program Files/Sample App/3.0.txt"));
                Device.RemoveInstaller();

                // a new app that can't be installed is not kept
                device.Offer("new.example", "notes", "AppName=Notes\nVersion=1.0", "Program Files/Notes/1.0.txt");
                // Main menu 0, sub-item 2 adds an app from the server address typed in through
                // EnterServer.
                Device.Click(main, 0, 2);
                EnterServer("http://new.example/");
                Device.Answer(DialogResult.Yes);
                Device.Answer(DialogResult.OK); // ready for install
                Assert.Equal(Properties.Resources.ErrorInstalling, Device.Answer(DialogResult.Cancel));
                // Cancelling a failed install of a new app deletes its properties file; once the
                // app-settings screen closes, only Sample App 3.0 is listed.
                Device.WaitFor(() => !File.Exists("/EvnoVan/appConfig/notes.properties"), "the new app's file to go");
                Device.Click(Device.Wait<AppSettingsForm>(), 1);
                Device.AssertListed(main, "Sample App 3.0");
            }
        }
    }
}
