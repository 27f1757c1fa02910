using System;
using System.Windows.Forms;

namespace StyrofoamIFS
{
    /// <summary>
    /// The start: the settings that every job reads, the scene of the running job, and the Main
    /// window.
    /// </summary>
    public static class Program
    {
        public static Parameters.param _param = new Parameters.param();
        public static Parameters.paramreader _scene = new Parameters.paramreader();

        [STAThread]
        static void Main()
        {
            _param.cuda = cudacheck.cuda_found() ? 1 : 0;
            Application.EnableVisualStyles();
            // A failed job is logged and the window stays, as Windows lets it continue.
            Application.ThreadException += (sender, e) => StyrofoamIFS.Main.Log(e.Exception.Message + Environment.NewLine);
            Application.Run(new Main());
        }
    }
}
