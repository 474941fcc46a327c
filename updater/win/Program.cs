// The Windows updater that Launchie's Finish() writes out as updater.exe and starts:
//   updater.exe CraftY "<binary>" <pid> 1 <forceAdmin> "<game folder>" <game>
// It waits until the game (<pid>) has quit, copies the patch that Extract left under
// %TEMP%\Crafty\<game>\__patch\<n>\ into the game's folder, deletes __patch and starts the game again.
using System;
using System.Diagnostics;
using System.IO;

namespace Updater
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string binary = args[1];
            string gameFolder = args[5];
            string patches = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "Crafty", string.Join(" ", args, 6, args.Length - 6), "__patch");

            try
            {
                Process.GetProcessById(int.Parse(args[2])).WaitForExit();
            }
            catch (ArgumentException)
            {
            }

            if (Directory.Exists(patches))
            {
                foreach (string folder in Directory.GetDirectories(patches))
                {
                    foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                    {
                        string target = Path.Combine(gameFolder, file.Substring(folder.Length + 1));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(file, target, true);
                    }
                }
                Directory.Delete(patches, true);
            }

            ProcessStartInfo game = binary.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                ? new ProcessStartInfo("dotnet", "\"" + binary + "\"")
                : new ProcessStartInfo(binary);
            game.WorkingDirectory = gameFolder;
            Process.Start(game);
        }
    }
}
