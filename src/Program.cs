using System;
using System.Linq;
using System.Windows.Forms;

static class Program
{
    /// <summary>
    /// --test-play opens the launcher with testPlayCapture set, so Play starts the game with
    /// "--assets ." as soon as the options page is shown.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        Application.Run(new LauncherForm(args.Contains("--test-play")));
    }
}
