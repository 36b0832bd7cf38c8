/*
 * Runs a background worker that takes one app at a time through an update check, a download and an
 * install, by posting numbered messages to a separate service and waiting on a shared
 * AutoResetEvent for each reply. CheckForUpdate hands the worker a user-chosen AppData and signals
 * it. A service-started update is picked up when the worker wakes with no AppData and loads one
 * from the encrypted config named by the current property file. The worker reads each reply from
 * the public statusCode and statusVar fields, which are set before WakeUp is called, as TimerClass
 * does; WakeUp either releases the worker or queues a new update notice until the current job
 * ends. Every wait is guarded by a one-shot 90-second timer, and a finished download is installed
 * by starting an external process and checking its exit code.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using Microsoft.WindowsMobile.Status;
using lanvavia;

namespace EvnoVan
{
    /// <summary>
    /// Owns the worker thread and the job state it shares with WakeUp: appData, inProgress, the
    /// queued property file and the status fields. Form updates go through mainForm.Invoke, while
    /// message boxes are shown directly from the worker thread.
    /// </summary>
    public class LMIController
    {
        // messages posted to the service
        private const int WM_LMI_START_DOWNLOAD = 1027;
        /// <summary>
        /// Posted with UPDATE_CHECK_INTERVAL as its parameter after a declined, cancelled or failed
        /// update, and with no parameter for an immediate check.
        /// </summary>
        private const int WM_LMI_CHECK_FOR_UPDATE = 1028;
        /// <summary>
        /// Has the same value as STATUS_USER_CANCELED_UPDATE; this one is posted to the service,
        /// while the other is read back from statusCode.
        /// </summary>
        private const int WM_LMI_CANCEL_UPDATE = 1029;

        // status codes reported by the service
        internal const int STATUS_USER_CANCELED_UPDATE = 1029;
        /// <summary>
        /// Comes with statusVar set to VAR_UPDATE_AVAILABLE or VAR_UPDATE_NOT_AVAILABLE, and WakeUp
        /// handles this code differently depending on inProgress.
        /// </summary>
        internal const int STATUS_UPDATE_AVAILABLE = 1032;
        /// <summary>
        /// With this code, statusVar carries the progress value that is passed straight to the
        /// progress dialog.
        /// </summary>
        internal const int STATUS_DOWNLOAD_STATUS = 1033;
        internal const int STATUS_DOWNLOAD_DONE = 1034;
        /// <summary>
        /// Written by TimerClass when a wait runs out; it matches no success branch, so the error
        /// branch of whichever wait it ends handles it.
        /// </summary>
        internal const int STATUS_CONNECT_TIMEOUT = 1035;

        // status values reported by the service
        private const int VAR_UPDATE_NOT_AVAILABLE = 0;
        private const int VAR_UPDATE_AVAILABLE = 1;
        /// <summary>
        /// Shares the value 1 with VAR_UPDATE_AVAILABLE, so a statusVar only has meaning together
        /// with the statusCode it arrived with.
        /// </summary>
        private const int VAR_CANT_CONNECT_TO_SERVER = 1;
        private const int VAR_AUTHENTICATION_FAILURE = 2;
        private const int VAR_UNKNOWN_SERVER_RESPONSE = 4;
        private const int VAR_CERT_NOT_TRUSTED = 5;
        /// <summary>
        /// Set together with STATUS_CONNECT_TIMEOUT, and none of the error branches tests for it,
        /// so it falls to their final else.
        /// </summary>
        private const int VAR_SERVICE_TIMED_OUT = 20;

        /// <summary>
        /// Milliseconds a single wait for a service reply may last before the timer fires: 90000 ms
        /// is 90 seconds.
        /// </summary>
        private const int SERVICE_TIMEOUT = 90000;
        /// <summary>
        /// Sent to the service as a message parameter: 24 × 60 × 60 × 1000 = 86400000 ms.
        /// </summary>
        private const int UPDATE_CHECK_INTERVAL = 86400000; // 24 hours
        /// <summary>
        /// Folder passed with the property file name to Util.EncryptedFileToAppData whenever app
        /// data is loaded.
        /// </summary>
        private const string APP_CONFIG_PATH = "\\EvnoVan\\appConfig";

        private LMIConfiguration iConfig;
        /// <summary>
        /// The current job's app. Non-null means a job has been requested or is running, and WakeUp
        /// relies on that to decide whether to signal. It is cleared at the end of every job and in
        /// several decline and error paths.
        /// </summary>
        private AppData appData;
        /// <summary>
        /// Last reply code. It is set from outside this class or by TimerClass just before WakeUp,
        /// and the worker zeroes it before each new request.
        /// </summary>
        public int statusCode;
        public int statusVar;
        private MainFormNoTouch mainForm;
        private IntPtr handle;
        /// <summary>
        /// Static, so every LMIController shares this one event. A Set with no waiter stays set
        /// until the next WaitOne or Reset.
        /// </summary>
        private static AutoResetEvent waitHandle = new AutoResetEvent(false);
        /// <summary>
        /// True while the worker handles a job, except during the check-for-update wait; WakeUp
        /// reads it under locker.
        /// </summary>
        private bool inProgress = false;
        /// <summary>
        /// Set by WakeUp when an update notice arrives mid-job, so that the worker starts its next
        /// job with queuedProp instead of waiting.
        /// </summary>
        private bool queued = false;
        /// <summary>
        /// Guards WakeUp's decision and the worker's Reset check, so a signal cannot slip in
        /// between the check and the reset.
        /// </summary>
        private object locker = new Object();
        private string queuedProp = "";

        /// <summary>
        /// Starts the worker at once as a background thread, so it does not keep the process alive.
        /// The worker then blocks on waitHandle until CheckForUpdate or a service reply wakes it.
        /// </summary>
        public LMIController(MainFormNoTouch form, LMIConfiguration config)
        {
            this.iConfig = config;
            this.mainForm = form;
            this.handle = form.Handle;

            ThreadStart threadStart = new ThreadStart(ThreadJob);
            Thread thread = new Thread(threadStart);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Decides what a reply or request means for the worker. An update-available notice during
        /// a job is queued with the current property file, so it does not pass for the reply the
        /// worker is waiting on, and a not-available notice in that state is dropped. Otherwise the
        /// event is set when a job exists, or when an idle worker has an update to fetch.
        /// </summary>
        public void WakeUp()
        {
            lock (locker)
            {
                if (statusCode == STATUS_UPDATE_AVAILABLE && inProgress == true)
                {
                    if (statusVar == VAR_UPDATE_AVAILABLE)
                    {
                        //queue up event for later
                        queuedProp = Util.getCurPropFile();
                        // Only one notice is held; a later one overwrites queuedProp before the
                        // worker reads it.
                        queued = true;
                        Util.Trace("ThreadJob - queuing next update ({0})", queuedProp);
                    }
                }
                else if (appData != null || (statusCode == STATUS_UPDATE_AVAILABLE && statusVar == VAR_UPDATE_AVAILABLE && inProgress == false))
                {
                    Util.Trace("ThreadJob - Wake up");
                    // During a job appData is non-null, so progress, done, cancel, error and
                    // timeout replies all take this branch and release the waiting worker.
                    waitHandle.Set();
                }
            }
        }

        /// <summary>
        /// Blocks the calling thread until waitHandle is set; the message is only passed to
        /// Util.Trace.
        /// </summary>
        public void Sleep(String message)
        {
            Util.Trace("ThreadJob - Sleeping ({0})", message);
            
            waitHandle.WaitOne();
        }

        /// <summary>
        /// Worker loop in which each pass takes one job through check, download and install,
        /// choosing the next step from statusCode and statusVar after every wait. queryForUpdate
        /// carries whether the job goes on to the next stage; false at any stage skips the rest of
        /// the job.
        /// </summary>
        private void ThreadJob()
        {
            Util.Trace("ThreadJob - ENTRY");

            while (true)
            {
                String prop = "";
                // A queued notice skips the wait, because WakeUp did not set the event when it
                // queued it.
                if (queued == true)
                {
                    queued = false;
                    prop = queuedProp;
                }
                else
                {
                    // only a wake-up left from the last job is dropped, not a request that came after it
                    lock (locker)
                    {
                        if (appData == null && !(statusCode == STATUS_UPDATE_AVAILABLE && statusVar == VAR_UPDATE_AVAILABLE))
                        {
                            waitHandle.Reset();
                        }
                    }
                    Sleep("end of thread");
                    // The property file is read only after waking, so it names whatever the
                    // request or notice set.
                    prop = Util.getCurPropFile();
                }

                // From here on, update notices arriving at WakeUp are queued rather than
                // signalled.
                inProgress = true;

                if (appData == null)
                {
                    //only auto update can start here, must init appdata
                    Util.Trace("ThreadJob - service initiated update, load appData");
                    // If this leaves appData null, the check below skips the job and the loop goes
                    // back to waiting.
                    appData = Util.EncryptedFileToAppData(APP_CONFIG_PATH, prop);
                }


                if (appData != null)
                {
                    try
                    {
                        // isNewApp and path are captured now because appData is reassigned or
                        // cleared later in the job.
                        bool isNewApp = appData.isNewApp;
                        String path = appData.configFilePath;

                        bool queryForUpdate = true;
                        // Clears the replies of the previous job so a stale status is not read as
                        // the answer to this one.
                        statusCode = 0;
                        statusVar = 0;

                        //in case the service doesnt respond
                        TimerClass timer = new TimerClass();
                        // One callback object serves every timer in this job, and each timer
                        // passes this controller as its state.
                        TimerCallback cb = new TimerCallback(timer.WakeUp);
                       
                        // Only a user-started job checks first. A service-started job already has
                        // an update and goes straight to the download with queryForUpdate still
                        // true.
                        if (appData.isUserAction)
                        {
                            bool isRoaming = SystemState.PhoneRoaming;
                            Util.Trace("ThreadJob - isRoaming = {0}", isRoaming);
                            // The roaming prompt appears only when the configuration forbids
                            // roaming connections and the phone is roaming; answering No cancels
                            // the check.
                            if (!iConfig.ConnectWhenRoaming())
                            {
                                if (isRoaming == true)
                                {
                                    Util.Trace("ThreadJob - Not allowed to connect when roaming and currently roaming");
                                    
                                    this.mainForm.BringToForeground();

                                    DialogResult dialogResult = MessageBox.Show(Properties.Resources.RoamingConfirmation,
                                        Properties.Resources.EvnoVan,
                                        MessageBoxButtons.YesNo,
                                        MessageBoxIcon.Question,
                                        MessageBoxDefaultButton.Button1);
                                    
                                    Util.Trace("ThreadJob - dialogResult = {0}", dialogResult);
                                    
                                    if (dialogResult == DialogResult.No)
                                    {
                                        queryForUpdate = false;
                                    }
                                }
                            }

                            if (queryForUpdate == true)
                            {
                                // Shows the progress dialog and its status text on the UI thread
                                // before the request is sent.
                                this.mainForm.Invoke(new MainFormNoTouch.ShowProgressCallback(this.mainForm.ShowProgress));
                                this.mainForm.Invoke(new ProgressDialogForm.UpdateStatusTextCallback(this.mainForm.progressDialogForm.UpdateText), new object[] { true, false, Properties.Resources.Connecting });
                                this.mainForm.Invoke(new ProgressDialogForm.UpdateStatusTextCallback(this.mainForm.progressDialogForm.UpdateText), new object[] { true, false, Properties.Resources.CheckingForUpdates });

                                // Runs once per pass: only the trusted-certificate retry uses
                                // continue to post the check again, and every other outcome
                                // reaches the break.
                                while (true)
                                {
                                    // False during this wait, so an update-available reply skips
                                    // WakeUp's queuing branch and signals through the appData
                                    // branch instead; with true, the reply would be queued and the
                                    // worker would sleep until the timer fired.
                                    inProgress = false;

                                    // Makes the current property file match this app's config file
                                    // before the check is posted.
                                    Util.setCurPropFile(appData.configFile);
                                    
                                    Util.Trace("ThreadJob - PostMessageToService (WM_LMI_CHECK_FOR_UPDATE)");
                                    Util.PostMessageToService(WM_LMI_CHECK_FOR_UPDATE);

                                    // Fires once after SERVICE_TIMEOUT. Disposing it after the
                                    // wait stops it from firing if the reply came first.
                                    System.Threading.Timer eventTimer = new System.Threading.Timer(cb, this, SERVICE_TIMEOUT, 0);
                                    Sleep("waiting on check for update");
                                    eventTimer.Dispose();

                                    // Back to true so that update notices arriving during the rest
                                    // of the job are queued.
                                    inProgress = true;

                                    // An update-available code with value 0 means the service
                                    // found nothing for this app.
                                    if (statusCode == STATUS_UPDATE_AVAILABLE && statusVar == VAR_UPDATE_NOT_AVAILABLE)
                                    {
                                        Util.Trace("ThreadJob - no update found");

                                        this.mainForm.BringToForeground();
                                        this.mainForm.Invoke(new MainFormNoTouch.HideProgressCallback(this.mainForm.HideProgress));

                                        // The name is formatted before appData is cleared, because
                                        // the message box is shown afterwards.
                                        String message = String.Format(Properties.Resources.NoUpdateFound, appData.name);

                                        appData = null;
                                        
                                        MessageBox.Show(message,
                                            Properties.Resources.EvnoVan,
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Asterisk,
                                            MessageBoxDefaultButton.Button1);

                                        queryForUpdate = false;
                                    }
                                    else if (statusCode == STATUS_UPDATE_AVAILABLE && statusVar == VAR_UPDATE_AVAILABLE)
                                    {
                                        // The property file is read again so that the reload below
                                        // uses the one current when the update was reported.
                                        prop = Util.getCurPropFile();
                                        Util.Trace("ThreadJob - update found ({0})", prop);

                                        queryForUpdate = true;
                                    }
                                    else if (statusCode == STATUS_USER_CANCELED_UPDATE)
                                    {
                                        Util.Trace("ThreadJob - PostMessageToService (WM_LMI_CANCEL_UPDATE)");
                                        // Passes the cancellation on to the service and ends the
                                        // job without a download.
                                        Util.PostMessageToService(WM_LMI_CANCEL_UPDATE);
                                        queryForUpdate = false;
                                    }
                                    else
                                    {
                                        Util.Trace("ThreadJob - Service returned error on WM_LMI_CHECK_FOR_UPDATE");

                                        // Kept aside because appData may be cleared just below,
                                        // while the error dialogs still need the flag.
                                        bool isUserAction = appData.isUserAction;

                                        // On an untrusted certificate, appData and the progress
                                        // dialog are kept, because a Yes answer retries the check
                                        // with the same appData.
                                        if (statusVar != VAR_CERT_NOT_TRUSTED)
                                        {
                                            appData = null;
                                            this.mainForm.Invoke(new MainFormNoTouch.HideProgressCallback(this.mainForm.HideProgress));
                                        }

                                        queryForUpdate = false;
                                        if (statusVar == VAR_CANT_CONNECT_TO_SERVER)
                                        {
                                            DisplayErrorInForeground(Properties.Resources.ErrorConnectingToServer,
                                                isUserAction);
                                        }
                                        else if (statusVar == VAR_AUTHENTICATION_FAILURE)
                                        {
                                            DisplayErrorInForeground(Properties.Resources.UnauthorizedError,
                                                isUserAction);
                                        }
                                        else if (statusVar == VAR_UNKNOWN_SERVER_RESPONSE)
                                        {
                                            DisplayErrorInForeground(Properties.Resources.ErrorServerResponse,
                                                isUserAction);
                                        }
                                        else if (statusVar == VAR_CERT_NOT_TRUSTED)
                                        {
                                            // The issuer and two line breaks are formatted into
                                            // the prompt text.
                                            String curIssuer = Util.getLMICurrentIssuer();
                                            String message = String.Format(Properties.Resources.UntrustedCert, curIssuer, "\r\n\r\n");
                                            DialogResult dialogResult = MessageBox.Show(message,
                                                Properties.Resources.EvnoVan,
                                                MessageBoxButtons.YesNo,
                                                MessageBoxIcon.Question,
                                                MessageBoxDefaultButton.Button1);

                                            //update the current issuer and try again
                                            if (dialogResult == DialogResult.Yes)
                                            {
                                                Util.Trace("ThreadJob - setting trusted issuer ({0}) and retrying", curIssuer);
                                                Util.setTrustedIssuer(curIssuer);
                                                // Goes back to the top of the check loop, which
                                                // posts WM_LMI_CHECK_FOR_UPDATE again for the same
                                                // config file.
                                                continue;
                                            }
                                            else
                                            {
                                                this.mainForm.Invoke(new MainFormNoTouch.HideProgressCallback(this.mainForm.HideProgress));
                                                appData = null;
                                            }
                                        }
                                        else
                                        {
                                            // Any other value, including VAR_SERVICE_TIMED_OUT
                                            // from the timer, shows the connection error.
                                            DisplayErrorInForeground(Properties.Resources.ErrorConnectingToServer,
                                                 isUserAction);
                                        }
                                    }
                                    break;
                                }
                            }
                        }
                        
                        // Reached by a service-started job, or by a user check that found an
                        // update.
                        if (queryForUpdate == true)
                        {
                            // Reloads the app from the property file named by prop; for a user
                            // check this replaces the caller's object.
                            appData = Util.EncryptedFileToAppData(APP_CONFIG_PATH, prop);
                            path  = appData.configFilePath;

                            if (isNewApp == true)
                            {
                                // Copies the flag captured from the job's first AppData onto the
                                // reloaded object.
                                appData.isNewApp = true;
                                //for new app we ask user before downloading
                                if (iConfig.AskBeforeDownloading() == true)
                                {
                                    String message = String.Format(Properties.Resources.DownloadAndInstallQuery, appData.name);
                                    DialogResult dialogResult = MessageBox.Show(message,
                                        Properties.Resources.EvnoVan,
                                        MessageBoxButtons.YesNo,
                                        MessageBoxIcon.Question,
                                        MessageBoxDefaultButton.Button1);
                                    // Declining a new app deletes its property file and ends the
                                    // job before any download.
                                    if (dialogResult == DialogResult.No)
                                    {
                                        Util.Trace("ThreadJob - user declines to download new app. deleting properties file");
                                        this.mainForm.Invoke(new MainFormNoTouch.HideProgressCallback(this.mainForm.HideProgress));
                                        //delete the config file
                                        File.Delete(appData.configFile);
                                        queryForUpdate = false;
                                    }
                                }
                            }
                            else if (iConfig.AskBeforeDownloading() == true)
                            {
                                String message = String.Format(Properties.Resources.DownloadAndInstallUpdateQuery, appData.name);
                                DialogResult dialogResult = MessageBox.Show(message,
                                    Properties.Resources.EvnoVan,
                                    MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Question,
                                    MessageBoxDefaultButton.Button1);

                                Util.Trace("ThreadJob - askbeforedownloading result = {0}", dialogResult.ToString());

                                if (dialogResult == DialogResult.No)
                                {
                                    Util.Trace("ThreadJob - user declines to download update.  ask again in 24 hours");
                                    this.mainForm.Invoke(new MainFormNoTouch.HideProgressCallback(this.mainForm.HideProgress));

                                    message = String.Format(Properties.Resources.UpdateInADay, appData.name);

                                    appData = null;

                                    MessageBox.Show(message,
                                        Properties.Resources.EvnoVan,
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.None,
                                        MessageBoxDefaultButton.Button1);

                                    // Declining an update posts WM_LMI_START_DOWNLOAD with
                                    // parameter 0, while the accept path below posts 1.
                                    Util.Trace("ThreadJob - PostMessageToService (WM_LMI_DOWNLOAD_UPDATE = 0)");
                                    Util.setCurPropFile(prop);
                                    Util.PostMessageToService(WM_LMI_START_DOWNLOAD, IntPtr.Zero);
                                    queryForUpdate = false;
                                }
                            }

                            if (queryForUpdate == true)
                            {
                                // Statuses are zeroed before the download request so the first
                                // wait only ends on a fresh reply.
                                statusCode = 0;
                                statusVar = 0;
                                Util.Trace("ThreadJob - PostMessageToService(WM_LMI_DOWNLOAD_UPDATE = 1)");

                                Util.setCurPropFile(prop);
                                Util.PostMessageToService(WM_LMI_START_DOWNLOAD, new IntPtr(1));

                                this.mainForm.Invoke(new MainFormNoTouch.ShowProgressCallback(this.mainForm.ShowProgress));
                                // Resets the progress bar to 0, labelled with the app name, before
                                // the first status arrives.
                                this.mainForm.Invoke(new ProgressDialogForm.UpdateProgessCallbackPercent(this.mainForm.progressDialogForm.UpdateProgress),
                                    new object[] { 0, appData.name, false });

                                // Waits reply by reply: each DOWNLOAD_STATUS updates the bar and
                                // loops, DONE moves on to install, and a cancel or a declined
                                // error ends the job.
                                while (true)
                                {
                                    System.Threading.Timer eventTimer = new System.Threading.Timer(cb, this, SERVICE_TIMEOUT, 0);
                                    Sleep("waiting on download update");
                                    eventTimer.Dispose();

                                    if (statusCode == STATUS_DOWNLOAD_STATUS)
                                    {
                                        this.mainForm.Invoke(new ProgressDialogForm.UpdateProgessCallbackPercent(this.mainForm.progressDialogForm.UpdateProgress),
                                            new object[] { statusVar, appData.name, false });
                                    }
                                    else if (statusCode == STATUS_DOWNLOAD_DONE)
                                    {
                                        queryForUpdate = true;
                                        break;
                                    }
                                    else if (statusCode == STATUS_USER_CANCELED_UPDATE)
                                    {
                                        Util.Trace("ThreadJob - PostMessageToService (WM_LMI_CANCEL_UPDATE)");
                                        Util.PostMessageToService(WM_LMI_CANCEL_UPDATE);
                                        // A cancelled update schedules another check after
                                        // UPDATE_CHECK_INTERVAL. A cancelled new app gets no
                                        // retry, and its config file is removed at the end of the
                                        // job.
                                        if (isNewApp == false)
                                        {
                                            Util.Trace("ThreadJob - PostMessageToService (WM_LMI_CHECK_FOR_UPDATE = 24 hours)");
                                            Util.setCurPropFile(prop);
                                            Util.PostMessageToService(WM_LMI_CHECK_FOR_UPDATE, new IntPtr(UPDATE_CHECK_INTERVAL));

                                            String message = String.Format(Properties.Resources.UpdateInADay, appData.name);

                                            appData = null;

                                            MessageBox.Show(message,
                                                Properties.Resources.EvnoVan,
                                                MessageBoxButtons.OK,
                                                MessageBoxIcon.None,
                                                MessageBoxDefaultButton.Button1);
                                        }
                                        queryForUpdate = false;
                                        break;
                                    }
                                    else
                                    {
                                        Util.Trace("ThreadJob - Service returned error on WM_LMI_DOWNLOAD_UPDATE");

                                        // Yes on the certificate prompt falls through to the retry
                                        // below instead of breaking out.
                                        if (statusVar == VAR_CERT_NOT_TRUSTED)
                                        {
                                            String curIssuer = Util.getLMICurrentIssuer();
                                            String message = String.Format(Properties.Resources.UntrustedCert, curIssuer, "\r\n\r\n");
                                            DialogResult dialogResult = MessageBox.Show(message,
                                                Properties.Resources.EvnoVan,
                                                MessageBoxButtons.YesNo,
                                                MessageBoxIcon.Question,
                                                MessageBoxDefaultButton.Button1);

                                            //update the current issuer and try again
                                            if (dialogResult == DialogResult.Yes)
                                            {
                                                Util.Trace("ThreadJob - setting trusted issuer ({0}) and retrying", curIssuer);
                                                Util.setTrustedIssuer(curIssuer);
                                            }
                                            else
                                            {
                                                this.mainForm.Invoke(new MainFormNoTouch.HideProgressCallback(this.mainForm.HideProgress));
                                                queryForUpdate = false;
                                                appData = null;
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            DialogResult dr = MessageBox.Show(Properties.Resources.ErrorDownloading,
                                                Properties.Resources.EvnoVan,
                                                MessageBoxButtons.RetryCancel,
                                                MessageBoxIcon.Question,
                                                MessageBoxDefaultButton.Button1);
                                            if (dr == DialogResult.Cancel)
                                            {
                                                // The progress dialog is left up when another notice
                                                // is already queued for the next job.
                                                if (queued == false)
                                                {
                                                    this.mainForm.Invoke(new MainFormNoTouch.HideProgressCallback(this.mainForm.HideProgress));
                                                }

                                                if (isNewApp == false)
                                                {
                                                    Util.Trace("ThreadJob - PostMessageToService (WM_LMI_CHECK_FOR_UPDATE = 24 hours)");
                                                    Util.setCurPropFile(prop);
                                                    Util.PostMessageToService(WM_LMI_CHECK_FOR_UPDATE, new IntPtr(UPDATE_CHECK_INTERVAL));

                                                    String message = String.Format(Properties.Resources.UpdateInADay, appData.name);
                                                    appData = null;

                                                    MessageBox.Show(message,
                                                        Properties.Resources.EvnoVan,
                                                        MessageBoxButtons.OK,
                                                        MessageBoxIcon.None,
                                                        MessageBoxDefaultButton.Button1);
                                                }
                                                queryForUpdate = false;
                                                break;
                                            }
                                        }
                                        // Shared retry path for an accepted certificate and a
                                        // Retry answer: posts the download again and resets the
                                        // bar to 0.
                                        Util.Trace("ThreadJob - Retrying download action");
                                        Util.Trace("ThreadJob - PostMessageToService (WM_LMI_DOWNLOAD_UPDATE = 1)");
                                        Util.setCurPropFile(prop);
                                        Util.PostMessageToService(WM_LMI_START_DOWNLOAD, new IntPtr(1));

                                        this.mainForm.Invoke(new ProgressDialogForm.UpdateProgessCallbackPercent(this.mainForm.progressDialogForm.UpdateProgress),
                                         new object[] { 0, appData.name, false });
                                    }
                                }
                            }

                            // Reached only after DOWNLOAD_DONE.
                            if (queryForUpdate == true)
                            {
                                String message = String.Format(Properties.Resources.UpdateReadyForInstall, appData.name);

                                 MessageBox.Show(message,
                                    Properties.Resources.EvnoVan,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.None,
                                    MessageBoxDefaultButton.Button1);

                                this.mainForm.Invoke(new ProgressDialogForm.UpdateStatusTextCallback(this.mainForm.progressDialogForm.UpdateText), new object[] { true, false, Properties.Resources.Installing });
                                bool installed = false;
                                // Repeats InstallApp until it succeeds or the user cancels; on
                                // cancel the downloaded package is deleted.
                                do
                                {
                                    if (InstallApp(appData) == true)
                                    {
                                        // On success the app settings view is closed and refreshed
                                        // before the progress dialog is hidden.
                                        this.mainForm.Invoke(new MainFormNoTouch.CloseAppSettingsAndRefreshCallback(this.mainForm.CloseAppSettingsAndRefresh));
                                        this.mainForm.Invoke(new MainFormNoTouch.HideProgressCallback(this.mainForm.HideProgress));
                                        installed = true;
                                        break;
                                    }
                                    else
                                    {
                                        if (appData.isUserAction)
                                        {
                                            this.mainForm.BringToForeground();
                                        }
                                        DialogResult dr = MessageBox.Show(Properties.Resources.ErrorInstalling,
                                            Properties.Resources.EvnoVan,
                                            MessageBoxButtons.RetryCancel,
                                            MessageBoxIcon.Question,
                                            MessageBoxDefaultButton.Button1);
                                        if (dr == DialogResult.Cancel)
                                        {
                                            String package = Util.getCurDLFile();
                                            if (File.Exists(package))
                                            {
                                                File.Delete(package);
                                            }
                                            break;
                                        }
                                    }
                                } while (true);
                                // A failed install of an update schedules a check after
                                // UPDATE_CHECK_INTERVAL, as a cancelled download does.
                                if (installed == false)
                                {
                                    this.mainForm.Invoke(new MainFormNoTouch.HideProgressCallback(this.mainForm.HideProgress));
                                    if (isNewApp == false)
                                    {
                                        Util.Trace("ThreadJob - PostMessageToService (WM_LMI_CHECK_FOR_UPDATE = 24 hours)");
                                        Util.setCurPropFile(prop);
                                        Util.PostMessageToService(WM_LMI_CHECK_FOR_UPDATE, new IntPtr(UPDATE_CHECK_INTERVAL));

                                        message = String.Format(Properties.Resources.UpdateInADay, appData.name);

                                        appData = null;

                                        MessageBox.Show(message,
                                            Properties.Resources.EvnoVan,
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.None,
                                            MessageBoxDefaultButton.Button1);
                                    }
                                    queryForUpdate = false;
                                }
                            }

                            // Whenever a new-app job does not end in an install, its config file
                            // at the captured path is removed.
                            if (queryForUpdate == false)
                            {
                                if (isNewApp == true)
                                {
                                    if (File.Exists(path))
                                    {
                                        File.Delete(path);
                                    }
                                }
                            }
                        }
                    }
                    catch (System.Exception e)
                    {
                        // Any exception ends the current job after tracing, and the outer loop
                        // keeps running.
                        Util.Trace("ThreadJob - e.Message = {0} e = {1}", e.Message, e.ToString());
                    }

                    // Both are reset on every path, including after an exception, so the next
                    // request is accepted and WakeUp signals instead of queuing.
                    appData = null;
                    inProgress = false;
                }
            }
        }

        /// <summary>
        /// Entry point for a user-started job: stores the AppData for the worker and signals it. It
        /// always returns true; the outcome is reported later through dialogs shown on the worker
        /// thread.
        /// </summary>
        public bool CheckForUpdate(AppData appData)
        {
            Util.Trace("CheckForUpdate - ENTRY");

            bool rc = true;
            this.appData = appData;
            
            WakeUp();

            Util.Trace("CheckForUpdate - EXIT - rc({0})", rc);
            return rc;
        }

        /// <summary>
        /// Runs the package named by Util.getCurDLFile through Constants.PROCESS_WCELOAD and waits
        /// for it to exit. It returns false when the file is missing, the start fails or the exit
        /// code is below 0, so any exit code of 0 or above counts as success. For example, an exit
        /// of 0 returns true and deletes the package, while a missing file leaves exitCode at -1
        /// and returns false.
        /// </summary>
        private bool InstallApp(AppData appData)
        {
            bool rc = true;

            Util.Trace("InstallApp - ENTRY");

            String path = Util.getCurDLFile();
            int exitCode = -1;

            if (File.Exists(path))
            {
                try
                {
                    Util.Trace("InstallApp - " + Constants.PROCESS_WCELOAD + " \"" + path + "\"");
                    // The path is wrapped in quotes so that a path containing spaces stays one
                    // argument.
                    using (Process proc = Process.Start(Constants.PROCESS_WCELOAD, "\"" + path + "\""))
                    {
                        proc.WaitForExit();

                        exitCode = proc.ExitCode;
                    }
                }
                catch (System.ComponentModel.Win32Exception e)
                {
                    int errorCode = e.NativeErrorCode;
                    Util.Trace("InstallApp - e.code = {0} e.Message = {1} e = {2}", errorCode, e.Message, e.ToString());

                    // SPECIAL CASE: treat Lotus Traveler as installed if its executable exists.
                    if (appData.name == "Lotus Traveler" && System.IO.File.Exists("\\Windows\\LotusTraveler.exe"))
                    {
                        // Setting exitCode to 0 keeps the later exitCode < 0 check from turning
                        // this case back into a failure.
                        exitCode = 0;
                        rc = true;
                    }
                    else
                    {
                        rc = false;
                    }
                }

                Util.Trace("InstallApp - proc.ExitCode = {0} rc = {1}", exitCode, rc);
            }
            else
            {
                rc = false;
            }

            // Folds both failure signals into rc: a failed start keeps exitCode at -1, and a
            // negative exit code clears an rc that was true.
            if ((rc == false) || (exitCode < 0))
            {
                rc = false;
            }

            // a package that failed to install is kept for a retry
            if (rc == true && !String.IsNullOrEmpty(path))
            {
                File.Delete(path);
            }
            
            Util.Trace("InstallApp - EXIT rc({0})", rc);
            return rc;
        }
        /// <summary>
        /// Shows the unexpected-response text through the same dialog path as the other errors.
        /// </summary>
        private void DisplayUnexpectedResponseError(bool isUserAction)
        {
            DisplayErrorInForeground(Properties.Resources.UnexpectedResponseError, isUserAction);
        }

        /// <summary>
        /// Brings the main form forward only for user-started jobs, then shows a modal error box
        /// from the calling thread.
        /// </summary>
        private void DisplayErrorInForeground(String message, bool isUserAction)
        {
            if (isUserAction)
            {
                this.mainForm.BringToForeground();
            }

            MessageBox.Show(message,
                Properties.Resources.EvnoVan,
                MessageBoxButtons.OK,
                MessageBoxIcon.Hand,
                MessageBoxDefaultButton.Button1);
        }

        /// <summary>
        /// Class to wake up the thread if nothing is going on in the service
        /// </summary>
        private class TimerClass
        {
            public TimerClass()
            {

            }
            /// <summary>
            /// Timer callback, run on a thread-pool thread. It writes the timeout status into the
            /// controller passed as state, then calls WakeUp. While a job's appData is set, that
            /// signals the worker, which handles the timeout as an error of the stage it was
            /// waiting in.
            /// </summary>
            public void WakeUp(Object stateInfo)
            {
                Util.Trace("ThreadJob - Service timed out");
                LMIController lmi = (LMIController)stateInfo;

                //set this so we know
                lmi.statusCode = STATUS_CONNECT_TIMEOUT;
                lmi.statusVar = VAR_SERVICE_TIMED_OUT;
                
                lmi.WakeUp();
            }
        }
    }
}
