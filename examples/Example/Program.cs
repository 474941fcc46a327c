/*
 * Checks an update server for a newer build of the game and, when one exists, installs it through
 * Launchie. The installed version comes from version.txt beside the program, and the server URL
 * comes from the first argument or falls back to a loopback default. After configuring callbacks,
 * it calls Check, then Download, Extract and Finish in that order, printing the size and release
 * notes on the way.
 */
using System;
using System.IO;

namespace Example
{
    /// <summary>
    /// The smallest game that updates itself with Launchie.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string version = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "version.txt")).Trim();
            string url = args.Length > 0 ? args[0] : "http://127.0.0.1:8080";

            Launchie.Launchie launchie = new Launchie.Launchie(url, version, "Example");
            launchie.setOnError(e => Console.WriteLine("Error: " + e.Message));
            launchie.setOnProgress(p => Console.WriteLine("{0:0}%", p));
            // The backup connector test gets the same URL as the game, as the tests do for games
            // that should keep the regular web client.
            launchie.setBackupConnectorTest(url);

            int found = launchie.Check();
            // Nothing more is printed on ERROR because the OnError callback has already written
            // the message.
            if (found == Launchie.CraftyResult.ERROR)
                return;
            if (found != Launchie.CraftyResult.YES)
            {
                Console.WriteLine("Example " + version + " is up to date.");
                return;
            }

            Console.WriteLine("Example " + version + ": version " + launchie.getAvailableVersion() + " is available, " + launchie.getSize() + " bytes.");
            Console.WriteLine(launchie.DownloadReleaseNotes());
            Console.WriteLine("Downloading:");
            launchie.Download();
            Console.WriteLine("Extracting:");
            launchie.Extract();
            launchie.Finish();
            Console.WriteLine("Quitting: the updater applies the patch and starts Example again.");
        }
    }
}
