using System;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander
{
    /// <summary>
    /// The program's start.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Connects to the Hyper-V host named by the first argument (default ".", this machine)
        /// and opens the main window on it. A host that can't be reached is reported with the
        /// model's message, and the program ends with exit code 1.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string host = args.Length > 0 ? args[0] : ".";
            HyperVManager manager;
            try
            {
                manager = new HyperVManager(host, null, null);
            }
            catch (Exception error)
            {
                if (ExceptionPolicy.HandleException(error))
                {
                    throw;
                }

                MessageBox.Show(error.Message, Resource.DefaultCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            using (manager)
            {
                Application.Run(new MainForm(manager));
            }

            return 0;
        }
    }
}
