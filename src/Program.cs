using System;
using System.Windows.Forms;

namespace TALVELIA {
    /// <summary>
    /// Start: no arguments opens the window on the door project; "--preview SCENARIO" opens an
    /// offline preview state; a SCENARIO alone (such as "english") opens the real window with it.
    /// </summary>
    internal static class Program {
        [STAThread]
        private static void Main(string[] args) {
            bool preview = args.Length > 0 && args[0] == "--preview";
            int at = preview ? 1 : 0;
            Application.Run(new HubForm(preview, args.Length > at ? args[at] : "nano"));
        }
    }
}
