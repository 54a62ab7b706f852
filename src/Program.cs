using System;
using Launcher.Core.Cli;

namespace Launcher
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            string[] cliArgs;
            if (!CliRunner.IsCliInvocation(args, out cliArgs))
            {
                Console.Error.WriteLine("uso: Launcher.exe <" + string.Join("|", CliRunner.Commands) + "> [opciones]");
                return 2;
            }
            return CliRunner.Run(cliArgs);
        }
    }
}
