/*
 * Entry point that either opens the launcher window or runs its headless test mode.
 */
using System;
using System.Windows.Forms;

namespace DravaVex
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            // For "--teste FOLDER", "--verificar" counts only after the folder; the exit code is 0
            // on success and 1 otherwise.
            if (args.Length >= 2 && args[0] == "--teste")
                return new Janela().Teste(args[1], Array.IndexOf(args, "--verificar") > 1) ? 0 : 1;
            Application.Run(new Janela());
            return 0;
        }
    }
}
