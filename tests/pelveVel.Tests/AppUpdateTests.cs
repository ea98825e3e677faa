/*
 * Serves in-memory files over a loopback HttpListener and drives UpdateChecker through four
 * version files: a newer version, the running assembly's version, one whose checksum cannot match,
 * and one that does not exist. The constructor points XDG_DOWNLOAD_DIR at a temporary folder,
 * finds a free port and starts the Serve loop before the test runs. Every version file names the
 * zip on this same server as its source, so each download is answered by Serve. Dispose closes the
 * listener, which ends that loop, then removes the unpacked version folder and the temporary
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ObreLin;
using ObreLin.PInvokeWrap;
using pelveVel.Utils;
using Xunit;

namespace pelveVel.Tests
{
    /// <summary>
    /// The program's update check against an HTTP server on 127.0.0.1 that the test runs: the version file,
    /// then the download into the Downloads folder (on Linux a temporary folder, given to the shell32
    /// stand-in as XDG_DOWNLOAD_DIR), its SHA-1 check and unpacking.
    /// </summary>
    public class AppUpdateTests : IDisposable
    {
        /// <summary>
        /// Expected to be higher than the test assembly's version, so the checker reports it as
        /// new. It also names the folder the download is unpacked into.
        /// </summary>
        private const string NEW_VERSION = "99.0.0.0";
        /// <summary>
        /// Content of the setup executable packed into the zip; after unpacking, the extracted file
        /// must equal these bytes.
        /// </summary>
        private static readonly byte[] Setup = Encoding.ASCII.GetBytes("MZ setup");

        private readonly string mTempFolder = Path.Combine(Path.GetTempPath(), "pelvevel-tests", Guid.NewGuid().ToString("N"));
        private readonly HttpListener mServer = new HttpListener();
        /// <summary>
        /// Served files keyed by URL path without its leading slash, e.g. "newer.json"; any other
        /// path is answered 404.
        /// </summary>
        private readonly Dictionary<string, byte[]> mFiles = new Dictionary<string, byte[]>();
        private readonly string mBaseUrl;

        public AppUpdateTests()
        {
            // Set before the Downloads folder is first looked up, so a lookup through that
            // variable lands in this test's temporary folder.
            Environment.SetEnvironmentVariable("XDG_DOWNLOAD_DIR", mTempFolder);
            // Port 0 lets the OS pick a free port. The probe is stopped again so that HttpListener
            // can take that port for its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            mBaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            mServer.Prefixes.Add(mBaseUrl);
            mServer.Start();
            // The returned task is not awaited; the loop keeps answering requests until Dispose
            // closes the listener.
            _ = Serve();
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContextAsync throw, and Serve returns.
            mServer.Close();
            // The checker unpacks into Downloads/pelveVel_update/<version>, which on Windows is
            // the user's real Downloads folder, so that subfolder is removed explicitly.
            try { Directory.Delete(Path.Combine(DownloadsFolder, "pelveVel_update", NEW_VERSION), true); } catch (IOException) { }
            try { Directory.Delete(mTempFolder, true); } catch (IOException) { }
        }

        private static string DownloadsFolder => Shell32.GetKnownFolderPath(KnownFolders.Downloads);

        private async Task Serve()
        {
            while (mServer.IsListening)
            {
                HttpListenerContext context;
                // Any failure while waiting for a request, including the one Close causes, ends
                // the loop.
                try { context = await mServer.GetContextAsync(); }
                catch (Exception) { return; }
                if (mFiles.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out var body))
                {
                    // The length is set before the body is written, so the response goes out with
                    // a fixed Content-Length.
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                }
                else
                {
                    // An unknown path such as missing.json gets a 404 with an empty body, which
                    // the checker reports as not connected.
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        private void PutVersionFile(string name, string version, string checksum)
        {
            // Doubled braces are literal JSON braces in the interpolated string. The source always
            // points at pelveVel_setup.zip on this server, and the checksum is what the downloaded
            // zip is compared against.
            mFiles[name] = Encoding.UTF8.GetBytes(
                $"{{\"name\":\"pelveVel\",\"version\":\"{version}\",\"source\":\"{mBaseUrl}pelveVel_setup.zip\",\"checksum\":\"{checksum}\"}}");
        }

        [Fact]
        public async Task CheckDownloadsOnlyANewerVersionWhoseChecksumMatches()
        {
            using (var zip = new MemoryStream())
            {
                // The archive is disposed before ToArray, because ZipArchive in Create mode writes
                // its central directory only on dispose; reading the stream earlier would give an
                // incomplete zip.
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
                using (var entry = archive.CreateEntry("pelveVel_setup.exe").Open())
                    entry.Write(Setup, 0, Setup.Length);
                mFiles["pelveVel_setup.zip"] = zip.ToArray();
            }
            string sha1;
            using (var hash = SHA1.Create())
                sha1 = BitConverter.ToString(hash.ComputeHash(mFiles["pelveVel_setup.zip"])).Replace("-", "");
            // The running assembly's own version, so same.json offers nothing new.
            string curVersion = typeof(UpdateChecker).Assembly.GetName().Version.ToString();
            // The update window shows the program's copyright (and company and product, which the build always gives)
            Assert.NotNull(typeof(UpdateChecker).Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>());
            PutVersionFile("newer.json", NEW_VERSION, sha1);
            PutVersionFile("same.json", curVersion, sha1);
            PutVersionFile("corrupt.json", NEW_VERSION, new string('0', 40));

            // A newer version: downloaded into the Downloads folder, verified and unpacked
            var checker = new UpdateChecker(mBaseUrl + "newer.json");
            var (status, info) = await checker.CheckForUpdatesAsync();
            Assert.Equal(GtStatus.ERR_NONE, status);
            Assert.True(info.HasNewVersion);
            (status, info) = await checker.DownloadAsync();
            Assert.Equal(GtStatus.ERR_NONE, status);
            // The zip keeps its name inside a folder named after the new version, and the unpacked
            // exe must hold exactly the Setup bytes.
            string zipPath = Path.Combine(DownloadsFolder, "pelveVel_update", NEW_VERSION, "pelveVel_setup.zip");
            Assert.Equal(zipPath, info.LocalZipInfo.FullName);
            Assert.Equal(Setup, File.ReadAllBytes(info.LocalExeInfo.FullName));

            // The running version: nothing to download
            checker = new UpdateChecker(mBaseUrl + "same.json");
            (status, info) = await checker.CheckForUpdatesAsync();
            Assert.Equal(GtStatus.ERR_NONE, status);
            Assert.False(info.HasNewVersion);
            // With no newer version, DownloadAsync refuses with its own status instead of
            // downloading.
            Assert.Equal(GtStatus.ErrOntaRelUpdateFileEach, (await checker.DownloadAsync()).Item1);

            // A download that does not match its checksum is refused and removed
            checker = new UpdateChecker(mBaseUrl + "corrupt.json");
            Assert.Equal(GtStatus.ERR_NONE, (await checker.CheckForUpdatesAsync()).Item1);
            Assert.Equal(GtStatus.ErrDataVerifyFailed, (await checker.DownloadAsync()).Item1);
            // After the checksum check fails, no zip is left at the download path.
            Assert.False(File.Exists(zipPath));

            // No version file on the server: a network error, as the window reports it
            Assert.Equal(GtStatus.ERR_NOT_CONNECTED, (await new UpdateChecker(mBaseUrl + "missing.json").CheckForUpdatesAsync()).Item1);
        }
    }
}
