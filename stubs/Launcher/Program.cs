// Stand-in for the launcher, which is another program and not in this repo. It carries the
// launcher's file name so the updater can restart it; started, it appends the time to
// launcher-started.txt in its working directory and exits.
using System;
using System.IO;

namespace LauncherStub
{
    internal static class Program
    {
        private static void Main()
        {
            File.AppendAllText("launcher-started.txt", DateTime.Now.ToString("s") + Environment.NewLine);
        }
    }
}
