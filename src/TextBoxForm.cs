/*
 * Shows one of three dialogs on a device form with a two-item soft-key menu: a welcome page, an
 * about page or a license agreement. The constructor stores the requested type, and the Load
 * handler uses it to pick the text, the captions of both menu items and which controls are
 * visible. The license text is read from a per-language file in the program folder. The click
 * handlers turn the chosen menu item into a DialogResult for the caller, and accepting the license
 * also deletes the license files.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Globalization;
using System.Drawing.Imaging;

namespace EvnoVan
{
    public class TextBoxForm : Form
    {
        /// <summary>
        /// The constructor replaces this default before the Load handler reads it.
        /// </summary>
        private TextBoxFormType formType = TextBoxFormType.EWelcome;
        public enum TextBoxFormType
        {
            EWelcome = 0,
            EAbout = 1,
            ELicense = 2
        }

        /// <summary>
        /// formType is set after InitializeComponent but before the Load event fires, so
        /// TextBoxForm_Load always sees the requested type.
        /// </summary>
        public TextBoxForm(TextBoxFormType ft)
        {
            InitializeComponent();
            formType = ft;
        }

        private void TextBoxForm_Load(object sender, EventArgs e)
        {
            Util.Trace("TextBoxForm_Load - ENTRY");

            String text = null;
            if (formType == TextBoxFormType.EAbout)
            {
                text = Properties.Resources.AboutText;
                menuItemLeft.Text = Properties.Resources.Ok;
                // With the right item's text cleared, menuItemRight_Click sets no DialogResult for
                // the about type.
                menuItemRight.Text = null;
                textBox.Font = new Font("Segoe Condensed", 9, FontStyle.Regular);
                // Centres the 64-pixel picture along the bottom edge; TextBoxForm_Resize later
                // moves it to leave a 20-pixel margin.
                pic.Location = new Point(this.Width / 2 - 32, this.Height - 64);
                pic.Size = new Size(64, 64);
            }
            else if (formType == TextBoxFormType.EWelcome)
            {
                text = Properties.Resources.WelcomeText;
                menuItemLeft.Text = Properties.Resources.Exit;
                menuItemRight.Text = Properties.Resources.Next;
            }
            else if (formType == TextBoxFormType.ELicense)
            {
                // The license view swaps the label and picture for the scrollable read-only text
                // box.
                pic.Hide();
                textBox.Hide();
                licenseBox.Show();
                String countryCode = CultureInfo.CurrentUICulture.Name;
                Util.Trace("TextBoxForm_Load - countryCode == {0}", countryCode);
                String licPath;
                // Most languages match on the start of the culture name, so "de-AT" gives LA_de,
                // while Korean, Portuguese and Chinese need exact names: "pt-PT" or "zh-HK" fall
                // through to LA_en. Indonesian "id" maps to the file LA_in.
                if (countryCode.StartsWith("en")) {
                    licPath = "LA_en";
                } else if (countryCode.StartsWith("de")) {
                    licPath = "LA_de";
                } else if (countryCode.StartsWith("es")) {
                    licPath = "LA_es";
                } else if (countryCode.StartsWith("fr")) {
                    licPath = "LA_fr";
                } else if (countryCode.StartsWith("id")) {
                    licPath = "LA_in";
                } else if (countryCode.StartsWith("it")) {
                    licPath = "LA_it";
                } else if (countryCode.StartsWith("ja")) {
                    licPath = "LA_ja";
                } else if (countryCode == "ko" || countryCode == "ko-KR") {
                    licPath = "LA_ko";
                } else if (countryCode == "pt-BR") {
                    licPath = "LA_pt";
                } else if (countryCode == "zh-CHS" || countryCode == "zh-CN") {
                    licPath = "LA_zh";
                } else if (countryCode == "zh-CHT" || countryCode == "zh-TW") {
                    licPath = "LA_zh_TW";
                } else if (countryCode.StartsWith("cs")) {
                    licPath = "LA_cs";
                } else if (countryCode.StartsWith("el")) {
                    licPath = "LA_el";
                } else if (countryCode.StartsWith("lt")) {
                    licPath = "LA_lt";
                } else if (countryCode.StartsWith("pl")) {
                    licPath = "LA_pl";
                } else if (countryCode.StartsWith("ru")) {
                    licPath = "LA_ru";
                } else if (countryCode.StartsWith("sl")) {
                    licPath = "LA_sl";
                } else if (countryCode.StartsWith("tr")) {
                    licPath = "LA_tr";
                } else {
                    licPath = "LA_en";
                }

                licPath = Util.getLMIProgFiles() + @"\" + licPath;
                if (System.IO.File.Exists(licPath)) {
                    System.IO.TextReader reader = new StreamReader(licPath);
                    text = reader.ReadToEnd();
                    reader.Close();
                } else {
                    // When the file is absent, the error title resource fills the license box, and
                    // Accept and Decline are still offered.
                    text = Properties.Resources.MsgErrorTitle;
                }

                menuItemLeft.Text = Properties.Resources.Accept;
                menuItemRight.Text = Properties.Resources.Decline;
            }

            // Resource and license texts mark line breaks with the two characters "/n", which
            // become CRLF so the controls show them as breaks.
            if (formType == TextBoxFormType.ELicense && text != null)
            {
                licenseBox.Text = text.Replace("/n", "\r\n");
            }
            else if (text != null) {
                textBox.Text = text.Replace("/n", "\r\n");
            }
            
            Util.Trace("TextBoxForm_Load - EXIT");
        }

        private void menuItemLeft_Click(object sender, EventArgs e)
        {
            Util.Trace("TextBoxForm - menuItemLeft_Click");
            if (formType == TextBoxFormType.ELicense)
            {
                // Yes means accepted; every LA_* file in the program folder is then deleted, so a
                // later license form would find no file and show the error title.
                DialogResult = DialogResult.Yes;

                // erase license files
                DirectoryInfo d = new DirectoryInfo(Util.getLMIProgFiles());
                FileInfo[] fArray = d.GetFiles("LA_*");
                foreach (FileInfo f in fArray)
                {
                    f.Delete();
                }
                return;
            }
            
            // Welcome's Exit and about's Ok both end with OK.
            DialogResult = DialogResult.OK;
        }

        private void menuItemRight_Click(object sender, EventArgs e)
        {

            Util.Trace("TextBoxForm - menuItemRight_Click");
            // Decline gives No, and Next on the welcome page gives Yes, so the caller tells Next
            // from Exit by Yes versus OK.
            if (formType == TextBoxFormType.ELicense) {
                DialogResult = DialogResult.No;
                return;
            }
            
            if (formType == TextBoxFormType.EWelcome)
            {
                DialogResult = DialogResult.Yes;
            }
        }

        private void TextBoxForm_Resize(object sender, EventArgs e)
        {
            // At width 176 a 64-pixel image sits at x = 88 - 32 = 56, and it stays 20 pixels above
            // the bottom edge.
            pic.Location = new Point(this.Width / 2 - pic.Width / 2, this.Height - pic.Height - 20);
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
        private System.Windows.Forms.Label textBox;
        private System.Windows.Forms.PictureBox pic;
        private System.Windows.Forms.TextBox licenseBox;

        /// <summary>
        /// All three content controls fill the same area; licenseBox starts hidden and the Load
        /// handler decides which of them shows.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TextBoxForm));
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItemLeft = new System.Windows.Forms.MenuItem();
            this.menuItemRight = new System.Windows.Forms.MenuItem();
            this.textBox = new System.Windows.Forms.Label();
            this.pic = new System.Windows.Forms.PictureBox();
            this.licenseBox = new System.Windows.Forms.TextBox();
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
            this.menuItemRight.Text = EvnoVan.Properties.Resources.Next;
            this.menuItemRight.Click += new System.EventHandler(this.menuItemRight_Click);
            // 
            // textBox
            // 
            this.textBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBox.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Bold);
            this.textBox.Location = new System.Drawing.Point(0, 0);
            this.textBox.Name = "textBox";
            this.textBox.Size = new System.Drawing.Size(176, 180);
            this.textBox.Text = "Version 8.5.2.0 BETA" + "\r\n" + "Build: 201003310729";
            //
            // pic
            //
            this.pic.Image = ((System.Drawing.Image)(resources.GetObject("pic.Image")));
            this.pic.Location = new System.Drawing.Point(58, 98);
            this.pic.Name = "pic";
            this.pic.Size = new System.Drawing.Size(64, 64);
            this.pic.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            //
            // licenseBox
            //
            this.licenseBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.licenseBox.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Bold);
            this.licenseBox.Location = new System.Drawing.Point(0, 0);
            this.licenseBox.Multiline = true;
            this.licenseBox.Name = "licenseBox";
            this.licenseBox.ReadOnly = true;
            this.licenseBox.Size = new System.Drawing.Size(176, 180);
            this.licenseBox.TabIndex = 2;
            this.licenseBox.Visible = false;
            this.licenseBox.ScrollBars = ScrollBars.Vertical;
            // 
            // TextBoxForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ControlBox = false;
            this.ClientSize = new System.Drawing.Size(176, 180);
            this.Controls.Add(this.pic);
            this.Controls.Add(this.textBox);
            this.Controls.Add(this.licenseBox);
            this.Menu = this.mainMenu1;
            this.Name = "TextBoxForm";
            this.Text = "EvnoVan";
            this.Load += new System.EventHandler(this.TextBoxForm_Load);
            this.Resize += new System.EventHandler(this.TextBoxForm_Resize);
            this.ResumeLayout(false);

        }
    }
}
