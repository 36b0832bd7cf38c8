// Stand-ins for the device's Microsoft.WindowsMobile.Status (SystemState.PhoneRoaming) and
// Microsoft.WindowsMobile.Configuration (ConfigurationManager.ProcessConfiguration).
using System;
using System.IO;
using System.Xml;
using Microsoft.Win32;

namespace Microsoft.WindowsMobile.Status
{
    public class SystemState
    {
        /// <summary>The roaming bit of the phone's status as the device keeps it in its registry.</summary>
        public static bool PhoneRoaming
        {
            get
            {
                object status = Registry.GetValue(@"HKEY_LOCAL_MACHINE\System\State\Phone", "Status", 0);
                return status is int && ((int)status & 0x200) != 0;
            }
        }
    }
}

namespace Microsoft.WindowsMobile.Configuration
{
    public class ConfigurationManager
    {
        /// <summary>
        /// Runs the UnInstall characteristics of a provisioning document: each package whose parm
        /// uninstall is 1 loses the files that the installer listed in \Windows\AppMgr\(package).unload.
        /// </summary>
        public static XmlDocument ProcessConfiguration(XmlDocument configDoc, bool metadata)
        {
            foreach (XmlElement package in configDoc.SelectNodes("//characteristic[@type='UnInstall']/characteristic[parm[@name='uninstall' and @value='1']]"))
            {
                string list = @"\Windows\AppMgr\" + package.GetAttribute("type") + ".unload";
                if (File.Exists(list))
                {
                    foreach (string file in File.ReadAllLines(list))
                    {
                        if (file.Trim() != "")
                        {
                            File.Delete(file.Trim());
                        }
                    }
                    File.Delete(list);
                }
            }
            return configDoc;
        }
    }
}
