/*
 * Keeps a game installation up to date: it checks whether a patch exists for the current version,
 * downloads the patch archive into a numbered folder under a per-game temp directory, extracts it
 * there, and then writes out and starts a bundled updater program for the platform. A caller
 * constructs the object, which removes leftovers from an earlier run and checks for Java on Linux,
 * then calls Check, Download, Extract and Finish in that order, because each step reads fields the
 * previous one set (_AvailableVersion, _PatchURI, _isConfig, _Downloaded). Each public step can
 * run inline or on a new thread. Results come back through the stored
 * OnDone/OnProgress/OnError/OnTimeout handlers or through CraftyDelegate callbacks. Failures are
 * appended to an error file before being passed on, and every network call first settles once
 * between WebRequest and the HTTP.Request client.
 */
using Launchie.Exceptions;
using Launchie.Utils;
using SharpCompress.Common;
using SharpCompress.Common.Zip;
using SharpCompress.Readers;
using SharpCompress.Readers.Zip;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;

namespace Launchie
{
    public sealed partial class Launchie
    {
        /// <summary>
        /// Cached in a static field so that every instance installs the same delegate object as the
        /// process-wide certificate validation callback in the constructor.
        /// </summary>
        private static RemoteCertificateValidationCallback _ValidateRemoteCertificate;

        /// <summary>
        /// Name of the folder under the game temp path that holds one numbered subfolder per
        /// downloaded patch; CheckFiles deletes it at startup.
        /// </summary>
        private const string UPDATED_PATCH_FOLDER = "__patch";

        /// <summary>
        /// Error log file name, created under the game temp path by handleException, which appends
        /// to it and never truncates it.
        /// </summary>
        private const string ERROR_FILE = "crafty_error.txt";

        private const string KEY = "YOUR_KEY_HERE";

        /// <summary>
        /// Bit pattern OR'ed into the attributes of the extracted macOS updater binary in _Finish;
        /// unchecked lets a value with the high bit set be stored in an int.
        /// </summary>
        private const int UPDATER_ATTRIBUTE_FLAG = unchecked((int)0x80000000);

        /// <summary>
        /// Result code returned by the int-returning Check/ForceCheck overloads. It starts as
        /// ERROR, which _Check reads as "not yet checked successfully", so the first synchronous
        /// Check always goes to the network.
        /// </summary>
        private int _Code = CraftyResult.ERROR;

        /// <summary>
        /// Passed to every request's Timeout; -1 is the WebRequest value for no timeout, and the
        /// Timeout setter never stores anything below it.
        /// </summary>
        private int _Timeout = -1;

        /// <summary>
        /// Java check outcome set by RequiredVersionCheck: -2 means Java was not found or the check
        /// failed, -1 means the version is too old, and 0 means acceptable or not required on this
        /// platform.
        /// </summary>
        private int _RequiredJavaVersion = -2;

        /// <summary>
        /// Result object filled by the callback-based check; _Check(object) reuses it when its code
        /// is neither UNKNOWN nor ERROR.
        /// </summary>
        private CraftyResult _CheckResult = new CraftyResult();

        /// <summary>
        /// Base URL under which versions.txt, config.json, release notes and patch archives are
        /// requested.
        /// </summary>
        private string _FilesBaseURI;

        /// <summary>
        /// Version the installation is on now; matched against the first column of versions.txt and
        /// passed to ConfigReader.from.
        /// </summary>
        private string _CurrentVersion;

        /// <summary>
        /// Target version found by the last check; forms the patch and release-notes URLs together
        /// with _CurrentVersion.
        /// </summary>
        private string _AvailableVersion;

        private string _ReleaseNotes;

        /// <summary>
        /// "/" on Unix and "\\" elsewhere; set first in the constructor because GetGameTempPath,
        /// and through it CheckFiles, need it.
        /// </summary>
        private string _DirectorySeparator;

        /// <summary>
        /// Path or name of the running program as found by GetBinary; handed to the updater so it
        /// knows what to relaunch or replace.
        /// </summary>
        private string _BinaryPath;

        /// <summary>
        /// Patch archive URL taken from config.json; only used when _isConfig is true.
        /// </summary>
        private string _PatchURI;

        private string _Game;

        /// <summary>
        /// Address fetched once by CheckBackupConnector to decide which HTTP client to use; the
        /// constructor gives it a fixed default.
        /// </summary>
        private string _Backup_Web_Hostname;

        /// <summary>
        /// Percentage from 0 to 100 for the running download or extraction; reset to 0 after each
        /// finishes, so a caller polling getProgress sees 0 between steps.
        /// </summary>
        private double _Progress;

        /// <summary>
        /// Patch size in bytes from the Content-Length header; -1 means not known yet or not
        /// obtainable, and progress is only computed when it is above 0.
        /// </summary>
        private double _Size = -1;

        /// <summary>
        /// Set only after a download finishes; Extract does nothing until it is true.
        /// </summary>
        private bool _Downloaded;

        /// <summary>
        /// Set at the start of an extraction so it runs once per downloaded patch;
        /// setCurrentVersion clears it.
        /// </summary>
        private bool _Extracted;

        /// <summary>
        /// True when the last check found the patch through config.json, so downloads use _PatchURI
        /// instead of building a URL from the versions.
        /// </summary>
        private bool _isConfig;

        /// <summary>
        /// Passed to the updater as 1 or 0, and on Windows also makes it start with the "runas"
        /// verb.
        /// </summary>
        private bool _ForceAdmin;

        /// <summary>
        /// One-shot completion handler: each step that reports success copies it, clears the field,
        /// then calls the copy, so a new handler must be set before each step that should notify.
        /// </summary>
        private OnDone _DoneHandler;

        private OnError _ErrorHandler;

        private OnTimeout _TimeoutHandler;

        private OnProgress _ProgressHandler;

        /// <summary>
        /// Single shared header collection assigned to every outgoing request, so headers added
        /// through AddHttpHeader apply to all later requests.
        /// </summary>
        private WebHeaderCollection _HttpHeaders;

        /// <summary>
        /// Which HTTP client to use: 0 means not decided yet, -1 means WebRequest works, 1 means
        /// WebRequest threw NotSupportedException and HTTP.Request is used instead.
        /// </summary>
        private int _HttpRequestType;

        public void setOnProgress(OnProgress handler)
        {
            this._ProgressHandler = handler;
        }

        public void setOnDone(OnDone handler)
        {
            this._DoneHandler = handler;
        }

        public void setOnTimeout(OnTimeout handler)
        {
            this._TimeoutHandler = handler;
        }

        /// <summary>
        /// The Java check has already run in the constructor, so registering a handler immediately
        /// reports a missing (-2) or too-old (-1) Java, and never again after that.
        /// </summary>
        public void setOnError(OnError handler)
        {
            this._ErrorHandler = handler;
            if (this._RequiredJavaVersion == -2)
                this._ErrorHandler(new MissingJavaException());
            else if (this._RequiredJavaVersion == -1)
                this._ErrorHandler(new InsufficientJavaVersionException());
        }

        /// <summary>
        /// Clamped so any negative value becomes -1; for example setting -30 stores -1, while 0 is
        /// stored as given.
        /// </summary>
        public int Timeout
        {
            get
            {
                return _Timeout;
            }
            set
            {
                _Timeout = Math.Max(-1, value);
            }
        }

        public double getProgress()
        {
            return this._Progress;
        }

        /// <summary>
        /// Clearing _Extracted lets a later Extract run again for a patch toward the new version.
        /// </summary>
        public void setCurrentVersion(string current_version)
        {
            this._CurrentVersion = current_version;
            this._Extracted = false;
        }

        /// <summary>
        /// Lazily performs a synchronous size request when the size is still unknown; if that
        /// request fails the result stays -1.
        /// </summary>
        public double getSize()
        {
            if (this._Size == -1)
                this.DownloadSize();
            return this._Size;
        }

        public string getAvailableVersion()
        {
            return this._AvailableVersion;
        }

        public string getReleaseNotes()
        {
            return this._ReleaseNotes;
        }

        public void setBackupConnectorTest(string hostname)
        {
            this._Backup_Web_Hostname = hostname;
        }

        /// <summary>
        /// Builds TEMP (Windows) or /var/tmp/ (elsewhere) followed by Crafty and the game name,
        /// ending with a separator so callers can append file or folder names directly; on Windows
        /// with game "mygame" this gives %TEMP%\Crafty\mygame\.
        /// </summary>
        private string GetGameTempPath()
        {
            return (this.isWindows() ? Environment.GetEnvironmentVariable("TEMP") : "/var/tmp/") + _DirectorySeparator + "Crafty" + _DirectorySeparator + _Game + _DirectorySeparator;
        }

        /// <summary>
        /// Removes what an earlier update left behind: the patch folder and the updater written by
        /// _Finish. On Windows and macOS each deletion fails quietly on its own, while any failure
        /// on other Unix systems is logged, reported and rethrown, which makes the constructor
        /// throw.
        /// </summary>
        private void CheckFiles()
        {
            try
            {
                if (this.isUnix())
                {
                    if (this.isMacOS())
                    {
                        string path = this.GetGameTempPath();
                        try
                        {
                            // Recursive delete; throws when the folder does not exist, which the
                            // empty catch absorbs just like other failures.
                            Directory.Delete(path + UPDATED_PATCH_FOLDER, true);
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            Directory.Delete(path + "updater.app", true);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else
                    {
                        // On Linux the updater was written as updater.jar in the current
                        // directory, which GetBinary has already moved to the program's folder.
                        DirectoryInfo directoryInfo = new DirectoryInfo(this.GetGameTempPath() + UPDATED_PATCH_FOLDER);
                        if (directoryInfo.Exists)
                        {
                            directoryInfo.Delete(true);
                            // Spins until the file system no longer reports the folder, so a new
                            // download does not race a delete still in progress.
                            while (directoryInfo.Exists)
                                directoryInfo.Refresh();
                        }
                        // Relative to the current directory; File.Delete does not throw when the
                        // file is absent.
                        File.Delete("updater.jar");
                    }
                }
                else
                {
                    string path = this.GetGameTempPath();
                    try
                    {
                        Directory.Delete(path + UPDATED_PATCH_FOLDER, true);
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        File.Delete(path + "updater.exe");
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                this.handleException(ex);
                throw;
            }
        }

        /// <summary>
        /// Looks only at /usr/bin/java and returns its full path, or an empty string when it does
        /// not exist; both the Java check and the Linux updater launch depend on it.
        /// </summary>
        private string GetJavaPathUNIX()
        {
            string path = "";
            if (File.Exists("/usr/bin/java"))
                path = new FileInfo("/usr/bin/java").FullName;
            return path;
        }

        /// <summary>
        /// Runs only on Unix systems other than macOS; every other platform is marked as not
        /// needing Java. Any failure, including Java being absent, returns early and leaves
        /// _RequiredJavaVersion at -2, which setOnError reports as missing Java.
        /// </summary>
        private void RequiredVersionCheck()
        {
            if (this.isUnix() && !this.isMacOS())
            {
                int comparison = 0;
                string javaVersion = null;
                try
                {
                    // An empty path triggers the catch below and therefore the "missing" result.
                    string javaPathUnix = this.GetJavaPathUNIX();
                    if (javaPathUnix.Length == 0)
                        throw new Exception();
                    ProcessStartInfo startInfo = new ProcessStartInfo(javaPathUnix, "-version");
                    startInfo.RedirectStandardOutput = true;
                    startInfo.RedirectStandardError = true;
                    startInfo.UseShellExecute = false;
                    startInfo.CreateNoWindow = true;
                    Process process = new Process();
                    process.StartInfo = startInfo;
                    process.Start();
                    // java -version prints its version to standard error, so only the first line
                    // of that stream is read, for example java version "1.8.0_292".
                    string versionLine = process.StandardError.ReadLine();
                    process.WaitForExit();
                    // Takes the text inside the first pair of double quotes, such as 1.8.0_292.
                    Match match = Regex.Match(versionLine, "\"(.*?)\"");
                    if (match.Success)
                    {
                        javaVersion = match.Groups[1].ToString();
                        // String comparison against "1.7": "1.6.0_45" sorts before it and yields
                        // -1, while "1.8.0_292" yields 1. When no quoted version is found,
                        // comparison stays 0 and the version counts as acceptable.
                        comparison = javaVersion.CompareTo("1.7") != -1 ? 1 : -1;
                    }
                    this._RequiredJavaVersion = comparison != -1 ? 0 : -1;
                }
                catch
                {
                    return;
                }
            }
            else
                this._RequiredJavaVersion = 0;
        }

        /// <summary>
        /// Anything the runtime does not report as Unix, Xbox or MacOSX is treated as Windows.
        /// </summary>
        private bool isWindows()
        {
            return Environment.OSVersion.Platform != PlatformID.Unix && Environment.OSVersion.Platform != PlatformID.Xbox && Environment.OSVersion.Platform != PlatformID.MacOSX;
        }

        private bool isUnix()
        {
            return Environment.OSVersion.Platform == PlatformID.Unix;
        }

        /// <summary>
        /// Only asked when the platform reports Unix. uname fills the buffer with a utsname
        /// structure whose first field is the system name, compared to "Darwin"; the buffer is much
        /// larger than that structure and is freed in the finally block on every path.
        /// </summary>
        private bool isMacOS()
        {
            if (!this.isUnix())
                return false;
            IntPtr buf = Marshal.AllocHGlobal(8192);
            try
            {
                return uname(buf) == 0 && Marshal.PtrToStringAnsi(buf) == "Darwin";
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }

        /// <summary>
        /// Copies in 16 KB chunks until Read returns 0; it does not close either stream, so callers
        /// own them.
        /// </summary>
        private void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[16384];
            int count;
            while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                output.Write(buffer, 0, count);
        }

        /// <summary>
        /// Maps an archive entry key to an absolute path inside the patch folder and refuses any
        /// that would land outside it. For patch folder /tmp/p/0 the key data/a.txt becomes
        /// /tmp/p/0/data/a.txt, while ../x resolves to /tmp/p/x, which does not start with
        /// /tmp/p/0/ and throws IOException.
        /// </summary>
        private string GetEntryPath(DirectoryInfo patchDirectory, string filePath)
        {
            // Forces exactly one trailing separator on the base, so a sibling such as /tmp/p/01
            // cannot pass a prefix test against /tmp/p/0.
            string basePath = Path.GetFullPath(patchDirectory.FullName).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Entry keys may use either slash; the foreign one is replaced by this platform's
            // separator before GetFullPath collapses any "." or ".." parts.
            string fullPath = Path.GetFullPath(basePath + filePath.Replace("/" == _DirectorySeparator ? "\\" : "/", _DirectorySeparator != "/" ? "\\" : "/"));
            // The separator is appended to the candidate as well, so an entry that resolves
            // exactly to the patch folder itself still passes.
            if (!(fullPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(basePath, StringComparison.Ordinal))
                throw new IOException("Archive entry is outside the target directory: " + filePath);
            return fullPath;
        }

        /// <summary>
        /// A timeout WebException goes only to the timeout handler when one is set, and is then
        /// neither logged nor passed to the error handler. Everything else is appended with a local
        /// timestamp to the error file, creating its folder first, and then passed to the error
        /// handler when one exists. A failure while writing the log escapes from here.
        /// </summary>
        private void handleException(Exception e)
        {
            if (e is WebException && ((WebException)e).Status == WebExceptionStatus.Timeout && this._TimeoutHandler != null)
            {
                this._TimeoutHandler();
            }
            else
            {
                string path = this.GetGameTempPath() + ERROR_FILE;
                Directory.CreateDirectory(new FileInfo(path).DirectoryName);
                File.AppendAllText(path, "[" + DateTime.Now.ToString() + "] " + e + "\n\n");
                if (this._ErrorHandler == null)
                    return;
                this._ErrorHandler(e);
            }
        }

        /// <summary>
        /// Convenience overload with debug and forceAdmin both false.
        /// </summary>
        public Launchie(string url, string currentVersion, string game_name)
            : this(url, currentVersion, false, false, game_name)
        {
        }

        public Launchie(string url, string currentVersion, bool debug, string game_name)
            : this(url, currentVersion, debug, false, game_name)
        {
        }

        /// <summary>
        /// The order matters: the separator and game name must exist before CheckFiles builds temp
        /// paths, and GetBinary may change the current directory on Unix, which CheckFiles and
        /// _Finish rely on when they handle updater.jar by a relative path.
        /// </summary>
        public Launchie(string url, string currentVersion, bool debug, bool forceAdmin, string game_name)
        {
            _ForceAdmin = forceAdmin;
            _DirectorySeparator = this.isUnix() ? "/" : "\\";
            this._Code = CraftyResult.ERROR;
            this._CurrentVersion = currentVersion;
            this._Game = game_name;
            this._BinaryPath = this.GetBinary();
            this._FilesBaseURI = url;
            this._HttpHeaders = new WebHeaderCollection();
            // Default probe address for CheckBackupConnector; setBackupConnectorTest can replace
            // it before the first network call.
            this._Backup_Web_Hostname = "http://google.com";
            this.CheckFiles();
            this.RequiredVersionCheck();
            if (_ValidateRemoteCertificate == null)
                _ValidateRemoteCertificate = new RemoteCertificateValidationCallback(Crafty_ValidateRemoteCertificate);
            // Assigned on the static ServicePointManager, so it applies to every HTTPS request
            // made through it in the process, not only to this instance.
            ServicePointManager.ServerCertificateValidationCallback = _ValidateRemoteCertificate;
        }

        /// <summary>
        /// Resolves a host name: a single address is returned whatever its family; with several,
        /// the first IPv4 one is returned; otherwise null. DNS failures surface as exceptions from
        /// Dns.GetHostEntry.
        /// </summary>
        private string GetHostAddress(string hostname)
        {
            IPHostEntry hostEntry = Dns.GetHostEntry(hostname);
            if (hostEntry != null && hostEntry.AddressList != null && hostEntry.AddressList.Length != 0)
            {
                if (hostEntry.AddressList.Length == 1)
                    return hostEntry.AddressList[0].ToString();
                foreach (IPAddress address in hostEntry.AddressList)
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                        return address.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Decides the HTTP client once by fetching the probe address and reading the whole body.
        /// Success selects WebRequest (-1); NotSupportedException selects HTTP.Request (1). Any
        /// other exception propagates to the caller and leaves the state at 0, so the probe is
        /// tried again by the next network operation.
        /// </summary>
        private void CheckBackupConnector()
        {
            if (this._HttpRequestType == 0)
            {
                try
                {
                    WebRequest webRequest = WebRequest.Create(new Uri(this._Backup_Web_Hostname));
                    StreamReader streamReader = new StreamReader(webRequest.GetResponse().GetResponseStream());
                    while (!streamReader.EndOfStream)
                        streamReader.ReadLine();
                    streamReader.Close();
                    this._HttpRequestType = -1;
                }
                catch (NotSupportedException)
                {
                    this._HttpRequestType = 1;
                }
            }
        }

        /// <summary>
        /// On macOS the path comes from ps for this process id: the first output line is the column
        /// header and is skipped, the second holds the command path. Elsewhere it is the first
        /// command-line argument; on Unix the current directory is moved to that program's folder
        /// and only the file name is kept.
        /// </summary>
        private string GetBinary()
        {
            string binary = "";
            if (this.isMacOS())
            {
                ProcessStartInfo startInfo = new ProcessStartInfo("/bin/ps", "-o comm -p " + Process.GetCurrentProcess().Id);
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                Process process = new Process();
                process.StartInfo = startInfo;
                process.Start();
                process.StandardOutput.ReadLine();
                binary = process.StandardOutput.ReadLine();
                process.WaitForExit();
            }
            else
            {
                binary = Environment.GetCommandLineArgs()[0];
                if (this.isUnix())
                {
                    // Changes the process-wide current directory, which later relative paths
                    // (updater.jar) and the updater's working directory depend on.
                    Environment.CurrentDirectory = new FileInfo(binary).DirectoryName;
                    binary = new FileInfo(binary).Name;
                }
            }
            return binary;
        }
        
        public void Check(CraftyDelegate callback)
        {
            this.Check(callback, false, false);
        }

        public void Check(CraftyDelegate callback, bool async)
        {
            this.Check(callback, async, false);
        }

        /// <summary>
        /// With async true the check runs on a new thread and this returns at once, so the result
        /// only reaches the callback; background decides whether that thread can keep the process
        /// alive.
        /// </summary>
        public void Check(CraftyDelegate callback, bool async, bool background)
        {
            if (async)
            {
                Thread thread = new Thread(new ParameterizedThreadStart(this._Check));

                thread.IsBackground = background;
			
                thread.Start(callback);
            }
            else
                this._Check(callback);
        }

        public int Check()
        {
            return this.Check(false, false);
        }

        /// <summary>
        /// Async calls return 0 straight away because the real code is not known yet; read the
        /// outcome later through the handlers. A synchronous call returns _Code after the check.
        /// </summary>
        public int Check(bool async, bool background)
        {
            if (async)
            {
                Thread thread = new Thread(new ThreadStart(this._Check));
                thread.IsBackground = background;
                thread.Start();
                return 0;
            }
            this._Check();
            return this._Code;
        }

        /// <summary>
        /// Skips the network when an earlier synchronous check already set _Code to anything but
        /// ERROR, so only ForceCheck repeats a successful check.
        /// </summary>
        private void _Check()
        {
            if (this._Code != CraftyResult.ERROR)
                return;
            this._ForceCheck();
        }

        /// <summary>
        /// Reuses a completed result: the callback receives the stored result and no request is
        /// made. Otherwise a full check runs.
        /// </summary>
        private void _Check(object callback)
        {
            if (this._CheckResult.Code != CraftyResult.UNKNOWN && this._CheckResult.Code != CraftyResult.ERROR)
            {
                if (callback != null)
                    ((CraftyDelegate)callback)(this._CheckResult);
                return;
            }
            this._ForceCheck(callback);
        }

        public void ForceCheck(CraftyDelegate callback)
        {
            this.ForceCheck(callback, false, false);
        }

        public void ForceCheck(CraftyDelegate callback, bool async, bool background)
        {
            if (async)
            {
                Thread thread = new Thread(new ParameterizedThreadStart(this._ForceCheck));
               
                thread.IsBackground = background;
                thread.Start(callback);
            }
            else
                this._ForceCheck(callback);
        }

        public int ForceCheck()
        {
            return this.ForceCheck(false, false);
        }

        /// <summary>
        /// Like Check(bool, bool) but always queries the server, even when an earlier result
        /// exists.
        /// </summary>
        public int ForceCheck(bool async, bool background)
        {
            if (async)
            {
                Thread thread = new Thread(new ThreadStart(this._ForceCheck));
             
                thread.IsBackground = background;
                thread.Start();
                return 0;
            }
            this._ForceCheck();
            return this._Code;
        }

        /// <summary>
        /// Sets _Code to CHECK_NO_PATCH first, so that is the answer unless a matching entry is
        /// found. It reads versions.txt; if the server answers 404 it falls back to config.json.
        /// Any other failure is reported through handleException and leaves _Code as ERROR.
        /// </summary>
        private void _ForceCheck()
        {
            this._Code = CraftyResult.CHECK_NO_PATCH;
            try
            {
                try
                {
                    this.CheckBackupConnector();
                    if (this._HttpRequestType == 1)
                    {
                        HTTP.Request request = new HTTP.Request(this._FilesBaseURI + "/versions.txt");
                        request.Headers = this._HttpHeaders;
                        request.Timeout = this._Timeout;
                        StreamReader streamReader = new StreamReader(request.GetResponse().ResponseStream);
                        string versionList = streamReader.ReadToEnd();
                        streamReader.Close();
                        // Splits on both '\n' and '\r', so CRLF files produce empty pieces that
                        // the length test skips.
                        foreach (string line in versionList.Split(new char[2] { '\n', '\r' }))
                        {
                            if (line.Length > 0)
                            {
                                // Each line must be exactly "from to" separated by one space or
                                // tab; with current version 1.0 the line "1.0 1.1" sets the
                                // available version to 1.1. A line with extra spaces splits into
                                // more than two parts and is ignored. When several lines match,
                                // the last one wins.
                                string[] parts = line.Split(new char[2] { ' ', '\t' });
                                if (parts.Length == 2 && parts[0] == this._CurrentVersion)
                                {
                                    this._AvailableVersion = parts[1];
                                    this._Code = CraftyResult.CHECK_PATCH_EXISTS;
                                    this._isConfig = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(this._FilesBaseURI + "/versions.txt");
                        httpWebRequest.Headers = this._HttpHeaders;
                        httpWebRequest.Timeout = this._Timeout;
                        WebResponse response = httpWebRequest.GetResponse();
                        StreamReader streamReader = new StreamReader(response.GetResponseStream());
                        string versionList = streamReader.ReadToEnd();
                        streamReader.Close();
                        response.Close();
                        foreach (string line in versionList.Split(new char[2] { '\n', '\r' }))
                        {
                            if (line.Length > 0)
                            {
                                string[] parts = line.Split(new char[2] { ' ', '\t' });
                                if (parts.Length == 2 && parts[0] == this._CurrentVersion)
                                {
                                    this._AvailableVersion = parts[1];
                                    this._Code = CraftyResult.CHECK_PATCH_EXISTS;
                                    this._isConfig = false;
                                }
                            }
                        }
                    }
                }
                catch (WebException ex)
                {
                    // A WebException without a response, such as a connection failure, has no
                    // status code to examine and is rethrown.
                    HttpWebResponse response = (HttpWebResponse)ex.Response;
                    if (response == null)
                        throw;
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        string configText;
                        this.CheckBackupConnector();
                        if (this._HttpRequestType == 1)
                        {
                            HTTP.Request request = new HTTP.Request(this._FilesBaseURI + "/config.json");
                            request.Headers = this._HttpHeaders;
                            request.Timeout = this._Timeout;
                            StreamReader streamReader = new StreamReader(request.GetResponse().ResponseStream);
                            configText = streamReader.ReadToEnd();
                            streamReader.Close();
                        }
                        else
                        {
                            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(this._FilesBaseURI + "/config.json");
                            httpWebRequest.Headers = this._HttpHeaders;
                            httpWebRequest.Timeout = this._Timeout;
                            StreamReader streamReader = new StreamReader(httpWebRequest.GetResponse().GetResponseStream());
                            configText = streamReader.ReadToEnd();
                            streamReader.Close();
                        }
                        // ConfigReader.from returns null when there is no patch, otherwise an
                        // array whose element 2 is the target version and element 0 the patch URI,
                        // which is used only when element 1 is null; in the other case _isConfig
                        // keeps its earlier value.
                        string[] parts = new ConfigReader(configText, this._FilesBaseURI).from(this._CurrentVersion);
                        if (parts != null)
                        {
                            this._Code = CraftyResult.CHECK_PATCH_EXISTS;
                            this._AvailableVersion = parts[2];
                            if (parts[1] == null)
                            {
                                this._isConfig = true;
                                this._PatchURI = parts[0];
                            }
                        }
                        else
                            this._Code = CraftyResult.CHECK_NO_PATCH;
                    }
                    else
                        throw;
                }
                // Reached on both the versions.txt and config.json paths; the handler is cleared
                // before the call so it fires at most once.
                if (this._DoneHandler != null)
                {
                    OnDone doneHandler = this._DoneHandler;
                    this._DoneHandler = null;
                    doneHandler();
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                this.handleException(ex);
                this._Code = CraftyResult.ERROR;
            }
        }

        /// <summary>
        /// Same lookup as the parameterless variant, but it writes the outcome into a fresh
        /// _CheckResult and always calls the callback, with ERROR and the exception attached when
        /// anything fails. The code becomes CHECK_NO_PATCH only after a list has been read
        /// successfully.
        /// </summary>
        private void _ForceCheck(object callback)
        {
            CraftyDelegate craftyDelegate = (CraftyDelegate)callback;
            this._CheckResult = new CraftyResult();
            try
            {
                try
                {
                    this.CheckBackupConnector();
                    if (this._HttpRequestType == 1)
                    {
                        HTTP.Request request = new HTTP.Request(this._FilesBaseURI + "/versions.txt");
                        request.Headers = this._HttpHeaders;
                        request.Timeout = this._Timeout;
                        StreamReader streamReader = new StreamReader(request.GetResponse().ResponseStream);
                        string versionList = streamReader.ReadToEnd();
                        streamReader.Close();
                        this._CheckResult.Code = CraftyResult.CHECK_NO_PATCH;
                        foreach (string line in versionList.Split(new char[2] { '\n', '\r' }))
                        {
                            if (line.Length > 0)
                            {
                                string[] parts = line.Split(new char[2] { ' ', '\t' });
                                if (parts.Length == 2 && parts[0] == this._CurrentVersion)
                                {
                                    this._AvailableVersion = parts[1];
                                    this._CheckResult.Code = CraftyResult.CHECK_PATCH_EXISTS;
                                    this._isConfig = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        WebRequest webRequest = WebRequest.Create(new Uri(this._FilesBaseURI + "/versions.txt"));
                        webRequest.Headers = this._HttpHeaders;
                        webRequest.Timeout = this._Timeout;
                        StreamReader streamReader = new StreamReader(webRequest.GetResponse().GetResponseStream());
                        string versionList = streamReader.ReadToEnd();
                        streamReader.Close();
                        this._CheckResult.Code = CraftyResult.CHECK_NO_PATCH;
                        foreach (string line in versionList.Split(new char[2] { '\n', '\r' }))
                        {
                            if (line.Length > 0)
                            {
                                string[] parts = line.Split(new char[2] { ' ', '\t' });
                                if (parts.Length == 2 && parts[0] == this._CurrentVersion)
                                {
                                    this._AvailableVersion = parts[1];
                                    this._CheckResult.Code = CraftyResult.CHECK_PATCH_EXISTS;
                                    this._isConfig = false;
                                }
                            }
                        }
                    }
                }
                catch (WebException ex)
                {
                    HttpWebResponse response = (HttpWebResponse)ex.Response;
                    if (response == null)
                        throw;
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        string configText;
                        this.CheckBackupConnector();
                        if (this._HttpRequestType == 1)
                        {
                            HTTP.Request request = new HTTP.Request(this._FilesBaseURI + "/config.json");
                            request.Headers = this._HttpHeaders;
                            request.Timeout = this._Timeout;
                            StreamReader streamReader = new StreamReader(request.GetResponse().ResponseStream);
                            configText = streamReader.ReadToEnd();
                            streamReader.Close();
                        }
                        else
                        {
                            WebRequest webRequest = WebRequest.Create(new Uri(this._FilesBaseURI + "/config.json"));
                            webRequest.Headers = this._HttpHeaders;
                            webRequest.Timeout = this._Timeout;
                            StreamReader streamReader = new StreamReader(webRequest.GetResponse().GetResponseStream());
                            configText = streamReader.ReadToEnd();
                            streamReader.Close();
                        }
                        // The result code is set to CHECK_NO_PATCH before inspecting the config
                        // answer, so a null return from ConfigReader means no patch.
                        string[] parts = new ConfigReader(configText, this._FilesBaseURI).from(this._CurrentVersion);
                        this._CheckResult.Code = CraftyResult.CHECK_NO_PATCH;
                        if (parts != null)
                        {
                            this._CheckResult.Code = CraftyResult.CHECK_PATCH_EXISTS;
                            this._AvailableVersion = parts[2];
                            if (parts[1] == null)
                            {
                                this._isConfig = true;
                                this._PatchURI = parts[0];
                            }
                        }
                    }
                    else
                        throw;
                }
                if (craftyDelegate != null)
                    craftyDelegate(this._CheckResult);
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                this.handleException(ex);
                this._CheckResult.Code = CraftyResult.ERROR;
                this._CheckResult.Exception = ex;
                if (craftyDelegate != null)
                    craftyDelegate(this._CheckResult);
            }
        }

        public string DownloadReleaseNotes()
        {
            this.DownloadReleaseNotes(false, false);
            return this._ReleaseNotes;
        }

        /// <summary>
        /// Async returns an empty string at once; the text later becomes available through
        /// getReleaseNotes.
        /// </summary>
        public string DownloadReleaseNotes(bool async, bool background)
        {
            if (async)
            {
                Thread thread = new Thread(new ThreadStart(this._DownloadReleaseNotes));
               
                thread.IsBackground = background;
                thread.Start();
                return "";
            }
            this._DownloadReleaseNotes();
            return this._ReleaseNotes;
        }

        private void _DownloadReleaseNotes()
        {
            try
            {
                this.CheckBackupConnector();
                if (this._HttpRequestType == 1)
                {
                    HTTP.Request request = new HTTP.Request(this._FilesBaseURI + "/" + this._CurrentVersion + "_" + this._AvailableVersion + "/release_notes.txt");
                    request.Headers = this._HttpHeaders;
                    request.Timeout = this._Timeout;
                    StreamReader streamReader = new StreamReader(request.GetResponse().ResponseStream);
                    this._ReleaseNotes = streamReader.ReadToEnd();
                    streamReader.Close();
                }
                else
                {
                    WebRequest webRequest = WebRequest.Create(this._FilesBaseURI + "/" + this._CurrentVersion + "_" + this._AvailableVersion + "/release_notes.txt");
                    webRequest.Headers = this._HttpHeaders;
                    webRequest.Timeout = this._Timeout;
                    StreamReader streamReader = new StreamReader(webRequest.GetResponse().GetResponseStream());
                    this._ReleaseNotes = streamReader.ReadToEnd();
                    streamReader.Close();
                }
                if (this._DoneHandler == null)
                    return;
                OnDone doneHandler = this._DoneHandler;
                this._DoneHandler = null;
                doneHandler();
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                this.handleException(ex);
            }
        }

        public void Download(CraftyDelegate callback)
        {
            this.Download(callback, null, false, false);
        }

        public void Download(CraftyDelegate callback, bool async)
        {
            this.Download(callback, null, async, false);
        }

        public void Download(CraftyDelegate callback, bool async, bool background)
        {
            this.Download(callback, null, async, background);
        }

        public void Download(CraftyDelegate callback, CraftyDelegate progressCallback)
        {
            this.Download(callback, progressCallback, false, false);
        }

        public void Download(CraftyDelegate callback, CraftyDelegate progressCallback, bool async)
        {
            this.Download(callback, progressCallback, async, false);
        }

        /// <summary>
        /// Both callbacks are packed into one object array because a ParameterizedThreadStart
        /// passes a single object; _Download(object) unpacks them in the same order.
        /// </summary>
        public void Download(CraftyDelegate callback, CraftyDelegate progressCallback, bool async, bool background)
        {
            object[] parameters = new object[2]
            {
                callback,
                progressCallback
            };
            if (!async)
            {
                this._Download(parameters);
            }
            else
            {
                Thread thread = new Thread(new ParameterizedThreadStart(this._Download));
                thread.IsBackground = background;
                thread.Start(parameters);
            }
        }

        public void Download()
        {
            this.Download(false, false);
        }

        public void Download(bool async, bool background)
        {
            if (async)
            {
                Thread thread = new Thread(new ThreadStart(this._Download));
                                
                thread.IsBackground = background;
                thread.Start();
            }
            else
                this._Download();
        }

        /// <summary>
        /// Needs a completed check. Fetches the size first so progress can be computed, then
        /// streams the archive into patch.zip inside a fresh numbered folder under the patch
        /// folder, reporting progress through the OnProgress handler. It sets _Downloaded, resets
        /// progress to 0 and fires the one-shot done handler.
        /// </summary>
        private void _Download()
        {
            try
            {
                // Without a known size the download still works but reports no progress until the
                // final 100.
                if (this._Size == -1)
                    this.DownloadSize();
                string url;
                if (this._isConfig)
                {
                    url = this._PatchURI;
                }
                else
                {
                    // Without a config URI the archive lives at base/current_available/patch.zip,
                    // built with _DirectorySeparator between the parts.
                    url = this._FilesBaseURI + _DirectorySeparator + this._CurrentVersion + "_" + this._AvailableVersion + _DirectorySeparator + "patch.zip";
                }
                Stream input = null;
                this.CheckBackupConnector();
                if (this._HttpRequestType == 1)
                {
                    HTTP.Request request = new HTTP.Request(url);
                    request.Headers = this._HttpHeaders;
                    request.Timeout = this._Timeout;
                    input = request.GetResponse().ResponseStream;
                }
                else
                {
                    WebRequest webRequest = WebRequest.Create(url);
                    webRequest.Headers = this._HttpHeaders;
                    webRequest.Timeout = this._Timeout;
                    input = webRequest.GetResponse().GetResponseStream();
                }
                long downloaded = 0;
                DirectoryInfo patchFolder = new DirectoryInfo(this.GetGameTempPath() + UPDATED_PATCH_FOLDER);
                patchFolder.Create();
                // The patch folder is marked hidden; the loop waits until the file system reports
                // the newly created folder.
                patchFolder.Attributes |= FileAttributes.Hidden;
                while (!patchFolder.Exists)
                    patchFolder.Refresh();
                int index = 0;
                DirectoryInfo patchDirectory;
                // Picks the lowest unused number: if folders 0 and 1 exist, the patch goes into
                // folder 2, so earlier downloads are never overwritten.
                do
                {
                    patchDirectory = new DirectoryInfo(patchFolder.FullName + _DirectorySeparator + index);
                    ++index;
                }
                while (patchDirectory.Exists);
                patchDirectory.Create();
                while (!patchDirectory.Exists)
                    patchDirectory.Refresh();
                // The folder was just created, so OpenOrCreate always makes a new file here;
                // FileShare.None keeps other readers out while it is written.
                Stream stream = File.Open(patchDirectory.FullName + _DirectorySeparator + "patch.zip", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                try
                {
                    int count;
                    byte[] buffer = new byte[16384];
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                       
                        stream.Write(buffer, 0, count);
                        if (_Size > 0)
                        {
                            downloaded += count;
                            // Percentage of the known size; for example 8192 bytes of 32768 gives
                            // 25. Multiplying by 100 before converting keeps the value integral up
                            // to that point.
                            _Progress = Convert.ToDouble(downloaded * 100L) / this._Size;
                            if (this._ProgressHandler != null)
                                _ProgressHandler(_Progress);
                        }
                    }
                    stream.Close();
                }
                finally
                {
                    // Both streams are released even when reading or writing throws; the exception
                    // then reaches the outer handler.
                    if (stream != null)
                        stream.Dispose();
                    input.Close();
                }
                // A final 100 is reported only when the size was known, because without a size no
                // progress was reported during the transfer either.
                if (this._Size > 0)
                {
                    this._Progress = 100.0;
                    if (this._ProgressHandler != null)
                        this._ProgressHandler(this._Progress);
                }
                this._Downloaded = true;
                // Progress drops back to 0 after the final report so the next step starts from
                // zero.
                this._Progress = 0.0;
                if (this._DoneHandler != null)
                {
                    OnDone doneHandler = this._DoneHandler;
                    this._DoneHandler = null;
                    doneHandler();
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                this.handleException(ex);
            }
        }

        /// <summary>
        /// Same transfer as the parameterless variant, but it sends progress as CraftyResult OK
        /// through progressCallback, with the percentage readable through getProgress, and reports
        /// the outcome through callback with OK or ERROR instead of the stored handlers.
        /// </summary>
        private void _Download(object parameters)
        {
            CraftyDelegate callback = (CraftyDelegate)((object[])parameters)[0];
            CraftyDelegate progressCallback = (CraftyDelegate)((object[])parameters)[1];
            try
            {
                if (this._Size == -1)
                    this.DownloadSize();
                string url;
                if (this._isConfig)
                {
                    url = this._PatchURI;
                }
                else
                {
                    url = this._FilesBaseURI + _DirectorySeparator + this._CurrentVersion + "_" + this._AvailableVersion + _DirectorySeparator + "patch.zip";
                }
                Stream input = null;
                this.CheckBackupConnector();
                if (this._HttpRequestType == 1)
                {
                    HTTP.Request request = new HTTP.Request(url);
                    request.Headers = this._HttpHeaders;
                    request.Timeout = this._Timeout;
                    input = request.GetResponse().ResponseStream;
                }
                else
                {
                    WebRequest webRequest = WebRequest.Create(new Uri(url));
                    webRequest.Headers = this._HttpHeaders;
                    webRequest.Timeout = this._Timeout;
                    input = webRequest.GetResponse().GetResponseStream();
                }
                long downloaded = 0;
                DirectoryInfo patchFolder = new DirectoryInfo(this.GetGameTempPath() + UPDATED_PATCH_FOLDER);
                // Here the hidden flag is set only when the patch folder is newly created.
                if (!patchFolder.Exists)
                {
                    patchFolder.Create();
                    patchFolder.Attributes |= FileAttributes.Hidden;
                    while (!patchFolder.Exists)
                        patchFolder.Refresh();
                }
                int index = 0;
                DirectoryInfo patchDirectory;
                do
                {
                    patchDirectory = new DirectoryInfo(patchFolder.FullName + _DirectorySeparator + index);
                    ++index;
                }
                while (patchDirectory.Exists);
                patchDirectory.Create();
                while (!patchDirectory.Exists)
                    patchDirectory.Refresh();
                // FileMode.Create truncates any existing file of that name; the numbered folder is
                // new anyway.
                Stream stream = File.Open(patchDirectory.FullName + _DirectorySeparator + "patch.zip", FileMode.Create, FileAccess.Write, FileShare.None);
                try
                {
                    int count;
                    byte[] buffer = new byte[16384];
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        stream.Write(buffer, 0, count);
                        if (_Size > 0)
                        {
                            downloaded += count;
                            _Progress = Convert.ToDouble(downloaded * 100L) / this._Size;
                            if (progressCallback != null)
                                progressCallback(new CraftyResult(CraftyResult.OK));
                        }
                    }
                    stream.Close();
                }
                finally
                {
                    if (stream != null)
                        stream.Dispose();
                    input.Close();
                }
                if (this._Size > 0)
                {
                    this._Progress = 100.0;
                    if (progressCallback != null)
                        progressCallback(new CraftyResult(CraftyResult.OK));
                }
                this._Downloaded = true;
                this._Progress = 0.0;
                if (callback != null)
                    callback(new CraftyResult(CraftyResult.OK));
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                this.handleException(ex);
                if (callback == null)
                    return;
                callback(new CraftyResult(CraftyResult.ERROR));
            }
        }

        public double DownloadSize()
        {
            this.DownloadSize(false, false);
            return this._Size;
        }

        public double DownloadSize(bool async, bool background)
        {
            if (async)
            {
                Thread thread = new Thread(new ThreadStart(this._DownloadSize));
                thread.IsBackground = background;
				
                thread.Start();
                return 0.0;
            }
            this._DownloadSize();
            return this._Size;
        }

        /// <summary>
        /// Asks for the archive's Content-Length: WebRequest uses a HEAD request, while the
        /// HTTP.Request path issues its default request and closes it after reading the header.
        /// When the header is missing or not numeric the size becomes -1 and progress jumps to 100
        /// with one report. Any failure is logged and also leaves -1.
        /// </summary>
        private void _DownloadSize()
        {
            try
            {
                string url;
                if (this._isConfig)
                {
                    url = this._PatchURI;
                }
                else
                {
                    url = this._FilesBaseURI + _DirectorySeparator + this._CurrentVersion + "_" + this._AvailableVersion + _DirectorySeparator + "patch.zip";
                }
                string contentLength = "";
                this.CheckBackupConnector();
                if (this._HttpRequestType == 1)
                {
                    HTTP.Request request = new HTTP.Request(url);
                    request.Headers = this._HttpHeaders;
                    request.Timeout = this._Timeout;
                    contentLength = request.GetResponse().Headers.Get("Content-Length");
                    request.Close();
                }
                else
                {
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri(url));
                    httpWebRequest.Timeout = this._Timeout;
                    httpWebRequest.Headers = this._HttpHeaders;
                    httpWebRequest.Method = "HEAD";
                    WebResponse response = httpWebRequest.GetResponse();
                    contentLength = response.Headers.Get("Content-Length");
                    response.Close();
                }
                // TryParse writes 0 on failure, so -1 must be stored again to keep the "unknown"
                // marker that getSize and _Download test for. "1048576" parses to 1048576.
                if (!double.TryParse(contentLength, out _Size))
                {
                    this._Size = -1.0;
                    this._Progress = 100.0;
                    if (this._ProgressHandler != null)
                        this._ProgressHandler(_Progress);
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                this.handleException(ex);
                this._Size = -1.0;
            }
        }



        public void Extract(CraftyDelegate callback)
        {
            this.Extract(callback, null, false, false);
        }

        public void Extract(CraftyDelegate callback, bool async)
        {
            this.Extract(callback, null, async, false);
        }

        public void Extract(CraftyDelegate callback, bool async, bool background)
        {
            this.Extract(callback, null, async, background);
        }

        public void Extract(CraftyDelegate callback, CraftyDelegate progressCallback)
        {
            this.Extract(callback, progressCallback, false, false);
        }

        public void Extract(CraftyDelegate callback, CraftyDelegate progressCallback, bool async)
        {
            this.Extract(callback, progressCallback, async, false);
        }

        /// <summary>
        /// Both callbacks travel in one object array for ParameterizedThreadStart; _Extract(object)
        /// reads index 0 as the completion callback and index 1 as the progress callback.
        /// </summary>
        public void Extract(CraftyDelegate callback, CraftyDelegate progressCallback, bool async, bool background)
        {
            object[] parameters = new object[2]
            {
                callback,
                progressCallback
            };
            if (!async)
            {
                this._Extract(parameters);
            }
            else
            {
                Thread thread = new Thread(new ParameterizedThreadStart(this._Extract));
                
                thread.IsBackground = background;
                thread.Start(parameters);
            }
        }

        public void Extract()
        {
            this.Extract(false, false);
        }

        public void Extract(bool async, bool background)
        {
            if (async)
            {
                Thread thread = new Thread(new ThreadStart(this._Extract));
               
                thread.IsBackground = background;
                thread.Start();
            }
            else
                this._Extract();
        }

        /// <summary>
        /// Runs only after a download and only once. The flag is set before work starts, so a
        /// failed extraction is not retried until setCurrentVersion clears it. Extracts the archive
        /// beside itself in its numbered folder, deletes patch.zip, reports 100, resets progress
        /// and fires the one-shot done handler.
        /// </summary>
        private void _Extract()
        {
            if (!this._Downloaded || this._Extracted)
                return;
            this._Extracted = true;
            try
            {
                int entryCount = 0;
                int extractedCount = 0;
                DirectoryInfo patchDirectory = null;
                // Chooses the first enumerated numbered folder whose only top-level file is
                // patch.zip, so folders already extracted (with other files, or without the
                // archive) are passed over. If none qualifies, patchDirectory stays null and
                // opening the archive throws, which is reported through handleException.
                foreach (DirectoryInfo directoryInfo in new DirectoryInfo(this.GetGameTempPath() + UPDATED_PATCH_FOLDER).GetDirectories())
                {
                    if (new FileInfo(directoryInfo.FullName + _DirectorySeparator + "patch.zip").Exists && directoryInfo.GetFiles("*", SearchOption.TopDirectoryOnly).Length == 1)
                    {
                        patchDirectory = directoryInfo;
                        break;
                    }
                }
                using (FileStream fileStream = File.OpenRead(patchDirectory.FullName + _DirectorySeparator + "patch.zip"))
                {
                    using (ZipReader zipReader = ZipReader.Open(fileStream))
                    {
                        // First pass only counts file entries, to give the progress denominator.
                        while (zipReader.MoveToNextEntry())
                        {
                            if (!zipReader.Entry.IsDirectory)
                                ++entryCount;
                        }
                    }
                    // The stream is rewound so a second reader can walk the same entries from the
                    // start.
                    fileStream.Position = 0L;
                    using (ZipReader zipReader = ZipReader.Open(fileStream))
                    {
                        while (zipReader.MoveToNextEntry())
                        {
                            string filePath = zipReader.Entry.Key;
                            if (!zipReader.Entry.IsDirectory)
                            {
                                // Every entry path goes through GetEntryPath, so no entry can be
                                // written outside the numbered folder; the parent folder is
                                // created first for files whose directories have no entry of their
                                // own.
                                FileInfo fileInfo = new FileInfo(this.GetEntryPath(patchDirectory, filePath));
                                System.IO.Directory.CreateDirectory(fileInfo.Directory.FullName);
                                zipReader.WriteEntryToFile(fileInfo.FullName);
                                ++extractedCount;
                                // With 4 files the reports are 25, 50, 75 and 100. An archive
                                // holding only directories never reaches this division, so
                                // entryCount of 0 causes no divide by zero.
                                this._Progress = extractedCount * 100.0 / entryCount;
                                if (this._ProgressHandler != null)
                                    this._ProgressHandler(_Progress);
                            }
                            else
                                System.IO.Directory.CreateDirectory(this.GetEntryPath(patchDirectory, filePath));
                        }
                    }
                }
                // Removing the archive leaves only the extracted files in the folder, which also
                // keeps it from being picked again by the folder search.
                new FileInfo(patchDirectory.FullName + _DirectorySeparator + "patch.zip").Delete();
                this._Progress = 100.0;
                if (this._ProgressHandler != null)
                    this._ProgressHandler(_Progress);
                this._Progress = 0.0;
                if (this._DoneHandler != null)
                {
                    OnDone doneHandler = this._DoneHandler;
                    this._DoneHandler = null;
                    doneHandler();
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                this.handleException(ex);
            }
        }

        /// <summary>
        /// Same extraction as the parameterless variant, but it reports progress and the OK or
        /// ERROR outcome through the two callbacks instead of the stored handlers. An early return
        /// when nothing was downloaded or it was already extracted calls neither callback.
        /// </summary>
        private void _Extract(object parameters)
        {
            CraftyDelegate callback = (CraftyDelegate)((object[])parameters)[0];
            CraftyDelegate progressCallback = (CraftyDelegate)((object[])parameters)[1];
            if (!this._Downloaded || this._Extracted)
                return;
            this._Extracted = true;
            try
            {
                int entryCount = 0;
                int extractedCount = 0;
                DirectoryInfo patchDirectory = null;
                foreach (DirectoryInfo directoryInfo in new DirectoryInfo(this.GetGameTempPath() + UPDATED_PATCH_FOLDER).GetDirectories())
                {
                    if (new FileInfo(directoryInfo.FullName + _DirectorySeparator + "patch.zip").Exists && directoryInfo.GetFiles("*", SearchOption.TopDirectoryOnly).Length == 1)
                    {
                        patchDirectory = directoryInfo;
                        break;
                    }
                }
                using (FileStream fileStream = File.OpenRead(patchDirectory.FullName + _DirectorySeparator + "patch.zip"))
                {
                    using (ZipReader zipReader = ZipReader.Open(fileStream))
                    {
                        while (zipReader.MoveToNextEntry())
                        {
                            if (!zipReader.Entry.IsDirectory)
                                ++entryCount;
                        }
                    }
                    fileStream.Position = 0L;
                    using (ZipReader zipReader = ZipReader.Open(fileStream))
                    {
                        while (zipReader.MoveToNextEntry())
                        {
                            string filePath = zipReader.Entry.Key;
                            if (!zipReader.Entry.IsDirectory)
                            {
                                FileInfo fileInfo = new FileInfo(this.GetEntryPath(patchDirectory, filePath));
                                System.IO.Directory.CreateDirectory(fileInfo.Directory.FullName);
                                zipReader.WriteEntryToFile(fileInfo.FullName);
                                ++extractedCount;
                                this._Progress = extractedCount * 100.0 / entryCount;
                                if (progressCallback != null)
                                    progressCallback(new CraftyResult(CraftyResult.OK));
                            }
                            else
                                System.IO.Directory.CreateDirectory(this.GetEntryPath(patchDirectory, filePath));
                        }
                    }
                }
                new FileInfo(patchDirectory.FullName + _DirectorySeparator + "patch.zip").Delete();
                this._Progress = 100.0;
                if (progressCallback != null)
                    progressCallback(new CraftyResult(CraftyResult.OK));
                this._Progress = 0.0;
                if (callback != null)
                    callback(new CraftyResult(CraftyResult.OK));
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                this.handleException(ex);
                if (callback == null)
                    return;
                callback(new CraftyResult(CraftyResult.ERROR));
            }
        }

        public void Finish()
        {
            this.Finish(false, false);
        }

        public void Finish(bool async, bool background)
        {
            if (async)
            {
                Thread thread = new Thread(new ThreadStart(this._Finish));
               
                thread.IsBackground = background;
                thread.Start();
            }
            else
                this._Finish();
        }

        /// <summary>
        /// Writes the bundled updater for this platform to disk and starts it with the program name
        /// or path, this process id and the game name, then fires the one-shot done handler. It
        /// does not stop the current process. Any failure is only passed to handleException.
        /// </summary>
        private void _Finish()
        {
            try
            {
                // Shared argument list for Linux and Windows: marker, binary path, process id, a
                // fixed 1 and the admin flag as 1 or 0.
                object[] updaterArguments = new object[5]
                {
                    "CraftY",
                    this._BinaryPath,
                    Process.GetCurrentProcess().Id,
                    1,
                    this._ForceAdmin ? 1 : 0
                };
                if (this.isUnix() && this.isMacOS())
                {
                    string updaterBinary = "Contents/MacOS/updater";
                 
                    string path = this.GetGameTempPath();

                    object[] macArguments = new object[5]
                        {
                            "CraftY",
                            0,
                            Process.GetCurrentProcess().Id,
                            "\"" + Environment.CurrentDirectory + "\"",
                            "\"" + _Game + "\""
                        };

                    // Cuts the running path after ".app" and keeps only the bundle name:
                    // /Applications/Game.app/Contents/MacOS/Game becomes Game.app.
                    macArguments[1] =
                        Path.GetFileName(_BinaryPath.Substring(0, _BinaryPath.IndexOf(".app") + 4));

                    Stream macUpdaterStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("updater_mac");

                    // The embedded updater_mac resource is a zip; extracting it with full paths
                    // recreates updater.app under the game temp path, where CheckFiles deletes it
                    // at the next startup.
                    using (ZipReader zip = ZipReader.Open(macUpdaterStream))
                        zip.WriteAllToDirectory(GetGameTempPath(), new ExtractionOptions { ExtractFullPath = true });
                    macUpdaterStream.Close();
                  

                    string file = path + "updater.app/" + updaterBinary;
              
                    // Adds the flag bits to the binary inside the bundle before launching it.
                    File.SetAttributes(file, File.GetAttributes(file) | (FileAttributes)UPDATER_ATTRIBUTE_FLAG);
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    // With pid 1234, current directory /Applications and game mygame this gives:
                    // CraftY Game.app 1234 "/Applications" "mygame".
                    startInfo.Arguments = string.Format("{0} {1} {2} {3} {4}", macArguments);
                    startInfo.WorkingDirectory = Environment.CurrentDirectory;
                    startInfo.FileName = path + "updater.app/" + updaterBinary;
                    Process.Start(startInfo);
                }
                else if (this.isUnix())
                {
                    // The format uses only the first four shared arguments, then the quoted game
                    // name: -jar updater.jar CraftY game 1234 1 "mygame".
                    string arguments = string.Format("-jar updater.jar {0} {1} {2} {3} \"", updaterArguments) + this._Game + "\"";
                    // Written relative to the current directory, which GetBinary set to the
                    // program's folder; the file is flagged hidden before its content is copied
                    // in.
                    FileStream fileStream = File.Create("updater.jar");
                    FileInfo fileInfo = new FileInfo("updater.jar");
                    fileInfo.Attributes = fileInfo.Attributes | FileAttributes.Hidden;
                    Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("updater");
                    using (fileStream)
                    using (manifestResourceStream)
                        this.CopyStream(manifestResourceStream, fileStream);
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.Arguments = arguments;
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.WorkingDirectory = Environment.CurrentDirectory;
                    // Started through /usr/bin/java, the same path the constructor's Java check
                    // looked for.
                    startInfo.FileName = this.GetJavaPathUNIX();
                    Process.Start(startInfo);
                }
                else
                {
                    List<object> argumentList = new List<object>(updaterArguments);
                    argumentList.Add(Environment.CurrentDirectory);
                    argumentList.Add(this._Game);
                    // Yields for example: CraftY "game.exe" 1234 1 0 "C:\Games\X" mygame.
                    string arguments = string.Format("{0} \"{1}\" {2} {3} {4} \"{5}\" {6}", argumentList.ToArray());
                    // Written to the game temp path, from which CheckFiles removes it at the next
                    // startup.
                    string updaterPath = this.GetGameTempPath() + "updater.exe";
                    FileStream fileStream = File.Create(updaterPath);
                    Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("updater_win");
                    using (fileStream)
                    using (manifestResourceStream)
                        this.CopyStream(manifestResourceStream, fileStream);
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.Arguments = arguments;
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.WorkingDirectory = Environment.CurrentDirectory;
                    startInfo.FileName = updaterPath;
                    // The "runas" verb asks Windows to start the updater elevated; it is requested
                    // when forced or when the program sits under a Program Files folder.
                    if (this._ForceAdmin || Environment.CurrentDirectory.Contains("Program Files"))
                        startInfo.Verb = "runas";
                    Process.Start(startInfo);
                }
                if (this._DoneHandler == null)
                    return;
                OnDone doneHandler = this._DoneHandler;
                this._DoneHandler = null;
                doneHandler();
            }
            catch (Exception ex)
            {
                this.handleException(ex);
            }
        }

        /// <summary>
        /// Headers are kept in the shared collection and sent with every later request made by this
        /// instance.
        /// </summary>
        public void AddHttpHeader(string name, string value)
        {
            this._HttpHeaders.Add(name, value);
        }

        public void RemoveHttpHeader(string name)
        {
            this._HttpHeaders.Remove(name);
        }

        public void CleanHttpHeaders()
        {
            this._HttpHeaders.Clear();
        }

        /// <summary>
        /// Binds the C library's uname, which isMacOS calls on Unix systems only.
        /// </summary>
        [DllImport("libc")]
        static private extern int uname(IntPtr buf);

        /// <summary>
        /// Accepts a server certificate only when the TLS handshake reported no policy errors at
        /// all.
        /// </summary>
        private static bool Crafty_ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
        {
            return error == SslPolicyErrors.None;
        }

    }
}
