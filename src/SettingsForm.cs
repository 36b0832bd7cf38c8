/*
 * Shows two options of an LMIConfiguration as check boxes: ask before downloading, and connect
 * when roaming. The constructor sets the boxes from the config's current values. OK writes both
 * values back to that same config and closes with DialogResult.OK. Cancel closes with
 * DialogResult.Cancel and writes nothing, so any changes made in the boxes are dropped.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EvnoVan
{
    public class SettingsForm : Form
    {
        private LMIConfiguration config;

        public SettingsForm(LMIConfiguration config)
        {
            InitializeComponent();
            this.config = config;
            checkBoxAskBeforeDownloading.Checked = config.AskBeforeDownloading();
            checkBoxConnectWhenRoaming.Checked = config.ConnectWhenRoaming();
        }

        private void menuItemLeft_Click(object sender, EventArgs e)
        {
            Util.Trace("SettingsForm - menuItemLeft_Click");
            // Both values are written on every OK, changed or not, and only then is DialogResult
            // set, which closes a modal dialog.
            config.SetAskBeforeDownloading(checkBoxAskBeforeDownloading.Checked);
            config.SetConnectWhenRoaming(checkBoxConnectWhenRoaming.Checked);
            DialogResult = DialogResult.OK;
        }

        private void menuItemRight_Click(object sender, EventArgs e)
        {
            Util.Trace("SettingsForm - menuItemRight_Click");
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
        private System.Windows.Forms.CheckBox checkBoxAskBeforeDownloading;
        private System.Windows.Forms.CheckBox checkBoxConnectWhenRoaming;

        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItemLeft = new System.Windows.Forms.MenuItem();
            this.menuItemRight = new System.Windows.Forms.MenuItem();
            this.checkBoxAskBeforeDownloading = new System.Windows.Forms.CheckBox();
            this.checkBoxConnectWhenRoaming = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.menuItemLeft);
            this.mainMenu1.MenuItems.Add(this.menuItemRight);
            //
            // menuItemLeft
            // 
            this.menuItemLeft.Text = EvnoVan.Properties.Resources.Ok;
            this.menuItemLeft.Click += new System.EventHandler(this.menuItemLeft_Click);
            // 
            // menuItemRight
            // 
            this.menuItemRight.Text = EvnoVan.Properties.Resources.Cancel;
            this.menuItemRight.Click += new System.EventHandler(this.menuItemRight_Click);
            // 
            // checkBoxAskBeforeDownloading
            // 
            this.checkBoxAskBeforeDownloading.Location = new System.Drawing.Point(8, 10);
            this.checkBoxAskBeforeDownloading.Name = "checkBoxAskBeforeDownloading";
            this.checkBoxAskBeforeDownloading.Size = new System.Drawing.Size(160, 20);
            this.checkBoxAskBeforeDownloading.TabIndex = 0;
            this.checkBoxAskBeforeDownloading.Text = EvnoVan.Properties.Resources.AskBeforeDownloadingOption;
            // 
            // checkBoxConnectWhenRoaming
            // 
            this.checkBoxConnectWhenRoaming.Location = new System.Drawing.Point(8, 36);
            this.checkBoxConnectWhenRoaming.Name = "checkBoxConnectWhenRoaming";
            this.checkBoxConnectWhenRoaming.Size = new System.Drawing.Size(160, 20);
            this.checkBoxConnectWhenRoaming.TabIndex = 1;
            this.checkBoxConnectWhenRoaming.Text = EvnoVan.Properties.Resources.ConnectWhenRoamingOption;
            // 
            // SettingsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ControlBox = false;
            this.ClientSize = new System.Drawing.Size(176, 180);
            this.Controls.Add(this.checkBoxAskBeforeDownloading);
            this.Controls.Add(this.checkBoxConnectWhenRoaming);
            this.Menu = this.mainMenu1;
            this.Name = "SettingsForm";
            this.Text = EvnoVan.Properties.Resources.Settings;
            this.ResumeLayout(false);

        }
    }
}
