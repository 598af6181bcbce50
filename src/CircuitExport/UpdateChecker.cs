/*
 * Looks up the newest release on an HTTP update service and can download an installer file to a
 * per-user folder. CheckAsync asks UpdateDownloader.GetLatestReleaseAsync for the release record,
 * parses its version string and wraps it with this assembly's version in an UpdateInfo.
 * IsUpdateAvailable then decides whether the release is newer. DownloadAsync is a separate step
 * that streams the installer to disk and reports percentage progress. LastResult and the
 * version-request HttpClient are static state shared by all callers.
 */
namespace CircuitExport
{
	public class UpdateInfo
	{
		public global::System.Version CurrentVersion { get; set; }

		public global::System.Version LatestVersion { get; set; }

		public string DownloadUrl { get; set; }

		public string ReleaseNotes { get; set; }

		public bool IsUpdateAvailable
		{
			get
			{
				if (CurrentVersion != null && LatestVersion != null)
				{
					return global::CircuitExport.UpdateInfo.Normalize(LatestVersion) > global::CircuitExport.UpdateInfo.Normalize(CurrentVersion);
				}
				// If either version is missing, no update is reported.
				return false;
			}
		}

		private static global::System.Version Normalize(global::System.Version version)
		{
			return new global::System.Version(version.Major, version.Minor, (version.Build >= 0) ? version.Build : 0, (version.Revision >= 0) ? version.Revision : 0);
		}
	}

	public static class UpdateChecker
	{
		/// <summary>
		/// Set only after a successful check, so a failed check leaves the previous result in
		/// place.
		/// </summary>
		public static global::CircuitExport.UpdateInfo LastResult { get; private set; }

		public static global::System.Version GetCurrentVersion()
		{
			return global::System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
		}

		public static async global::System.Threading.Tasks.Task<global::CircuitExport.UpdateInfo> CheckAsync()
		{
			try
			{
				global::CircuitExport.ReleaseInfo release = await global::CircuitExport.UpdateDownloader.GetLatestReleaseAsync().ConfigureAwait(false);
				if (release == null || string.IsNullOrEmpty(release.LatestVersion))
				{
					return null;
				}
				// A version string that Version cannot parse gives null rather than an exception,
				// e.g. "v2.0" or a single component like "2".
				if (!global::System.Version.TryParse(release.LatestVersion, out global::System.Version latestVersion))
				{
					return null;
				}
				global::CircuitExport.UpdateInfo info = new global::CircuitExport.UpdateInfo
				{
					CurrentVersion = global::CircuitExport.UpdateChecker.GetCurrentVersion(),
					LatestVersion = latestVersion,
					DownloadUrl = release.DownloadUrl,
					ReleaseNotes = release.ReleaseNotes
				};
				// LastResult is assigned before returning, so callers can read it later without
				// checking again.
				LastResult = info;
				return info;
			}
			catch
			{
				// Any failure, such as a network error, a timeout or malformed JSON, also returns
				// null, so callers cannot tell an error from an absent release.
				return null;
			}
		}
	}

	public static class UpdateDownloader
	{
		private const string HeaderName = "X-Plugin-Key";

		private const string PluginKey = "<PLUGIN_KEY>";

		/// <summary>
		/// One shared client serves every version request, and its base address is read once when
		/// the type initializes. Changing the environment variable afterwards has no effect.
		/// </summary>
		private static readonly global::System.Net.Http.HttpClient Client = CreateClient();

		private static global::System.Net.Http.HttpClient CreateClient()
		{
			return new global::System.Net.Http.HttpClient
			{
				Timeout = global::System.TimeSpan.FromSeconds(15.0),
				BaseAddress = new global::System.Uri(global::System.Environment.GetEnvironmentVariable("BRASAVO_UPDATE_URL") ?? "http://127.0.0.1:5082")
			};
		}

		public static async global::System.Threading.Tasks.Task<global::CircuitExport.ReleaseInfo> GetLatestReleaseAsync()
		{
			using (global::System.Net.Http.HttpRequestMessage request = new global::System.Net.Http.HttpRequestMessage(global::System.Net.Http.HttpMethod.Get, "/version"))
			{
				request.Headers.Add(HeaderName, PluginKey);
				using (global::System.Net.Http.HttpResponseMessage response = await Client.SendAsync(request).ConfigureAwait(false))
				{
					// A non-success status gives null, which CheckAsync treats as no result.
					if (!response.IsSuccessStatusCode)
					{
						return null;
					}
					string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
					// An empty or null body makes ReadObject throw, and CheckAsync's catch absorbs
					// that.
					using (global::System.IO.MemoryStream memoryStream = new global::System.IO.MemoryStream(global::System.Text.Encoding.UTF8.GetBytes(json ?? "")))
					{
						return (global::CircuitExport.ReleaseInfo)new global::System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(global::CircuitExport.ReleaseInfo)).ReadObject(memoryStream);
					}
				}
			}
		}

		public static async global::System.Threading.Tasks.Task<string> DownloadAsync(string url, string version, global::System.IProgress<int> progress, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
		{
			string folder = global::System.IO.Path.Combine(global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.LocalApplicationData), "BrasaVo", "Updates");
			global::System.IO.Directory.CreateDirectory(folder);
			string fileName = "FenbeLio-" + version + ".msi";
			// The version text becomes part of the file name, so separators or other invalid
			// characters are rejected.
			if (fileName.IndexOfAny(global::System.IO.Path.GetInvalidFileNameChars()) >= 0)
			{
				throw new global::System.ArgumentException("Invalid version.", nameof(version));
			}
			string filePath = global::System.IO.Path.Combine(folder, fileName);
			// Confirms the resolved path sits directly in the updates folder. The comparison
			// ignores case and any trailing separator.
			if (!string.Equals(global::System.IO.Path.GetDirectoryName(global::System.IO.Path.GetFullPath(filePath)), global::System.IO.Path.GetFullPath(folder).TrimEnd(global::System.IO.Path.DirectorySeparatorChar, global::System.IO.Path.AltDirectorySeparatorChar), global::System.StringComparison.OrdinalIgnoreCase))
			{
				throw new global::System.ArgumentException("Invalid version.", nameof(version));
			}
			using (global::System.Net.Http.HttpClient httpClient = new global::System.Net.Http.HttpClient())
			{
				// This client has no timeout, so only cancellationToken can stop a long download.
				httpClient.Timeout = global::System.Threading.Timeout.InfiniteTimeSpan;
				httpClient.DefaultRequestHeaders.Add(HeaderName, PluginKey);
				// ResponseHeadersRead lets the body stream instead of being buffered in memory
				// first.
				using (global::System.Net.Http.HttpResponseMessage response = await httpClient.GetAsync(url, global::System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
				{
					// Unlike GetLatestReleaseAsync, a failed status throws here instead of
					// returning null.
					response.EnsureSuccessStatusCode();
					long? totalBytes = response.Content.Headers.ContentLength;
					using (global::System.IO.Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
					{
						// FileMode.Create overwrites an earlier download of the same version.
						using (global::System.IO.FileStream target = new global::System.IO.FileStream(filePath, global::System.IO.FileMode.Create, global::System.IO.FileAccess.Write, global::System.IO.FileShare.None, 81920, useAsync: true))
						{
							byte[] buffer = new byte[81920];
							long received = 0L;
							int lastPercent = -1;
							int read;
							while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
							{
								await target.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
								received += read;
								// Progress is reported only when Content-Length is known and
								// positive.
								if (progress != null && totalBytes.HasValue && totalBytes.Value > 0)
								{
									// Multiplying before dividing keeps integer precision, e.g.
									// 40960 of 163840 bytes gives 4096000 / 163840 = 25.
									int percent = (int)(received * 100 / totalBytes.Value);
									// A percent is reported only when it changes, so each value
									// from 0 to 100 is reported at most once.
									if (percent != lastPercent)
									{
										progress.Report(percent);
										lastPercent = percent;
									}
								}
							}
						}
					}
				}
			}
			return filePath;
		}
	}
}
