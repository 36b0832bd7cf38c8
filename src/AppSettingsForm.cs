/*
 * Collects a server address, user id and password for an app and starts its install. The
 * constructor fills the three boxes from an optional AppData. The Install item copies the boxes
 * into a new AppData marked as a new app and a user action, and writes it encrypted to the fixed
 * newapp.properties path. It then passes that object to the main form's config and after that to
 * its controller's update check. The right item only returns Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EvnoVan
{
    public class AppSettingsForm : Form
    {
        public enum TSettingsMode
        {
            EInitial,
            EInstall
        }

        private MainFormNoTouch mainForm;

        public AppSettingsForm(MainFormNoTouch mf, TSettingsMode mode, AppData appData)
        {
            InitializeComponent();
            mainForm = mf;
            // The mode changes only this item's label, Exit for EInitial and Cancel otherwise;
            // either way the same handler runs and returns Cancel.
            menuItemRight.Text = mode == TSettingsMode.EInitial ? Properties.Resources.Exit : Properties.Resources.Cancel;
            // With null appData the three boxes keep the empty text they start with.
            if (appData != null)
            {
                serverTextBox.Text = appData.server;
                useridTextBox.Text = appData.userid;
                passwordTextBox.Text = appData.password;
            }
        }

        private void menuItemLeft_Click(object sender, EventArgs e)
        {
            Util.Trace("AppSettingsForm - menuItemLeft_Click - ENTRY");
            AppData appData = new AppData();
            appData.server = serverTextBox.Text;
            appData.userid = useridTextBox.Text;
            appData.password = passwordTextBox.Text;
            appData.isNewApp = true;
            appData.isUserAction = true;

            // Every press uses this same fixed path, whatever server was entered.
            String fileName = @"\EvnoVan\appConfig\newapp.properties";
            // The file is written before configFile and configFilePath are set below, so both are
            // still null in the appData this call gets.
            Util.AppDataToEncryptedFile(appData, fileName);
            appData.configFile = "newapp.properties";
            appData.configFilePath = fileName;

            // The config call comes first and gets the same object that the update check then
            // receives.
            mainForm.config.PopulateTravelerBootstrapFromLMIAppConfigFile(appData);
            mainForm.controller.CheckForUpdate(appData);
            Util.Trace("AppSettingsForm - menuItemLeft_Click - EXIT");
        }

        private void menuItemRight_Click(object sender, EventArgs e)
        {
            Util.Trace("AppSettingsForm - menuItemRight_Click");
            DialogResult = DialogResult.Cancel;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem menuItemLeft;
        private System.Windows.Forms.MenuItem menuItemRight;
        private System.Windows.Forms.Label serverLabel;
        private System.Windows.Forms.TextBox serverTextBox;
        private System.Windows.Forms.Label useridLabel;
        private System.Windows.Forms.TextBox useridTextBox;
        private System.Windows.Forms.Label passwordLabel;
        private System.Windows.Forms.TextBox passwordTextBox;

        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItemLeft = new System.Windows.Forms.MenuItem();
            this.menuItemRight = new System.Windows.Forms.MenuItem();
            this.serverLabel = new System.Windows.Forms.Label();
            this.serverTextBox = new System.Windows.Forms.TextBox();
            this.useridLabel = new System.Windows.Forms.Label();
            this.useridTextBox = new System.Windows.Forms.TextBox();
            this.passwordLabel = new System.Windows.Forms.Label();
            this.passwordTextBox = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.menuItemLeft);
            this.mainMenu1.MenuItems.Add(this.menuItemRight);
            //
            // menuItemLeft
            // 
            this.menuItemLeft.Text = EvnoVan.Properties.Resources.Install;
            this.menuItemLeft.Click += new System.EventHandler(this.menuItemLeft_Click);
            // 
            // menuItemRight
            // 
            this.menuItemRight.Text = EvnoVan.Properties.Resources.Cancel;
            this.menuItemRight.Click += new System.EventHandler(this.menuItemRight_Click);
            // 
            // serverLabel
            // 
            this.serverLabel.Location = new System.Drawing.Point(8, 6);
            this.serverLabel.Name = "serverLabel";
            this.serverLabel.Size = new System.Drawing.Size(160, 16);
            this.serverLabel.Text = EvnoVan.Properties.Resources.ServerAddress;
            // 
            // serverTextBox
            // 
            this.serverTextBox.Location = new System.Drawing.Point(8, 24);
            this.serverTextBox.Name = "serverTextBox";
            this.serverTextBox.Size = new System.Drawing.Size(160, 21);
            this.serverTextBox.TabIndex = 0;
            // 
            // useridLabel
            // 
            this.useridLabel.Location = new System.Drawing.Point(8, 52);
            this.useridLabel.Name = "useridLabel";
            this.useridLabel.Size = new System.Drawing.Size(160, 16);
            this.useridLabel.Text = EvnoVan.Properties.Resources.UserID;
            // 
            // useridTextBox
            // 
            this.useridTextBox.Location = new System.Drawing.Point(8, 70);
            this.useridTextBox.Name = "useridTextBox";
            this.useridTextBox.Size = new System.Drawing.Size(160, 21);
            this.useridTextBox.TabIndex = 1;
            // 
            // passwordLabel
            // 
            this.passwordLabel.Location = new System.Drawing.Point(8, 98);
            this.passwordLabel.Name = "passwordLabel";
            this.passwordLabel.Size = new System.Drawing.Size(160, 16);
            this.passwordLabel.Text = EvnoVan.Properties.Resources.Password;
            // 
            // passwordTextBox
            // 
            this.passwordTextBox.Location = new System.Drawing.Point(8, 116);
            this.passwordTextBox.Name = "passwordTextBox";
            this.passwordTextBox.PasswordChar = '*';
            this.passwordTextBox.Size = new System.Drawing.Size(160, 21);
            this.passwordTextBox.TabIndex = 2;
            // 
            // AppSettingsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ControlBox = false;
            this.ClientSize = new System.Drawing.Size(176, 180);
            this.Controls.Add(this.serverLabel);
            this.Controls.Add(this.serverTextBox);
            this.Controls.Add(this.useridLabel);
            this.Controls.Add(this.useridTextBox);
            this.Controls.Add(this.passwordLabel);
            this.Controls.Add(this.passwordTextBox);
            this.Menu = this.mainMenu1;
            this.Name = "AppSettingsForm";
            this.Text = "EvnoVan";
            this.ResumeLayout(false);

        }
    }
}
