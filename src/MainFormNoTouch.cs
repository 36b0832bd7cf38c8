using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace EvnoVan
{
	public class MainFormNoTouch: Form
	{
		public LMIConfiguration config;
		public LMIController controller;
		public AppSettingsForm appSettingsForm;
		public ProgressDialogForm progressDialogForm;
		public MsgWindow MsgWin;
		
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuOptions;
		private System.Windows.Forms.MenuItem menuUninstallApplication;
		private System.Windows.Forms.MenuItem menuCheckForUpdate;
		private System.Windows.Forms.MenuItem menuInstallApplication;
		private System.Windows.Forms.MenuItem menuSettings;
		private System.Windows.Forms.MenuItem menuAbout;
		private System.Windows.Forms.MenuItem menuDone;
		private System.Windows.Forms.ListView appsListView;		

		public MainFormNoTouch()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			progressDialogForm = new ProgressDialogForm(this);
		}

		public void Init_MsgWin()
		{
			Util.Trace("Init_MsgWin");
			// Set up a listner for messages from the LMIUpdater service.
			MsgWin = new MsgWindow(this);
		}

/*******************************************************************************
*   Menu Handlers                                                              *
*******************************************************************************/
		/// <summary>
		/// Form Load event
		/// </summary>
		/// 
		private void MainForm_Load(object sender, System.EventArgs e)
		{
			Util.Trace("MainForm_Load - ENTRY");
			
			// Create a message window to listen for messages from the LMIUpdater service
			Init_MsgWin();

			// check if license file exists
			if (File.Exists(Util.getLMIProgFiles()+"\\LA_en")) {
				// close install dialog to stop LMI service
				Util.Trace("MainForm_Load - Closing install window");
				Util.CloseInstallDialog();

				// check if license agreement accepted
				Util.Trace("MainForm_Load - Showing license agreement");
				TextBoxForm licenseAgreementForm = new TextBoxForm(TextBoxForm.TextBoxFormType.ELicense);
				DialogResult result = licenseAgreementForm.ShowDialog();

				// if license accepted, continue, otherwise exit
				if (result == DialogResult.No) {
					this.Close();
					return;
				}
			}

			// Register the app with the LMIUpdater service.
			Util.Trace("MainForm_Load - PostMessageToService (WM_LMI_REGISTER)");
			Util.PostMessageToService(1025, MsgWin.Hwnd);

			// Get text for menu controls from resource file
			menuAbout.Text = EvnoVan.Properties.Resources.About;
			menuOptions.Text = EvnoVan.Properties.Resources.Options;
			menuCheckForUpdate.Text = EvnoVan.Properties.Resources.CheckForUpdate;
			menuInstallApplication.Text = EvnoVan.Properties.Resources.InstallApplication;
			menuUninstallApplication.Text = EvnoVan.Properties.Resources.UninstallApplication;
			menuDone.Text = EvnoVan.Properties.Resources.Done;
			menuSettings.Text = EvnoVan.Properties.Resources.Settings;

			// Create an APP SETTINGS form with default values. This will be
			// reused each time the user brings up the form.
			appSettingsForm = new AppSettingsForm(this, AppSettingsForm.TSettingsMode.EInitial, null);

			// Create an instance of the LMI Config class
			config = new LMIConfiguration();
			config.InitLMIConfiguration();

			// Create an instance of the LMI controller class
			controller = new LMIController(this, config);

			// Set parameters of list box
			AddAppsToListBox();

			// If there are no apps, bring our app to the foreground so that the user can
			// add some.
			if (config.NumberOfApps() == 0)
			{
				// disable updater menu options since there are no apps
				menuCheckForUpdate.Enabled = false;
				menuUninstallApplication.Enabled = false;

				TextBoxForm welcomeForm = new TextBoxForm(TextBoxForm.TextBoxFormType.EWelcome);
				DialogResult result = welcomeForm.ShowDialog();

				// if user agreeded to install, then show application settings
				if (result == DialogResult.Yes) 
				{
					DialogResult result2 = appSettingsForm.ShowDialog();
					// the user canceled out of the appSettings form, we're done.
					if (result2 != DialogResult.Yes) 
					{
						this.Close();
					}
				} 
				else // on No, we're done every time
				{
					this.Close();
				}
			}
			Util.Trace("MainForm_Load - EXIT");
		}

		/// <summary>
		/// Form Closed event
		/// </summary>
		/// 
		private void MainForm_Closed(object sender, System.EventArgs e)
		{
			Util.Trace("MainForm_Closed - ENTRY");

			// Deregister the app with the LMIUpdater service.
			Util.Trace("MainForm_Closed - PostMessageToService (WM_LMI_DEREGISTER)");
			Util.PostMessageToService(1026, MsgWin.Hwnd);
			Util.Trace("MainForm_Closed - EXIT");
		}
		/// <summary>
		/// Check for Update Menu Item clicked
		/// </summary>
		/// 
		private void menuCheckForUpdate_Click (object sender, System.EventArgs e)
		{
			Util.Trace("menuCheckForUpdate_Click - ENTRY");
			// Get the selected app
			if (appsListView.SelectedIndices.Count > 0) 
			{
				ListViewItem app = appsListView.Items[appsListView.SelectedIndices[0]];
				String appName = app.Text;
				AppData appData = config.GetApp(appName);

				// note that the status message back from the controller is from a
				// user-initiated request
				appData.isUserAction = true;

				controller.CheckForUpdate(appData);
			}
			Util.Trace("menuCheckForUpdate_Click - EXIT");
		}

		// Show the progress dialog
		public delegate void ShowProgressCallback();
		public void ShowProgress()
		{
			Util.Trace("ShowProgress - ENTRY");
			progressDialogForm.Show();
			Util.Trace("ShowProgress - EXIT");
		}

		// Hide the progress dialog
		public delegate void HideProgressCallback();
		public void HideProgress()
		{
			Util.Trace("HideProgress - ENTRY");
			progressDialogForm.Hide();
			Util.Trace("HideProgress - EXIT");
		}

		public delegate void CloseAppSettingsAndRefreshCallback();
		public void CloseAppSettingsAndRefresh()
		{
			Util.Trace("CloseAppSettingsAndRefresh - ENTRY");
			appSettingsForm.DialogResult = DialogResult.Yes;
			AddAppsToListBox();
			Util.Trace("CloseAppSettingsAndRefresh - EXIT");
		}

		public delegate void HideAppSettingsCallback();
		public void HideAppSettings()
		{
			Util.Trace("HideAppSettings - ENTRY");
			appSettingsForm.Hide();
			Util.Trace("HideAppSettings - EXIT");
		}

		public delegate void ShowAppSettingsCallback();
		public void ShowAppSettings()
		{
 			Util.Trace("ShowAppSettings - ENTRY");
			appSettingsForm.Show();
			Util.Trace("ShowAppSettings - EXIT");
		}

		// Bring the app to the foreground (make window active)
		public delegate void BringToForegroundCallback();

		public void BringToForeground()
		{
			Util.Trace("BringToForeground - ENTER");
			if (this.InvokeRequired)
			{
				this.Invoke(new BringToForegroundCallback(BringToForeground));
			}
			else
			{
				Util.BringToForeground(Handle);
			}
			Util.Trace("BringToForeground - EXIT");
		}

		// Send the app to the background (make window in-active)
		public delegate void SendToBackgroundCallback();
		public void SendToBackground()
		{
			Util.Trace("SendToBackground - ENTER");
			if (this.InvokeRequired)
			{
				this.Invoke(new SendToBackgroundCallback(SendToBackground));
			}
			else
			{
				Util.SendToBackground(this, Handle);
			}
			Util.Trace("SendToBackground - EXIT");
		}

		// Check if app is in the foreground (active)
		public delegate bool IsForegroundCallback();
		public bool IsForeground()
		{
			bool foreground = false;
			if (this.InvokeRequired)
			{
				foreground = (bool) this.Invoke(new IsForegroundCallback(IsForeground));
			}
			else
			{
				if (Util.IsForeground(Handle)) foreground = true;
			}
			return foreground;
		}

		public delegate void AddAppsToListBoxCallback();

		/// <summary>
		/// InstallApplication Menu Item Clicked
		/// </summary>
		/// 
		private void menuInstallApplication_Click(object sender, System.EventArgs e)
		{
			Util.Trace("menuInstallApplication_Click - ENTRY");
			appSettingsForm = new AppSettingsForm(this, AppSettingsForm.TSettingsMode.EInstall, null);
			appSettingsForm.ShowDialog();
			appSettingsForm.Dispose();
			Util.Trace("menuInstallApplication_Click - EXIT");
		}

		/// <summary>
		/// Settings Menu Item Clicked
		/// </summary>
		/// 
		private void menuSettings_Click(object sender, System.EventArgs e)
		{
			Util.Trace("menuSettings_Click - ENTRY");
			SettingsForm settingsForm = new SettingsForm(config);
			settingsForm.ShowDialog();
			settingsForm.Dispose();
			Util.Trace("menuSettings_Click - EXIT");
		}

		/// <summary>
		/// About Menu Item Clicked
		/// </summary>
		/// 
		private void menuAbout_Click(object sender, System.EventArgs e)
		{
			Util.Trace("menuAbout_Click - ENTRY");
			TextBoxForm aboutForm = new TextBoxForm(TextBoxForm.TextBoxFormType.EAbout);
			aboutForm.ShowDialog();
			aboutForm.Dispose();
			Util.Trace("menuAbout_Click - EXIT");
		}

		/// <summary>
		/// Redisplay the list of app packages in the listbox
		/// </summary>
		/// 
		private void AddAppsToListBox()
		{
			Util.Trace("AddAppsToListBox - ENTRY");

			// Refresh the collection of apps and remove old Traveler info if it exists
			config.RefreshAllApps();
			config.CheckForOldTraveler();

			// display the latest appName and version
			appsListView.Items.Clear();

			// Build ListView Data
			if (config.NumberOfApps() > 0)
			{
				ColumnHeader nameHeader = new ColumnHeader();
				ColumnHeader versionHeader = new ColumnHeader();
				if (appsListView.Columns.Count == 0)
				{
					// Add the ListView Header Titles
					nameHeader.Text = EvnoVan.Properties.Resources.Name;
					versionHeader.Text = EvnoVan.Properties.Resources.Version;
					appsListView.Columns.Add(nameHeader);
					appsListView.Columns.Add(versionHeader);
				}
				appsListView.BeginUpdate();
				foreach (AppData appData in config.appDataTable.Values)
				{
					ListViewItem li = new ListViewItem();
					ListViewItem.ListViewSubItem si = new ListViewItem.ListViewSubItem();
					li.SubItems.Add(si);
					li.Text = appData.name;
					si.Text = appData.version;
					appsListView.Items.Add(li);
				}
				appsListView.EndUpdate();
				appsListView.Focus();
				appsListView.Items[0].Selected = true;
			}
			Util.Trace("AddAppsToListBox - EXIT");
		}

		private void MainForm_Activated(object sender, System.EventArgs e)
		{
			Util.Trace("MainForm_Activated - ENTRY");
			AddAppsToListBox();
			Util.Trace("MainForm_Activated - EXIT");
		}

		private void menuUninstallApplication_Click(object sender, EventArgs e)
		{
			Util.Trace("menuUninstallApplication_Click - ENTRY");

			if (appsListView.SelectedIndices.Count > 0) 
			{
				// Create uninstall thread to offload the message loop
				ThreadStart threadStart = new ThreadStart(Uninstall);
				Thread uninstallThread = new Thread(threadStart);
				uninstallThread.IsBackground = true;
				uninstallThread.Start();
			}
			Util.Trace("menuUninstallApplication_Click - EXIT");
		}

		// This function is invoked from a seperate thread
		private void Uninstall()
		{
			// Show the progress indicator to the user before the uninstall
			Invoke(new ShowProgressCallback(ShowProgress));
			Invoke(new ProgressDialogForm.UpdateStatusTextCallback(progressDialogForm.UpdateText), false, false, Properties.Resources.Uninstalling);
						
			// the list is read on the UI thread
			ListViewItem app = (ListViewItem)Invoke(new Func<ListViewItem>(() => appsListView.Items[appsListView.SelectedIndices[0]]));
			String appName = app.Text;

			// This document removes Traveler only.
			string xmlString = "<wap-provisioningdoc><characteristic type=\"UnInstall\">" +
								"<characteristic type=\"IBM Lotus Notes Traveler\">" +
								"<parm name=\"uninstall\" value=\"1\"/></characteristic>" +
								"</characteristic></wap-provisioningdoc>";
			Util.Trace("menuUninstallApplication_Click - xmlString = " + xmlString);

			// Parse the xml string
			System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
			doc.LoadXml(xmlString);
								
			// Invoke the Configuration Service Provider
			try
			{
				System.Xml.XmlDocument resultsDoc =
					Microsoft.WindowsMobile.Configuration.ConfigurationManager.ProcessConfiguration(doc, true);

				Util.Trace("menuUninstallApplication_Click - resultXML = " + resultsDoc.InnerXml);
			}
			catch (Exception e)
			{
				Util.Trace("menuUninstallApplication_Click - error = " + e);
			}

			// Update the display
			Invoke(new AddAppsToListBoxCallback(AddAppsToListBox));
			Invoke(new HideProgressCallback(HideProgress));
		}

		private void menuDone_Click(object sender, System.EventArgs e)
		{
			Util.Trace("menuDone_Click - ENTRY");
			Close();
			Util.Trace("menuDone_Click - EXIT");
		}

/*******************************************************************************
*   Control Handlers                                                           *
*******************************************************************************/

		private void appsListView_SelectedIndexChanged(object sender, EventArgs e)
		{
			Util.Trace("appsListView_SelectedIndexChanged - ENTRY");
			if (appsListView.SelectedIndices.Count > 0) 
			{
				menuCheckForUpdate.Enabled = true;
				menuUninstallApplication.Enabled = true;
			}
			else
			{
				menuCheckForUpdate.Enabled = false;
				menuUninstallApplication.Enabled = false;
			}
			Util.Trace("appsListView_SelectedIndexChanged - EXIT");
		}

		private void appsListView_ItemActivate(object sender, EventArgs e)
		{
			Util.Trace("appsListView_ItemActivate - ENTRY");
			// Get the selected app
			if (appsListView.SelectedIndices.Count > 0) 
			{
				ListViewItem app = appsListView.Items[appsListView.SelectedIndices[0]];
				String appName = app.Text;
				AppData appData = config.GetApp(appName);

				// note that the status message back from the controller is from a
				// user-initiated request
				appData.isUserAction = true;

				controller.CheckForUpdate(appData);
			}
			Util.Trace("appsListView_ItemActivate - EXIT");
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuOptions = new System.Windows.Forms.MenuItem();
			this.menuCheckForUpdate = new System.Windows.Forms.MenuItem();
			this.menuUninstallApplication = new System.Windows.Forms.MenuItem();
			this.menuInstallApplication = new System.Windows.Forms.MenuItem();
			this.menuSettings = new System.Windows.Forms.MenuItem();
			this.menuAbout = new System.Windows.Forms.MenuItem();
			this.menuDone = new System.Windows.Forms.MenuItem();
			this.appsListView = new System.Windows.Forms.ListView();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.menuOptions);
			this.mainMenu1.MenuItems.Add(this.menuDone);
			// 
			// menuOptions
			// 
			this.menuOptions.MenuItems.Add(this.menuCheckForUpdate);
			this.menuOptions.MenuItems.Add(this.menuUninstallApplication);
			this.menuOptions.MenuItems.Add(this.menuInstallApplication);
			this.menuOptions.MenuItems.Add(this.menuSettings);
			this.menuOptions.MenuItems.Add(this.menuAbout);
			this.menuOptions.Text = EvnoVan.Properties.Resources.Options;
			// 
			// menuCheckForUpdate
			// 
			this.menuCheckForUpdate.Text = EvnoVan.Properties.Resources.CheckForUpdate;
			this.menuCheckForUpdate.Click += new System.EventHandler(this.menuCheckForUpdate_Click);
			// 
			// menuUninstallApplication
			// 
			this.menuUninstallApplication.Text = EvnoVan.Properties.Resources.UninstallApplication;
			this.menuUninstallApplication.Click += new System.EventHandler(this.menuUninstallApplication_Click);
			// 
			// menuInstallApplication
			// 
			this.menuInstallApplication.Text = EvnoVan.Properties.Resources.InstallApplication;
			this.menuInstallApplication.Click += new System.EventHandler(this.menuInstallApplication_Click);
			// 
			// menuSettings
			// 
			this.menuSettings.Text = EvnoVan.Properties.Resources.Settings;
			this.menuSettings.Click += new System.EventHandler(this.menuSettings_Click);
			// 
			// menuAbout
			// 
			this.menuAbout.Text = EvnoVan.Properties.Resources.About;
			this.menuAbout.Click += new System.EventHandler(this.menuAbout_Click);
			// 
			// menuDone
			// 
			this.menuDone.Text = EvnoVan.Properties.Resources.Done;
			this.menuDone.Click += new System.EventHandler(this.menuDone_Click);
			// 
			// appsListView
			// 
			this.appsListView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.appsListView.FullRowSelect = true;
			this.appsListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.appsListView.Location = new System.Drawing.Point(0, 0);
			this.appsListView.Name = "appsListView";
			this.appsListView.Size = new System.Drawing.Size(176, 180);
			this.appsListView.TabIndex = 2;
			this.appsListView.View = System.Windows.Forms.View.Details;
			this.appsListView.ItemActivate += new System.EventHandler(this.appsListView_ItemActivate);
			this.appsListView.SelectedIndexChanged += new System.EventHandler(this.appsListView_SelectedIndexChanged);
			// 
			// MainFormNoTouch
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(176, 180);
			this.Controls.Add(this.appsListView);
			this.Menu = this.mainMenu1;
			this.Name = "MainFormNoTouch";
			this.Text = "EvnoVan";
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.Closed += new System.EventHandler(this.MainForm_Closed);
			this.Activated += new System.EventHandler(this.MainForm_Activated);
			this.ResumeLayout(false);

		}
		#endregion

		#region Messaging Classes
		public class MsgWindow : Microsoft.WindowsCE.Forms.MessageWindow
		{
			private MainFormNoTouch form;

			public MsgWindow(MainFormNoTouch form)
			{
				this.form = form;
			}

			protected override void WndProc(ref Microsoft.WindowsCE.Forms.Message msg)
			{
				switch (msg.Msg)
				{
					case LMIController.STATUS_UPDATE_AVAILABLE: // WM_LMI_UPDATE_STATUS
						form.controller.statusVar = (int) msg.WParam;
						form.controller.statusCode = msg.Msg;
						Util.Trace("WndProc - received WM_LMI_UPDATE_STATUS ({0})", form.controller.statusVar);
						form.controller.WakeUp();
						break;

					case LMIController.STATUS_DOWNLOAD_DONE: // WM_LMI_DOWNLOAD_COMPLETE
						Util.Trace("WndProc - received WM_LMI_DOWNLOAD_COMPLETE");
						form.controller.statusCode = msg.Msg;
						form.controller.WakeUp();
						break;

					case LMIController.STATUS_DOWNLOAD_STATUS: // WM_LMI_DOWNLOAD_PERCENT
						form.controller.statusVar = (int) msg.WParam;
						form.controller.statusCode = msg.Msg;
						Util.Trace("WndProc - received WM_LMI_DOWNLOAD_PERCENT ({0})", form.controller.statusVar);
						form.controller.WakeUp();
						break;

					case LMIController.STATUS_CONNECT_TIMEOUT: // WM_LMI_ERROR
						form.controller.statusVar = (int) msg.WParam;
						form.controller.statusCode = msg.Msg;
						Util.Trace("WndProc - received WM_LMI_ERROR ({0})", form.controller.statusVar);
						form.controller.WakeUp();
						break;

					// On WM_SIZE, reset column width
					case 0x05:
						ResizeColumns();
						break;

					// On WM_SETTINGCHANGE, adjust to new orientation
					case 0x001A:
						if (msg.WParam.ToInt32() == 0x3002)
							ResizeColumns();
						break;
				}
				base.WndProc(ref msg);
			}

			private void ResizeColumns()
			{
				int nColumnCount = form.appsListView.Columns.Count;
				for (int i = 0; i < nColumnCount; i++)
				{
					if( i == nColumnCount-1 )
					{
						// Autosize last column
						form.appsListView.Columns[i].Width = -2; //LVSCW_AUTOSIZE_USEHEADER;
					}
					else
					{
						// Autosize other columns
						form.appsListView.Columns[i].Width = -1;
					}
				}
			}			
		}
		#endregion
	}
}
