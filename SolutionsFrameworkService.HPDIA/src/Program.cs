using System;
using System.Windows.Forms;
using SolutionsFrameworkService.HPDIA.Views;

namespace SolutionsFrameworkService.HPDIA
{
    static class Program
    {
        /// <summary>
        /// Runs the main window; frmMain reads the /Restart argument itself.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain());
        }
    }
}
