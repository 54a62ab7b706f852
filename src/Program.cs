/*
 * Starts the app on an STA thread and returns App.Run's exit code.
 */
using System;
using Launcher.UI;

namespace Launcher
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            return App.Run(args);
        }
    }
}
