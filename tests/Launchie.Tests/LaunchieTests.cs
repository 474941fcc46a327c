/*
 * Runs Launchie against a local PatchServer and checks its results. Each test writes the server's
 * files, such as versions.txt, config.json, release notes or patch zips, and builds a game with
 * NewGame. NewGame empties that game's temp folder and sends every reported error into _Errors.
 * The tests then assert the returned or callback codes, the files extracted under __patch/0/ and
 * the collected errors. xUnit makes a new instance for each test, so each test gets its own
 * server, which Dispose closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Launchie.Tests
{
    public sealed class LaunchieTests : IDisposable
    {
        /// <summary>
        /// The entries hold one nested path, so extraction has to create subfolders as well as
        /// files.
        /// </summary>
        private static readonly Dictionary<string, string> PATCH = new Dictionary<string, string>
        {
            { "version.txt", "1.1" },
            { "data/level.txt", "level 2" }
        };

        private readonly PatchServer _Server = new PatchServer();

        /// <summary>
        /// Holds every error a NewGame instance reports through setOnError; most tests end by
        /// asserting this list is empty.
        /// </summary>
        private readonly List<Exception> _Errors = new List<Exception>();

        private static string GameFolder(string game)
        {
            // The tests expect Launchie's per-game temp folder at this fixed Unix path, and
            // UpdaterTests stages patches under the same root.
            return "/var/tmp/Crafty/" + game + "/";
        }

        /// <summary>
        /// Creates Launchie as a game does, for a game whose temp folder starts empty.
        /// </summary>
        private Launchie NewGame(string game, string url = null, string version = "1.0")
        {
            // Leftovers from an earlier run would otherwise end up in the patch folder that the
            // assertions read.
            if (Directory.Exists(GameFolder(game)))
                Directory.Delete(GameFolder(game), true);
            Launchie launchie = new Launchie(url ?? this._Server.Url, version, game);
            launchie.setOnError(e => { lock (this._Errors) this._Errors.Add(e); });
            // Pointing the connector test at the live server keeps the regular web client in use;
            // the socket tests replace it with an unsupported scheme.
            launchie.setBackupConnectorTest(this._Server.Url);
            return launchie;
        }

        private static void AssertExtracted(string game)
        {
            // Folder 0 is where a single downloaded patch is expected, and patch.zip has to be
            // gone from it once extraction is done.
            string patch = GameFolder(game) + "__patch/0/";
            Assert.Equal("1.1", File.ReadAllText(patch + "version.txt"));
            Assert.Equal("level 2", File.ReadAllText(patch + "data/level.txt"));
            Assert.False(File.Exists(patch + "patch.zip"));
        }

        [Fact]
        public void Check_FindsTheLineForTheCurrentVersionInVersionsTxt()
        {
            // Each line is "from to"; a game at 1.0 matches the second line and is offered 1.1.
            this._Server.Write("versions.txt", "0.9 1.0\n1.0 1.1\n");

            Launchie launchie = this.NewGame("LaunchieCheck");
            Assert.Equal(CraftyResult.YES, launchie.Check());
            Assert.Equal("1.1", launchie.getAvailableVersion());

            // No line starts with 1.1, so a game at 1.1 gets NO and no error.
            Assert.Equal(CraftyResult.NO, this.NewGame("LaunchieCheck", version: "1.1").Check());
            Assert.Empty(this._Errors);
        }

        [Fact]
        public void Check_FallsBackToConfigJson_AndDownloadsFromItsUrl()
        {
            // With no versions.txt the server answers 404, and Check falls back to config.json.
            // There, 1.2 beats 1.1, and its own url, not the base URL, is where Download fetches
            // the zip.
            byte[] zip = this._Server.WriteZip("elsewhere/patch-1.2.zip", PATCH);
            this._Server.Write("config.json", "{ \"patches\": [ { \"from\": \"1.0\", \"to\": [ \"1.1\", { \"ver\": \"1.2\", \"url\": \""
                + this._Server.Url + "/elsewhere/patch-1.2.zip\" } ] } ] }");

            Launchie launchie = this.NewGame("LaunchieConfig");
            Assert.Equal(CraftyResult.YES, launchie.Check());
            Assert.Equal("1.2", launchie.getAvailableVersion());
            launchie.Download();

            Assert.Equal(zip, File.ReadAllBytes(GameFolder("LaunchieConfig") + "__patch/0/patch.zip"));
            Assert.Empty(this._Errors);

            this._Server.Write("config.json", "{ \"patches\": [ { \"from\": \"1.0\", \"to\": \"1.1\", \"size\": 124 } ] }");
            // A bare number ("size": 124) in config.json must not stall the reader; Check has to
            // end within 10 s and report ERROR.
            Task<int> check = Task.Run(() => this.NewGame("LaunchieConfig").Check());
            Assert.True(check.Wait(10000), "the config reader hung on a number");
            Assert.Equal(CraftyResult.ERROR, check.Result);
        }

        [Fact]
        public void ConfigReader_PicksTheNewestVersionByNumber()
        {
            // Versions compare by number: 1.10 beats 1.9 and 1.2 because 10 > 9 > 2, though "1.9"
            // would win as a string. A plain entry yields the base URL, "from_to.zip" and the
            // version. An entry with its own url yields that url, null and the version. A version
            // with no entry yields null, and 2.1c wins among the letter suffixes.
            ConfigReader config = new ConfigReader("{\"patches\": ["
                + "{\"from\": \"1.0\", \"to\": [\"1.9\", \"1.10\", \"1.2\"]},"
                + "{\"from\": \"1.10\", \"to\": {\"ver\": \"2.0\", \"url\": \"http://patches/2.0.zip\"}},"
                + "{\"from\": \"2.1\", \"to\": [\"2.1a\", \"2.1c\", \"2.1b\"]}]}", "http://base");

            Assert.Equal(new[] { "http://base", "1.0_1.10.zip", "1.10" }, config.from("1.0"));
            Assert.Equal(new[] { "http://patches/2.0.zip", null, "2.0" }, config.from("1.10"));
            Assert.Null(config.from("2.0"));
            Assert.Equal(new[] { "http://base", "2.1_2.1c.zip", "2.1c" }, config.from("2.1"));
        }

        [Fact]
        public void ReleaseNotesAndSize_ComeFromThePatchFolder()
        {
            this._Server.Write("versions.txt", "1.0 1.1\n");
            // Release notes and patch.zip live in a folder named "<from>_<to>" on the server.
            this._Server.Write("1.0_1.1/release_notes.txt", "Faster loading.");
            byte[] zip = this._Server.WriteZip("1.0_1.1/patch.zip", PATCH);

            Launchie launchie = this.NewGame("LaunchieNotes");
            launchie.Check();

            Assert.Equal("Faster loading.", launchie.DownloadReleaseNotes());
            Assert.Equal(zip.Length, launchie.getSize());
            Assert.Empty(this._Errors);
        }

        [Fact]
        public void DownloadAndExtract_PutThePatchUnderTheGamesTempFolder()
        {
            this._Server.Write("versions.txt", "1.0 1.1\n");
            this._Server.WriteZip("1.0_1.1/patch.zip", PATCH);
            List<double> progress = new List<double>();

            Launchie launchie = this.NewGame("LaunchieDownload");
            // Progress is collected for Download and then, after Clear, for Extract alone, and
            // each phase has to end at 100.
            launchie.setOnProgress(progress.Add);
            launchie.Check();
            launchie.Download();
            Assert.Equal(100.0, progress.Last());
            progress.Clear();
            launchie.Extract();

            AssertExtracted("LaunchieDownload");
            Assert.Equal(100.0, progress.Last());
            Assert.Empty(this._Errors);
        }

        [Fact]
        public void Extract_RefusesAnEntryOutsideThePatchFolder()
        {
            this._Server.Write("versions.txt", "1.0 1.1\n");
            // The entry "../x" would land in __patch/x. Download still reports YES, but Extract
            // has to report ERROR, raise one IOException and write nothing outside the patch
            // folder.
            this._Server.WriteZip("1.0_1.1/patch.zip", new Dictionary<string, string> { { "../x", "escaped" } });
            List<int> codes = new List<int>();

            Launchie launchie = this.NewGame("LaunchieEscape");
            launchie.Check();
            // These overloads take a completion callback and a progress callback, and the progress
            // callback may be null.
            launchie.Download(r => codes.Add(r.Code), null);
            launchie.Extract(r => codes.Add(r.Code), null);

            Assert.Equal(new[] { CraftyResult.YES, CraftyResult.ERROR }, codes);
            Assert.IsType<IOException>(Assert.Single(this._Errors));
            Assert.False(File.Exists(GameFolder("LaunchieEscape") + "__patch/x"));
        }

        [Fact]
        public void CallbackForms_ReportYes_ThenErrorWhenTheServerIsGone()
        {
            this._Server.Write("versions.txt", "1.0 1.1\n");
            this._Server.WriteZip("1.0_1.1/patch.zip", PATCH);
            List<int> codes = new List<int>();
            List<int> progress = new List<int>();

            Launchie launchie = this.NewGame("LaunchieCallbacks");
            // ForceCheck and Check report through callbacks, and progress also arrives as a result
            // whose Code is recorded.
            launchie.ForceCheck(r => codes.Add(r.Code));
            launchie.Check(r => codes.Add(r.Code));
            launchie.Download(r => codes.Add(r.Code), r => progress.Add(r.Code));
            launchie.Extract(r => codes.Add(r.Code), r => progress.Add(r.Code));

            Assert.Equal(new[] { CraftyResult.YES, CraftyResult.YES, CraftyResult.YES, CraftyResult.YES }, codes);
            Assert.NotEmpty(progress);
            AssertExtracted("LaunchieCallbacks");
            Assert.Empty(this._Errors);

            // Closing the server early makes later calls fail; they must report ERROR through the
            // callback instead of throwing.
            this._Server.Dispose();
            codes.Clear();
            launchie.ForceCheck(r => codes.Add(r.Code));
            launchie.Download(r => codes.Add(r.Code), null);
            Assert.Equal(new[] { CraftyResult.ERROR, CraftyResult.ERROR }, codes);
            Assert.NotEmpty(this._Errors);
        }

        [Fact]
        public void HttpHeaders_AreSentUntilRemoved()
        {
            this._Server.Write("versions.txt", "1.0 1.1\n");

            Launchie launchie = this.NewGame("LaunchieHeaders");
            launchie.AddHttpHeader("X-Game-Key", "abc");
            launchie.ForceCheck();
            Assert.Equal("abc", this._Server.SeenHeaders.Last()["X-Game-Key"]);

            launchie.RemoveHttpHeader("X-Game-Key");
            launchie.ForceCheck();
            // NameValueCollection returns null for a missing key, so this shows that the header
            // was not sent at all.
            Assert.Null(this._Server.SeenHeaders.Last()["X-Game-Key"]);
        }

        [Fact]
        public void Errors_GoToOnErrorAndTheErrorFile_AndTimeoutsToOnTimeout()
        {
            // Nothing listens on a free port, so the connection is refused. Check returns -1,
            // raises one WebException and writes the exception's type name to crafty_error.txt in
            // the game folder.
            Launchie refused = this.NewGame("LaunchieErrors", "http://127.0.0.1:" + PatchServer.FreePort());
            Assert.Equal(-1, refused.Check());
            Assert.IsType<WebException>(Assert.Single(this._Errors));
            Assert.Contains("WebException", File.ReadAllText(GameFolder("LaunchieErrors") + "crafty_error.txt"));

            // The OS completes connections to this listener, but it never answers, so a request
            // waits until the 500 ms Timeout. That fires OnTimeout and adds exactly one error.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                string url = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port;
                bool timedOut = false;
                Launchie launchie = this.NewGame("LaunchieTimeout", url);
                launchie.setOnTimeout(() => timedOut = true);
                launchie.Timeout = 500;
                Assert.Equal(-1, launchie.Check());
                Assert.True(timedOut);
                Assert.Single(this._Errors);

                // The same silent server through the socket client; the 10 s wait catches a client
                // that ignores Timeout.
                Launchie sockets = this.NewGame("LaunchieTimeout", url);
                sockets.setBackupConnectorTest("unsupported://x");
                sockets.Timeout = 500;
                Task<int> check = Task.Run(() => sockets.Check());
                Assert.True(check.Wait(10000), "the socket client ignored Timeout");
                Assert.Equal(-1, check.Result);
            }
            finally
            {
                silent.Stop();
            }

            // A 500 on versions.txt makes Check return -1, and the callback form reports ERROR
            // once.
            this._Server.Statuses["versions.txt"] = 500;
            List<int> codes = new List<int>();
            Launchie failing = this.NewGame("LaunchieErrors");
            Assert.Equal(-1, failing.Check());
            failing.ForceCheck(r => codes.Add(r.Code));
            Assert.Equal(new[] { CraftyResult.ERROR }, codes);
        }

        [Fact]
        public void SocketClient_TakesOverWhereWebRequestIsNotSupported()
        {
            this._Server.Write("versions.txt", "1.0 1.1\n");
            this._Server.WriteZip("1.0_1.1/patch.zip", PATCH);

            Launchie launchie = this.NewGame("LaunchieSockets");
            launchie.setBackupConnectorTest("unsupported://x");
            Assert.Equal(CraftyResult.YES, launchie.Check());
            launchie.Download();
            launchie.Extract();

            AssertExtracted("LaunchieSockets");
            Assert.Empty(this._Errors);
        }

        public void Dispose()
        {
            this._Server.Dispose();
        }
    }
}
