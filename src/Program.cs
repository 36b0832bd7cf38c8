using System;
using System.Windows.Forms;

namespace EvnoVan
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            MainFormNoTouch mainForm = new MainFormNoTouch();
            // Create the window before it is shown: Mono raises Load while creating the window and
            // only then records the thread that owns it, so the controller's Invoke calls made during
            // the first start's Load would otherwise run on the controller's own thread.
            IntPtr handle = mainForm.Handle;
            Application.Run(mainForm);
        }
    }
}
