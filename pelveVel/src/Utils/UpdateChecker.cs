/*
 * Reads a JSON version description, then downloads the newer build into a per-version folder under
 * the user's Downloads folder, checks its SHA1 checksum, and unpacks it if it is a ZIP.
 * CheckForUpdatesAsync must succeed first, because DownloadAsync works only from the LastInfo it
 * stores. LastState serves as a busy flag shared by both methods: each returns ERR_BUSY while it
 * is not NONE, and each resets it in finally. The HttpClient is created lazily and disposed after
 * a failed check and after every download. AppUpdateUtils adds the busy test, exception-to-status
 * mapping and a streamed download with percentage progress.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ObreLin;
using ObreLin.Utilities;
using ObreLin.Utilities.Crypto;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace pelveVel.Utils {
	internal class UpdateChecker {
		public enum State {
			NONE,
			CHECKING,
			DOWNLOADING,
			VERIFYING,
			UNPACKING,
		}
		/// <summary>
		/// The public fields are the JSON members, named through the snake_case strategy, so
		/// Version maps to "version".
		/// </summary>
		public struct VerInfo {
			public string Name;
			public string Version;
			public string Source;
			public string Checksum;

			/// <summary>
			/// Excluded from JSON. Empty when Version or Source is missing; Name and Checksum are
			/// not checked.
			/// </summary>
			[JsonIgnore]
			public bool IsEmpty => string.IsNullOrEmpty(this.Version) || string.IsNullOrEmpty(this.Source);

			private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings {
				ContractResolver = new DefaultContractResolver {
					NamingStrategy = new SnakeCaseNamingStrategy()
				}
			};

			public static VerInfo Create(string json) {
				// Since VerInfo is a struct, a "null" document still yields a value rather than
				// null, and that value's IsEmpty is true.
				return ObreLin.Utilities.Utils.RunNoThrows(() => JsonConvert.DeserializeObject<VerInfo>(json, JsonSettings));
			}

			public override string ToString() {
				return JsonConvert.SerializeObject(this, JsonSettings);
			}
		}
		public class UpdateInfo {
			public VerInfo VerInfo { get; }
			public bool HasNewVersion { get; }
			/// <summary>
			/// Only DownloadAsync sets these two: a ZIP fills both, and a direct installer fills
			/// only LocalExeInfo.
			/// </summary>
			public FileInfo LocalZipInfo { get; internal set; }
			public FileInfo LocalExeInfo { get; internal set; }
			public bool IsEmpty => VerInfo.IsEmpty;

			public UpdateInfo(string verInfo, string exeVer) {
				VerInfo = VerInfo.Create(verInfo);
				// True only when the description is not empty and CompareVersions ranks its
				// version above exeVer.
				HasNewVersion = ObreLin.Utilities.Utils.RunNoThrows(() => !VerInfo.IsEmpty && StringUtils.CompareVersions(VerInfo.Version, exeVer) > 0);
			}

			public override string ToString() {
				return $"{{VerInfo={VerInfo}, HasNewVersion={HasNewVersion}, zip={LocalZipInfo}, exe={LocalExeInfo}}}";
			}
		}

		private const bool CHECK_UPDATE_ENABLED = true;
		private const string TAG = "CHKUPD";
		private const string VER_INFO_URL = "https://www.updates.example/solrilio-gps/api/v1/verInfo.json";
		/// <summary>
		/// Folder under Downloads named after the assembly plus "_update"; it holds one subfolder
		/// per downloaded version.
		/// </summary>
		private static readonly string BaseDirName =
			$"{System.Reflection.Assembly.GetExecutingAssembly().GetName().Name}_update";

		public State LastState { get; private set; }
		public UpdateInfo LastInfo { get; private set; }

		private HttpClient mHttpClient;
		private readonly string mVerInfoUrl = VER_INFO_URL;
		private HttpClient HttpClient {
			// Replacing the client disposes the old one, so assigning null closes it and the next
			// read creates a fresh HttpClient.
			get => mHttpClient ?? (mHttpClient = new HttpClient());
			set {
				if (mHttpClient != value) {
					mHttpClient?.Dispose();
				}
				mHttpClient = value;
			}
		}

		// urlCheckUpdateAlt: the profile's CheckUpdateAltUrl, which replaces VER_INFO_URL when set
		public UpdateChecker(string urlCheckUpdateAlt) {
			if (!string.IsNullOrEmpty(urlCheckUpdateAlt)) {
				if (urlCheckUpdateAlt.StartsWith("http://") || urlCheckUpdateAlt.StartsWith("https://")) {
					mVerInfoUrl = urlCheckUpdateAlt;
				}
			}
		}

		public async Task<(GtStatus, UpdateInfo)> CheckForUpdatesAsync() {
			Log.D(TAG, $"CheckForUpdatesAsync, state={LastState}");
			GtStatus status;
			if (LastState.IsBusy()) {
				status = GtStatus.ERR_BUSY;
			}
			else {
				try {
					LastState = State.CHECKING;
					Log.D(TAG, "VerInfo URL=" + mVerInfoUrl);
					string verInfoJson = await HttpClient.GetStringAsync(mVerInfoUrl);
					// The running assembly's four-part version is compared with the remote one and
					// also used to prune older download folders.
					string curVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
					LastInfo = new UpdateInfo(verInfoJson, curVersion);
					Log.D(TAG, $"HasNewVersion={LastInfo.HasNewVersion} ({curVersion}->{LastInfo.VerInfo.Version}), verInfo={verInfoJson}");
					// An empty description is still stored in LastInfo, but it gives
					// ErrOntaRelUpdateFileEach.
					status = LastInfo.VerInfo.IsEmpty ? GtStatus.ErrOntaRelUpdateFileEach : GtStatus.ERR_NONE;
					// This runs inside the try, so a failure while deleting folders becomes the
					// returned status even though LastInfo is already set.
					RemoveOlderFolders(curVersion);
				}
				catch (Exception e) {
					// Any failure discards the client so the next check starts with a new
					// connection.
					HttpClient = null;
					status = e.ToGtStatus();
				}
				finally {
					LastState = State.NONE;
				}
			}

			Log.D(TAG, $"CheckForUpdatesAsync< {status}");
			// LastInfo is returned even on failure; it may be from an earlier check or null.
			return (status, LastInfo);
		}

		// progress report: % unit (0~100%)
		public async Task<(GtStatus, UpdateInfo)> DownloadAsync(IProgress<float> progress = null,
			CancellationToken cancelToken = default) {
			Log.D(TAG, $"DownloadAsync, state={LastState}");
			GtStatus status;
			if (LastState.IsBusy()) {
				status = GtStatus.ERR_BUSY;
			}
			else if (LastInfo?.IsEmpty ?? true) {
				status = GtStatus.ErrContentsEmpty;
			}
			else if (!LastInfo.HasNewVersion) {
				status = GtStatus.ErrOntaRelUpdateFileEach;
			}
			else {
				try {
					Uri source = new Uri(LastInfo.VerInfo.Source);
					string fileName = Path.GetFileName(source.LocalPath);
					// The target is Downloads, then BaseDirName, the remote version, and the last
					// segment of the source URL path.
					FileInfo dlLocalFileInfo = new FileInfo(GetDownloadPath(LastInfo.VerInfo.Version, fileName));
					string dlLocalFilePath = dlLocalFileInfo.FullName;
					dlLocalFileInfo.Directory?.Create();
					LastState = State.DOWNLOADING;
					// File.Create overwrites any earlier copy. The stream is closed before
					// verifying, so the hash reads the complete file.
					using (var saveTo = File.Create(dlLocalFilePath)) {
						await HttpClient.DownloadAsync(source, saveTo, progress, cancelToken);
					}

					// Verify
					LastState = State.VERIFYING;
					if (await CryptoUtils.VerifyFileSHA1(dlLocalFilePath, LastInfo.VerInfo.Checksum)) {
						// Unpack if the file is a ZIP
						if (string.Equals(dlLocalFileInfo.Extension, ".zip", StringComparison.OrdinalIgnoreCase)) {
							LastInfo.LocalZipInfo = dlLocalFileInfo;
							LastInfo.LocalExeInfo = null;
							string dlDirPath = Path.GetDirectoryName(dlLocalFilePath) ?? "";
							var dlDirInfo = new DirectoryInfo(dlDirPath);
							LastState = State.UNPACKING;
							// Old installers are removed before extracting so FindFileAny cannot
							// pick up a stale one.
							RemoveFiles(dlDirInfo, "*.exe", "*.msi");
							using (var archive = ZipFile.OpenRead(dlLocalFilePath)) {
								// The trailing separator stops the prefix test from accepting a
								// sibling folder whose name starts with the same text.
								string rootPath = Path.GetFullPath(dlDirPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
								foreach (var entry in archive.Entries) {
									string destPath = Path.GetFullPath(Path.Combine(rootPath, entry.FullName));
									// An entry such as "../x.exe" resolves outside the folder and
									// throws; the catch below turns this into a status.
									if (!destPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase)) {
										throw new IOException("Extracting entry would result in a file outside the specified destination directory.");
									}
									// An empty Name marks a directory entry, which is created
									// rather than extracted.
									if (string.IsNullOrEmpty(entry.Name)) {
										Directory.CreateDirectory(destPath);
										continue;
									}
									Directory.CreateDirectory(Path.GetDirectoryName(destPath) ?? rootPath);
									entry.ExtractToFile(destPath, true);
								}
							}
							// Only the top level of the folder is searched, so an installer nested
							// in a subfolder of the archive is not found.
							LastInfo.LocalExeInfo = FindFileAny(dlDirInfo, "*.exe", "*.msi");
						}
						else {
							LastInfo.LocalZipInfo = null;
							LastInfo.LocalExeInfo = dlLocalFileInfo;
						}

						// Success needs an installer that exists; otherwise the result is
						// ErrFileOpenParsing.
						status = LastInfo.LocalExeInfo?.Exists ?? false ? GtStatus.ERR_NONE : GtStatus.ErrFileOpenParsing;
					}
					else {
						// A file that fails the checksum is deleted so it cannot be run later.
						File.Delete(dlLocalFilePath);
						status = GtStatus.ErrDataVerifyFailed;
					}
				}
				catch (Exception e) {
					status = e.ToGtStatus();
				}
				finally {
					LastState = State.NONE;
					// The client is disposed after every download, whatever its outcome.
					HttpClient = null; // To close control channel
				}
			}

			Log.D(TAG, $"DownloadAsync< {status}");
			return (status, LastInfo);
		}

		#region Internals
		private static string GetDownloadPath(string version, string fileName) {
			return Path.Combine(
				ObreLin.PInvokeWrap.Shell32.GetKnownFolderPath(ObreLin.PInvokeWrap.KnownFolders.Downloads),
				BaseDirName, version, fileName);
		}

		/// <summary>
		/// Deletes subfolders whose names are four-part version codes lower than the running
		/// version; the current version, newer versions and other names are kept.
		/// </summary>
		private static void RemoveOlderFolders(string version) {
			string baseDirPath = Path.Combine(
				ObreLin.PInvokeWrap.Shell32.GetKnownFolderPath(ObreLin.PInvokeWrap.KnownFolders.Downloads), BaseDirName);

			if (!Directory.Exists(baseDirPath)) {
				return;
			}
			foreach (var dirPath in Directory.GetDirectories(baseDirPath)) {
				string dirName = Path.GetFileName(dirPath);
				if (StringUtils.IsVersionCode4(dirName) && StringUtils.CompareVersions(dirName, version) < 0) {
					Directory.Delete(dirPath, true);
				}
			}
		}

		/// <summary>
		/// Deletes matching files only at the top level of dir.
		/// </summary>
		private static void RemoveFiles(DirectoryInfo dir, params string[] wildcards) {
			if (!dir.Exists) {
				return;
			}
			foreach (var wildcard in wildcards) {
				foreach (var fileInfo in dir.EnumerateFiles(wildcard)) {
					fileInfo.Delete();
				}
			}
		}

		/// <summary>
		/// The order of the wildcards sets priority, so an .exe is preferred over an .msi.
		/// </summary>
		private static FileInfo FindFileAny(DirectoryInfo dir, params string[] wildcards) {
			if (!dir.Exists) {
				return null;
			}
			foreach (var wildcard in wildcards) {
				var fileInfo = dir.EnumerateFiles(wildcard).FirstOrDefault();
				if (null != fileInfo) {
					return fileInfo;
				}
			}
			return null;
		}
		#endregion
	}

	static class AppUpdateUtils {
		#region Extensions
		public static bool IsBusy(this UpdateChecker.State state) => state != UpdateChecker.State.NONE;

		/// <summary>
		/// null maps to ERR_NONE and InvalidOperationException to ErrGtClosedLibManually.
		/// TaskCanceledException, which HttpClient raises for timeouts and cancellation, maps to
		/// ErrTimedout. Anything else goes to the library mapping.
		/// </summary>
		internal static GtStatus ToGtStatus(this Exception e) {
			if (null == e) {
				return GtStatus.ERR_NONE;
			}
			else if (e is InvalidOperationException) {
				return GtStatus.ErrGtClosedLibManually;
			}
			else if (e is TaskCanceledException) {
				return GtStatus.ErrTimedout;
			}
			else {
				return ObreLin.Utilities.Utils.ToGtStatus(e);
			}
		}

		public static async Task DownloadAsync(this HttpClient client, Uri uri, Stream dest,
			IProgress<float> progress = null, CancellationToken cancelToken = default) {
			// ResponseHeadersRead lets the body stream as it arrives instead of being buffered,
			// which makes progress reporting possible. A non-success status throws from
			// EnsureSuccessStatusCode.
			using (var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancelToken)) {
				long? contentLength = response.Content.Headers.ContentLength;
				response.EnsureSuccessStatusCode();
				using (Stream download = await response.Content.ReadAsStreamAsync()) {
					// Without a progress receiver or a positive Content-Length, the body is copied
					// plainly, without percentages or the cancellation token.
					if (progress == null || !contentLength.HasValue || contentLength < 1) {
						await download.CopyToAsync(dest);
					}
					else {
						// Convert absolute progress (bytes downloaded) into relative progress (0% - 100%)
						long totalSize = contentLength.Value;
						// Byte counts become percentages, e.g. 4096 of 8192 bytes reports 50.
						var relProgress = new Progress<long>(readSize => progress.Report(readSize * 100f / totalSize));
						// Use extension method to report download progress
						await download.CopyToAsync(dest, relProgress, cancelToken);
						// A final 100 is reported after the copy ends.
						progress.Report(100);
					}
				}
			}
		}

		/// <summary>Copies the contents of one stream to another.</summary>
		/// <param name="source">The source stream to copy from.</param>
		/// <param name="dest">The destination stream to copy to.</param>
		/// <param name="progress">
		///		adds support for progress reporting to copy operation by enabling the caller 
		///		to specify an object to receive progress notifications as part of the asynchronous operation.
		/// </param>
		/// <param name="cancelToken">adds support for cancellation to the asynchronous operation.</param>
		private static async Task CopyToAsync(this Stream source, Stream dest,
			IProgress<long> progress = null, CancellationToken cancelToken = default) {
			if (source == null)  throw new ArgumentNullException(nameof(source));
			if (!source.CanRead) throw new ArgumentException("Has to be readable", nameof(source));
			if (dest == null)    throw new ArgumentNullException(nameof(dest));
			if (!dest.CanWrite)  throw new ArgumentException("Has to be writable", nameof(dest));

			var buffer = new byte[8192];
			long totalReadLen = 0;
			int len;
			// Copies in 8192-byte chunks until ReadAsync returns 0, reporting the cumulative byte
			// count after each write.
			while ((len = await source.ReadAsync(buffer, 0, buffer.Length, cancelToken).ConfigureAwait(false)) != 0) {
				await dest.WriteAsync(buffer, 0, len, cancelToken).ConfigureAwait(false);
				totalReadLen += len;
				progress?.Report(totalReadLen);
			}
		}
		#endregion
	}
}
