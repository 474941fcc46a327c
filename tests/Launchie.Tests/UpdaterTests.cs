/*
 * Runs the updater jar, taken from the Launchie assembly's "updater" resource, on a staged patch
 * and checks the result. The patch is placed under /var/tmp/Crafty/LaunchieUpdater/__patch/0 by
 * hand, next to a temp game folder holding version.txt and a game.sh that marks its start. The
 * test requires that the files are copied over, __patch is removed and the game runs again.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Launchie.Tests
{
    public sealed class UpdaterTests
    {
        [Fact]
        public void Updater_AppliesThePatchAndStartsTheGameAgain()
        {
            string patches = "/var/tmp/Crafty/LaunchieUpdater/__patch/";
            Directory.CreateDirectory(patches + "0/data");
            File.WriteAllText(patches + "0/version.txt", "1.1");
            File.WriteAllText(patches + "0/data/level.txt", "level 2");
            string game = Directory.CreateTempSubdirectory("game").FullName + "/";
            File.WriteAllText(game + "version.txt", "1.0");
            File.WriteAllText(game + "game.sh", "#!/bin/sh\necho ran > started.txt\n");
            File.SetUnixFileMode(game + "game.sh", UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            using (Stream resource = typeof(Launchie).Assembly.GetManifestResourceStream("updater"))
            using (FileStream jar = File.Create(game + "updater.jar"))
                resource.CopyTo(jar);
            // The pid of a process that has already exited, so the updater has no game to wait
            // for.
            Process ended = Process.Start("true");
            ended.WaitForExit();

            ProcessStartInfo start = new ProcessStartInfo("/usr/bin/java", "-jar updater.jar CraftY game.sh " + ended.Id + " 1 \"LaunchieUpdater\"");
            start.WorkingDirectory = game;
            using (Process updater = Process.Start(start))
                Assert.True(updater.WaitForExit(30000));
            // The game is started after the updater exits, so its marker file is polled for up to
            // 10 s.
            for (int i = 0; i < 100 && !File.Exists(game + "started.txt"); i++)
                Thread.Sleep(100);

            Assert.Equal("1.1", File.ReadAllText(game + "version.txt"));
            Assert.Equal("level 2", File.ReadAllText(game + "data/level.txt"));
            Assert.False(Directory.Exists(patches));
            Assert.True(File.Exists(game + "started.txt"));
            Directory.Delete(game, true);
        }
    }
}
