using System;
using System.Text;
using System.Net;
using System.Collections.Generic;

namespace EvnoVan
{
    /// <summary>
    /// Encapsulates cookie functionality
    /// </summary>
    public class CookieMap
    {
        /// <summary>
        /// Cookie data (domain, cookieName, cookieValue)
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> cookieValues;

        /// <summary>
        /// Cookie data (domain, cookieName, cookieValue)
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> CookieValues
        {
            get
            {
                if (cookieValues == null)
                {
                    cookieValues = new Dictionary<string, Dictionary<string, string>>();
                }
                return cookieValues;
            }
        }

        /// <summary>
        /// Places the cookies into the request
        /// </summary>
        /// <param name="hostName">Host name</param>
        /// <param name="webRequest">HTTP request</param>
        /// <returns>Domain specific SSO cookie found?</returns>
        public bool PutCookiesInRequest(String hostName, HttpWebRequest webRequest)
        {
            Util.Trace("PutCookiesInRequest - ENTRY");
            
            bool foundDomainCookie = false;

            // check for cookies for hostName 
            if (CookieValues.ContainsKey(hostName) && CookieValues[hostName].Keys.Count > 0)
            {
                StringBuilder cookiesToPut = new StringBuilder();
                cookiesToPut.Append("Cookie: ");
                foreach (String cookieName in CookieValues[hostName].Keys)
                {
                    cookiesToPut.Append(cookieName);
                    cookiesToPut.Append("=");
                    cookiesToPut.Append(CookieValues[hostName][cookieName]);
                    cookiesToPut.Append("; ");
                    cookiesToPut.Append(@"$Path=""/""; ");
                }
                webRequest.Headers.Add(cookiesToPut.ToString());
                cookiesToPut = null;
                webRequest = null;
                // check for our domain's SSO tokens
                if (CookieValues[hostName].ContainsKey("DomAuthSessId") ||
                        CookieValues[hostName].ContainsKey("LtpaToken2") ||
                        CookieValues[hostName].ContainsKey("LtpaToken"))
                {
                    foundDomainCookie = true;
                }
            }
            Util.Trace("PutCookiesInRequest - EXIT rc({0})", foundDomainCookie);
            return foundDomainCookie;
        }

        /// <summary>
        /// Stores the cookies from the response
        /// </summary>
        /// <param name="hostName">Host name</param>
        /// <param name="webResponse">HTTP response</param>
        public void StoreCookiesFromResponse(String hostName, HttpWebResponse webResponse)
        {
            // search for 'Set-Cookie:' header
            for (int i = 0; i < webResponse.Headers.Count; i++)
            {
                if (webResponse.Headers.Keys[i].ToLower().Equals("set-cookie"))
                {
                    // add cookie map for host if not present
                    if (!CookieValues.ContainsKey(hostName))
                    {
                        CookieValues[hostName] = new Dictionary<string, string>();
                    }

                    // add cookies
                    AddRawCookie(hostName, webResponse.Headers[i]);
                }
            }
            webResponse = null;
        }

        /// <summary>
        /// Adds cookies from raw cookie data
        /// </summary>
        /// <param name="hostName">Host name</param>
        /// <param name="rawCookieData">Raw cookie data</param>
        private void AddRawCookie(String hostName, String rawCookieData)
        {
            String cookieName = null;
            String cookieValue = null;
            string[] cookieArray = null;
    
            // check for multiple cookies separated by comma 
            if (rawCookieData.IndexOf(",") > 0)
            {
                cookieArray = rawCookieData.Split(',');
            }
            else
            {
                cookieArray = new string[] { rawCookieData };
            }

            // loop over cookies
            foreach (String rawCookie in cookieArray)
            {
                string trimmedRawCookie = rawCookie.Trim();
                // strip cookie properties
                if (trimmedRawCookie.IndexOf(';') > 0)
                {
                    string[] cookieInfo = trimmedRawCookie.Split(';');
                    trimmedRawCookie = cookieInfo[0];
                }

                // get cookie name and value
                int cookieValueIdx = trimmedRawCookie.IndexOf('=');
                if (cookieValueIdx > 0)
                {
                    cookieName = trimmedRawCookie.Substring(0, cookieValueIdx);
                    cookieValue = trimmedRawCookie.Substring(cookieValueIdx + 1);
                }

                // add cookie
                if (cookieName != null && cookieValue != null)
                {
                    CookieValues[hostName][cookieName] = cookieValue;
                }
                trimmedRawCookie = null;
            }
            rawCookieData = null;
            cookieArray = null;
            cookieName = null;
            cookieValue = null;
        }

        /// <summary>
        /// Deletes the cookies for the host
        /// </summary>
        /// <param name="hostName">Host name</param>
        public void DeleteCookies(String hostName)
        {
            if (CookieValues.ContainsKey(hostName) && CookieValues[hostName] != null)
            {
                CookieValues[hostName].Clear();
            }
        }

        /// <summary>
        /// String representation of object
        /// </summary>
        /// <returns>
        /// String representation of object
        /// </returns>
        public override String ToString()
        {
            StringBuilder cookieText = new StringBuilder();
            foreach (String host in CookieValues.Keys)
            {
                cookieText.Append("host = ");
                cookieText.Append(host);
                cookieText.Append(" [");
                foreach (string cookieName in CookieValues[host].Keys)
                {
                    cookieText.Append("{");
                    cookieText.Append(cookieName);
                    cookieText.Append(",");
                    cookieText.Append(CookieValues[host][cookieName]);
                    cookieText.Append("}, ");
                }
                // remove ', '
                if (CookieValues[host].Keys.Count > 0) 
                { 
                    cookieText.Remove(cookieText.Length - 2, 2); 
                }
                cookieText.Append("] ");
            }
            return cookieText.ToString();
        }
    }
}
