/*
 * Checks the rules the jobs rest on one by one, without opening any window: cookie storage by key,
 * the app table and its duplicate-free queue, the encrypted .properties round trip, the bootstrap
 * file and the trusted-issuer list. Tests that touch files or the registry run inside a Device so
 * they start from empty folders and keys. The cookie test runs its own local HTTP listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace EvnoVan.Tests
{
    /// <summary>The rules the jobs rest on: cookies, the app table, the .properties round trip, the bootstrap, trusted issuers.</summary>
    public class RuleTests
    {
        [Fact]
        public void CookiesFromAResponseGoIntoTheNextRequestToThatHost()
        {
            HttpListener listener = new HttpListener();
            // The listener answers exactly two requests and is stopped before the third request is
            // built, which is never sent.
            listener.Prefixes.Add("http://127.0.0.1:18391/");
            listener.Start();
            ThreadPool.QueueUserWorkItem(state =>
            {
                // a later response sets one cookie more, and keeps the session's
                foreach (string setCookie in new[] { "LtpaToken2=abc; Path=/; HttpOnly, lang=en", "lang=de" })
                {
                    HttpListenerContext context = listener.GetContext();
                    // The first header holds two cookies separated by a comma; the second sets
                    // lang again with a new value.
                    context.Response.Headers.Add("Set-Cookie", setCookie);
                    context.Response.Close();
                }
            });
            CookieMap cookies = new CookieMap();
            for (int i = 0; i < 2; i++)
            {
                using (HttpWebResponse response = (HttpWebResponse)WebRequest.Create("http://127.0.0.1:18391/").GetResponse())
                {
                    // Cookies are stored under the key "host", not the URL's host, so lookups must
                    // use the same key.
                    cookies.StoreCookiesFromResponse("host", response);
                }
            }
            listener.Stop();
            HttpWebRequest next = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:18391/");
            Assert.True(cookies.PutCookiesInRequest("host", next));
            // lang=de from the later response replaces lang=en while LtpaToken2 is kept, each
            // followed by $Path="/".
            Assert.Equal("LtpaToken2=abc; $Path=\"/\"; lang=de; $Path=\"/\";", next.Headers["Cookie"].Trim());
            // A different key finds no cookies and returns false.
            Assert.False(cookies.PutCookiesInRequest("other", (HttpWebRequest)WebRequest.Create("http://127.0.0.1:18391/")));
        }

        [Fact]
        public void TheAppTableAndItsQueue()
        {
            LMIConfiguration config = new LMIConfiguration();
            AppData mail = new AppData();
            config.appDataTable.Add("Mail", mail);
            Assert.Same(mail, config.GetApp("Mail"));
            // A null name gives null.
            Assert.Null(config.GetApp(null));
            Assert.True(config.DoesAppExist("Mail"));
            Assert.True(config.RemoveApp("Mail"));
            Assert.False(config.RemoveApp("Mail"));
            Assert.False(config.DoesAppExist("Mail"));
            Queue<AppData> queue = new Queue<AppData>();
            // Inserting the same object twice adds it once, and the second call returns false.
            Assert.True(LMIConfiguration.InsertNoDuplicates(queue, mail));
            Assert.False(LMIConfiguration.InsertNoDuplicates(queue, mail));
        }

        [Fact]
        public void AServerUrlIsSplitIntoServerPortAndDocPath()
        {
            using (new Device())
            {
                AppData appData = new AppData();
                appData.name = "Mail";
                appData.version = "2.0";
                // From this URL the scheme is dropped, and port 8443 and path /servlet/sync are
                // written as their own lines before Server.
                appData.server = "https://mail.example:8443/servlet/sync";
                appData.userid = "bob";
                Util.AppDataToEncryptedFile(appData, @"\EvnoVan\appConfig\mail.properties");
                Assert.Equal("AppName=Mail\nVersion=2.0\nPort=8443\nDocPath=/servlet/sync\nServer=mail.example\nUserid=bob\n",
                    AppTests.Decrypted(@"\EvnoVan\appConfig\mail.properties"));
                // Reading back gives only the host in server, not the URL that was written.
                AppData read = Util.EncryptedFileToAppData(@"\EvnoVan\appConfig", "mail.properties");
                Assert.Equal(new[] { "Mail", "2.0", "mail.example", "bob" }, new[] { read.name, read.version, read.server, read.userid });
            }
        }

        [Fact]
        public void TheBootstrapHoldsHostPortSslAndPath()
        {
            using (new Device())
            {
                AppData appData = new AppData();
                appData.userid = "bob";
                // With no port in an http URL, the bootstrap holds SSL 0 and port 80.
                appData.server = "http://mail.example/servlet";
                new LMIConfiguration().PopulateTravelerBootstrapFromLMIAppConfigFile(appData);
                string bootstrap = File.ReadAllText("/My Documents/bootstrap.nts");
                Assert.Contains("<text>mail.example</text>", bootstrap);
                Assert.Contains("<item name='devPSSL'><text>0</text></item>\r\n<item name='devPsyncP'><number>80</number></item>", bootstrap);
                Assert.Contains("<text>/servlet</text>", bootstrap);
            }
        }

        [Fact]
        public void ANewTrustedIssuerComesFirstAndNoneTwice()
        {
            using (new Device())
            {
                Util.setTrustedIssuer("A");
                Util.setTrustedIssuer("B");
                // A is already listed, so setting it again adds nothing and the order stays B, A.
                Util.setTrustedIssuer("A");
                Assert.Equal(new[] { "B", "A" }, Util.getTrustedIssuer());
            }
        }
    }
}
