using System;
using System.Windows.Forms;
using ObdaVel;

namespace MelreTo
{
    static class Program
    {
        /// <summary>
        /// The update catalog, read from the data directory, which is the working directory.
        /// </summary>
        public static UpdateData UpdateData { get; } = new UpdateData();

        [STAThread]
        static void Main()
        {
            UpdateData.LoadLocalData();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FirmwareLoader());
        }
    }
}
