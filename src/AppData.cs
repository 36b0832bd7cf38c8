namespace EvnoVan
{
    /// <summary>
    /// One app that EvnoVan installs and updates, as kept in its .properties file.
    /// </summary>
    public class AppData
    {
        public string name;
        public string version;
        public string server;
        public string userid;
        public string password;
        public string configFile;
        public string configFilePath;
        public string pathToDownloadedFile;
        public bool isNewApp;
        public bool isUserAction;
    }
}
