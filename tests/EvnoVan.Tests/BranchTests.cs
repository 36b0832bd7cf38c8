using System;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static EvnoVan.Tests.UpdateTests;

namespace EvnoVan.Tests
{
    /// <summary>The update jobs' other branches: roaming, cancel, service-initiated, install failure.</summary>
    public class BranchTests
    {
        private static void AssertUpdateDeferred(Device device)
        {
            Assert.Equal(Text(Properties.Resources.UpdateInADay, "Sample App"), Device.Answer(DialogResult.OK));
            Device.WaitFor(() => device.ServiceSaid("check sample.properties again in 86400000 ms"), "the deferred check");
        }

        [Fact]
        public void RoamingAsksBeforeConnectingUnlessAllowed()
        {
            using (Device device = new Device())
            {
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\System\State\Phone", "Status", 0x201);
                OfferSample(device, "1.0");
                MainFormNoTouch main = StartWithSample(device);
                Device.Click(main, 0, 0);
                Assert.Equal(Properties.Resources.RoamingConfirmation, Device.Answer(DialogResult.No));
                Thread.Sleep(1000);
                Assert.False(device.ServiceSaid("message 1028"));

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
                Device.Answer(DialogResult.Yes);
                Device.WaitFor(() => device.ServiceSaid("message 1027 (1)"), "the download");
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
                MainFormNoTouch main = StartWithSample(device, 1);
                Assert.Equal(Text(Properties.Resources.DownloadAndInstallUpdateQuery, "Sample App"), Device.Answer(DialogResult.Yes));
                Assert.Equal(Text(Properties.Resources.UpdateReadyForInstall, "Sample App"), Device.Answer(DialogResult.OK));
                Device.AssertListed(main, "Sample App 2.0");
            }
        }

        [Fact]
        public void AnInstallerThatCannotStartIsRetriedThenTheUpdateDeferred()
        {
            using (Device device = new Device())
            {
                OfferSample(device, "2.0");
                MainFormNoTouch main = StartWithSample(device);
                Device.RemoveInstaller();
                Device.Click(main, 0, 0);
                Device.Answer(DialogResult.Yes);
                Device.Answer(DialogResult.OK); // ready for install
                Assert.Equal(Properties.Resources.ErrorInstalling, Device.Answer(DialogResult.OK));
                Assert.Equal(Properties.Resources.ErrorInstalling, Device.Answer(DialogResult.Retry));
                Assert.Equal(Properties.Resources.ErrorInstalling, Device.Answer(DialogResult.OK));
                Assert.Equal(Properties.Resources.ErrorInstalling, Device.Answer(DialogResult.Cancel));
                AssertUpdateDeferred(device);
                Device.AssertListed(main, "Sample App 1.0");
            }
        }
    }
}
