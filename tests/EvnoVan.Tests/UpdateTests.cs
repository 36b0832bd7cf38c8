using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace EvnoVan.Tests
{
    /// <summary>Installing and updating apps through the updater service stand-in, answered as a user does.</summary>
    public class UpdateTests
    {
        public static string Text(string resource, string name)
        {
            return String.Format(resource, name);
        }

        /// <summary>The server apps.example offers Sample App in this version; it installs one file.</summary>
        public static void OfferSample(Device device, string version, string issuer = null)
        {
            device.Offer("apps.example", "sample", "AppName=Sample App\nVersion=" + version + (issuer == null ? "" : "\nIssuer=" + issuer),
                "Program Files/Sample App/" + version + ".txt");
        }

        public static MainFormNoTouch StartWithSample(Device device, int pollSeconds = 0)
        {
            Device.AddApp("sample.properties", "Sample App", "1.0", "apps.example");
            device.StartService(pollSeconds);
            device.StartApp();
            MainFormNoTouch main = Device.Wait<MainFormNoTouch>();
            Device.AssertListed(main, "Sample App 1.0");
            return main;
        }

        public static AppSettingsForm EnterServer(string address)
        {
            AppSettingsForm appSettings = Device.Wait<AppSettingsForm>();
            Device.On(appSettings, () =>
            {
                Device.Find<TextBox>(appSettings, "serverTextBox").Text = address;
                Device.Find<TextBox>(appSettings, "useridTextBox").Text = "bob";
                Device.Find<TextBox>(appSettings, "passwordTextBox").Text = "pw";
            });
            Device.Click(appSettings, 0);
            return appSettings;
        }

        private static void AssertNewAppInstalled(AppSettingsForm appSettings, params string[] listed)
        {
            Assert.Equal(Text(Properties.Resources.DownloadAndInstallQuery, "Sample App"), Device.Answer(DialogResult.Yes));
            Assert.Equal(Text(Properties.Resources.UpdateReadyForInstall, "Sample App"), Device.Answer(DialogResult.OK));
            Device.WaitClosed(appSettings);
            Assert.Equal(DialogResult.Yes, appSettings.DialogResult);
            Device.AssertListed(Device.Wait<MainFormNoTouch>(), listed);
            Assert.True(File.Exists("/Program Files/Sample App/1.0.txt"));
            string bootstrap = File.ReadAllText("/My Documents/bootstrap.nts");
            Assert.Contains("<item name='devPuserid'><text>bob</text></item>\r\n<item name='devPprimary'><text>apps.example</text></item>\r\n" +
                "<item name='devPSSL'><text>1</text></item>\r\n<item name='devPsyncP'><number>8443</number></item>", bootstrap);
            Assert.Contains("<item name='devPservR'><text>/servlet/sync</text></item>", bootstrap);
        }

        [Fact]
        public void InstallAnApplicationFromTheMenu()
        {
            using (Device device = new Device())
            {
                OfferSample(device, "1.0");
                Device.AddApp("mail.properties", "Mail", "2.0", "mail.example");
                device.StartService();
                device.StartApp();
                Device.Click(Device.Wait<MainFormNoTouch>(), 0, 2);
                AssertNewAppInstalled(EnterServer("https://apps.example:8443/servlet/sync"), "Sample App 1.0", "Mail 2.0");
            }
        }

        [Fact]
        public void InstallAnApplicationFromTheFirstStartLeavesTheControllerFreeForTheNextCheck()
        {
            using (Device device = new Device())
            {
                OfferSample(device, "1.0");
                device.StartService();
                device.StartApp();
                Device.Click(Device.Wait<TextBoxForm>(), 1); // Next
                AssertNewAppInstalled(EnterServer("https://apps.example:8443/servlet/sync"), "Sample App 1.0");
                Device.Click(Device.Wait<MainFormNoTouch>(), 0, 0);
                Assert.Equal(Text(Properties.Resources.NoUpdateFound, "Sample App"), Device.Answer(DialogResult.OK));
            }
        }

        [Fact]
        public void DecliningANewAppOrAServerThatDoesNotAnswerLeavesNoNewApp()
        {
            using (Device device = new Device())
            {
                OfferSample(device, "1.0");
                Device.AddApp("mail.properties", "Mail", "2.0", "mail.example");
                device.StartService();
                device.StartApp();
                MainFormNoTouch main = Device.Wait<MainFormNoTouch>();
                Device.Click(main, 0, 2);
                EnterServer("http://apps.example/");
                Assert.Equal(Text(Properties.Resources.DownloadAndInstallQuery, "Sample App"), Device.Answer(DialogResult.No));
                Device.WaitFor(() => !File.Exists("/EvnoVan/appConfig/sample.properties"), "the new app's file to go");

                EnterServer("http://nowhere.example/");
                Assert.Equal(Properties.Resources.ErrorConnectingToServer, Device.Answer(DialogResult.OK));
                Device.Click(Device.Wait<AppSettingsForm>(), 1);
                Device.AssertListed(main, "Mail 2.0");
            }
        }

        [Fact]
        public void CheckForUpdateFindsNoNewerVersion()
        {
            using (Device device = new Device())
            {
                OfferSample(device, "1.0");
                Device.Click(StartWithSample(device), 0, 0);
                Assert.Equal(Text(Properties.Resources.NoUpdateFound, "Sample App"), Device.Answer(DialogResult.OK));
            }
        }

        [Fact]
        public void AnUpdateChosenWithEnterIsDownloadedAndInstalled()
        {
            using (Device device = new Device())
            {
                OfferSample(device, "2.0");
                MainFormNoTouch main = StartWithSample(device);
                ListView list = Device.Find<ListView>(main, "appsListView");
                main.BeginInvoke(new Action(() => typeof(ListView).GetMethod("OnItemActivate", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(list, new object[] { EventArgs.Empty })));
                Assert.Equal(Text(Properties.Resources.DownloadAndInstallUpdateQuery, "Sample App"), Device.Answer(DialogResult.Yes));
                Assert.Equal(Text(Properties.Resources.UpdateReadyForInstall, "Sample App"), Device.Answer(DialogResult.OK));
                Device.AssertListed(main, "Sample App 2.0");
                Assert.True(File.Exists("/Program Files/Sample App/2.0.txt"));
            }
        }

        [Fact]
        public void DecliningAnUpdateChecksItAgainInADay()
        {
            using (Device device = new Device())
            {
                OfferSample(device, "2.0");
                Device.Click(StartWithSample(device), 0, 0);
                Assert.Equal(Text(Properties.Resources.DownloadAndInstallUpdateQuery, "Sample App"), Device.Answer(DialogResult.No));
                Assert.Equal(Text(Properties.Resources.UpdateInADay, "Sample App"), Device.Answer(DialogResult.OK));
                Device.WaitFor(() => device.ServiceSaid("check sample.properties again in 86400000 ms"), "the deferred check");
            }
        }
    }
}
