#region
using System;
using System.Drawing;
using System.Windows.Forms;
#if INSTALLER_CE
using Microsoft.WindowsCE.Forms;
#endif
#endregion

namespace EvnoVan
{
    public class ProgressDialogForm : Form
    {
        #region Constructor

        public ProgressDialogForm(MainFormNoTouch mf)
        {
            InitializeComponent();
            mainForm = mf;
            progressBar1.Width = this.ClientSize.Width - 2 * progressBar1.Left;
        }

        #endregion
        #region Cleanup
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion
        #region Event Handlers

        private void ProgressDialogForm_Load(object sender, System.EventArgs e)
        {
            label1.Text = "";
            progressBar1.Value = 0;
            menuItem2.Text = EvnoVan.Properties.Resources.Cancel;
        }

        /// <summary>
        /// Callback delegate to update the percent by the messaging manager.
        /// </summary>
        /// <param name="percent">int representing the percent</param>
        /// <param name="appName">the name of the app</param>
        /// <param name="interrupted">boolean indicating if the download was interrupted</param>
        public delegate void UpdateProgessCallbackPercent(int percent, string appName, bool interrupted);

        /// <summary>
        /// Callback method to update the percentage, appname, and interrupted status of progress.
        /// </summary>
        /// <param name="percent">percent to update</param>
        /// <param name="appName">Name of the app being updated</param>
        /// <param name="interrupted">boolean with interrupted status</param>
        public void UpdateProgress(int percent, string appName, bool interrupted)
        {
            string message = null;
            if (percent > 0)
            {
                if (interrupted)
                {
                    message = string.Format(EvnoVan.Properties.Resources.DownloadInterrupted, percent);
                }
                else
                {
                    message = string.Format(EvnoVan.Properties.Resources.DownloadingInitial, appName, percent);
                }
            }
            else
            {
                message = string.Format(EvnoVan.Properties.Resources.DownloadingInitial, appName, percent);
            }
            progressBar1.Visible = true;
            progressBar1.Value = percent;
            label1.Text = message.Replace("/n", "\r\n");
        }
        /// <summary>
        /// Callback delegate to update the bytes by the messaging manager.
        /// </summary>
        /// <param name="BytesRead">long of bytes read so far</param>
        /// <param name="TotalBytes">long of total bytes to read</param>
        /// <param name="appName">the name of the app</param>
        /// <param name="interrupted">boolean indicating if the download was interrupted</param>
        public delegate void UpdateProgessCallbackBytes(long BytesRead, long TotalBytes, string appName, bool interrupted);

        /// <summary>
        /// Callback delegate to update the large text
        /// </summary>
        /// <param name="showCancelButton"> bool to show cancel button</param>
        /// <param name="showProgressBar"> bool to show progress bar</param>
        /// <param name="text"> text to display</param>
        public delegate void UpdateStatusTextCallback(bool showCancelButton, bool showProgressBar, string text);
        /// <summary>
        /// Callback method to update the status text, the progress bar visibility and the cancel menu item.
        /// </summary>
        /// <param name="showCancelButton"> bool to show cancel button</param>
        /// <param name="showProgressBar"> bool to show progress bar</param>
        /// <param name="text"> text to display</param>
        public void UpdateText(bool showCancelButton, bool showProgressBar, string text)
        {
            label1.Text = text;
            this.progressBar1.Visible = showProgressBar;
            if (showCancelButton)
            {
                menuItem2.Text = EvnoVan.Properties.Resources.Cancel;
            }
            else 
            {
                menuItem2.Text = "";
            }
        }


        private void menuItem2_Click(object sender, EventArgs e)
        {
            // cancel the progress
            if ((menuItem2.Text != "")){
                this.DialogResult = DialogResult.Cancel;
                mainForm.controller.statusCode = LMIController.STATUS_USER_CANCELED_UPDATE;
                mainForm.controller.WakeUp();
                this.Hide();
            }
            return;
        }

        private void ProgressDialogForm_Resize(object sender, EventArgs e)
        {
            pic.Location = new Point(this.Width/2 - pic.Width/2, this.Height - pic.Height - 20);
        }
        #endregion

        #region State variables
        private System.ComponentModel.IContainer components;
        private MainMenu mainMenu1;
        private Label label1;
        private MenuItem menuItem2;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.PictureBox pic;
        private string sizeBuf = null;
        private MainFormNoTouch mainForm = null;
        #endregion

        #region Designer Initialization
        // <summary>
        /// Initialize the UI components.
        /// Required method for Designer support - do not modify
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProgressDialogForm));
            this.mainMenu1 = new MainMenu();
            this.menuItem2 = new MenuItem();
            this.label1 = new Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.panel1 = new System.Windows.Forms.Panel();
            this.panel2 = new System.Windows.Forms.Panel();
            this.pic = new System.Windows.Forms.PictureBox();
            this.SuspendLayout();

            this.mainMenu1.MenuItems.Add(this.menuItem2);
            this.menuItem2.Text = EvnoVan.Properties.Resources.Cancel;
            this.menuItem2.Click += new EventHandler(this.menuItem2_Click);
            // 
            // label1
            // 
            this.label1.Dock = System.Windows.Forms.DockStyle.Top;
            this.label1.Location = new System.Drawing.Point(0, 40);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(176, 109);
            this.label1.Text = "label1";
            //
            // progressBar1
            //
            this.progressBar1.Dock = System.Windows.Forms.DockStyle.Top;
            this.progressBar1.Location = new System.Drawing.Point(0, 10);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(176, 20);
            // 
            // panel1
            // 
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(176, 10);
            // 
            // panel2
            // 
            this.panel2.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel2.Location = new System.Drawing.Point(0, 30);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(176, 10);
            // 
            // pic
            // 
            this.pic.Image = ((System.Drawing.Image)(resources.GetObject("pic.Image")));
            this.pic.Location = new System.Drawing.Point(57, 85);
            this.pic.Name = "pic";
            this.pic.Size = new System.Drawing.Size(64, 64);
            this.pic.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;


            // 
            // ProgressDialogForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(176, 180);
            this.Controls.Add(this.pic);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.panel1);
            this.ControlBox = false;
            this.Menu = this.mainMenu1;
            this.Name = "ProgressDialogForm";
            this.Text = "EvnoVan";
            this.Load += new EventHandler(this.ProgressDialogForm_Load);
            this.Resize += new EventHandler(this.ProgressDialogForm_Resize);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
