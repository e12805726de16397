/*
 * Installs the game client from a signed manifest. The manifest and its detached signature are
 * downloaded and verified first. The archive it names is then downloaded under size caps,
 * hash-checked, validated entry by entry and extracted into a staging folder next to the client
 * folder, and only then moved into place. Per-file hashes gathered during extraction seed the
 * verification cache, and the base version is recorded. A separate check reports missing runtime
 * libraries before launch.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Eltelin
{
	public static class Bootstrap
	{
		/// <summary>
		/// Returns the names for which the predicate is false, in the fixed order shown; taking the
		/// predicate as a parameter keeps this check free of file-system access.
		/// </summary>
		public static string[] MissingRuntimeFiles(Func<string, bool> exists)
		{
			return new[] { "VCRUNTIME140.dll", "VCRUNTIME140_1.dll", "MSVCP140.dll", "d3dx9_43.dll" }.Where(name => !exists(name)).ToArray();
		}
		public static bool CheckRuntimes()
		{
			// A library counts as present if it is found either in the client's Bin folder or in
			// the system directory.
			Func<string, bool> exists = (name) => File.Exists(Path.Combine(Engine.Client, "Bin", name)) || File.Exists(Path.Combine(Environment.SystemDirectory, name));
			var missing = MissingRuntimeFiles(exists);
			// Every missing name other than the DirectX library is a C++ runtime file, so any one
			// of them selects the C++ hint.
			bool vcMissing = missing.Any((name) => name != "d3dx9_43.dll");
			bool dxMissing = missing.Contains("d3dx9_43.dll");
			if (!vcMissing && !dxMissing) return true;
			var result = MessageBox.Show("Der Client ist installiert. Zum Spielstart fehlen noch:\n\n" + (vcMissing ? "Microsoft Visual C++ x64\n" : "") + (dxMissing ? "DirectX-Laufzeit (Juni 2010)\n" : "") + "\nOffizielle Microsoft-Downloadseiten öffnen? Nach der Installation erneut auf SPIEL STARTEN klicken.", "Eltelin · Voraussetzungen", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
			if (result == DialogResult.Yes)
			{
				if (vcMissing) Process.Start(new ProcessStartInfo("https://learn.microsoft.com/de-de/cpp/windows/latest-supported-vc-redist") { UseShellExecute = true });
				if (dxMissing) Process.Start(new ProcessStartInfo("https://www.microsoft.com/en-us/download/details.aspx?id=35") { UseShellExecute = true });
			}
			// Returns false whether or not the user opened the download pages, so the caller does
			// not start the game and the user must try again after installing.
			return false;
		}
		public static void PrepareNewBaseInstallation()
		{
			InstalledVersion.Invalidate(Engine.State);
		}
		public static string BaseVersionPath() { return Path.Combine(Engine.State, "bootstrap-version.json"); }
		public static void CheckBaseVersion(long version)
		{
			string path = BaseVersionPath();
			// Only a version lower than the recorded one is rejected: with 5 recorded, a manifest
			// version of 4 throws while 5 or 6 passes. Without a recorded file, any version is
			// accepted.
			if (File.Exists(path) && version < Engine.Json.Deserialize<long>(File.ReadAllText(path))) throw new Exception("Veraltetes Client-Grundpaket.");
		}
		public static void RememberBaseVersion(long version) { Engine.Save(BaseVersionPath(), version); }
		public static Uri Secure(string address)
		{
			Uri url;
			// Accepts only absolute HTTPS addresses without user info or a fragment; anything
			// else, including unparsable text, throws.
			if (!Uri.TryCreate(address, UriKind.Absolute, out url) || url.Scheme != Uri.UriSchemeHttps || !String.IsNullOrEmpty(url.UserInfo) || !String.IsNullOrEmpty(url.Fragment)) throw new Exception("Clientdownload benötigt eine gültige HTTPS-Adresse.");
			return url;
		}
		public static FullClient Verify(byte[] raw, byte[] signature, string key)
		{
			using (var rs = new System.Security.Cryptography.RSACryptoServiceProvider())
			{
				// Keeps the imported public key from being stored in a key container.
				rs.PersistKeyInCsp = false;
				rs.FromXmlString(key);
				// The signature is checked over the raw bytes before any JSON parsing, so unsigned
				// content is never deserialized.
				if (!rs.VerifyData(raw, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"), signature)) throw new Exception("Ungültige Client-Signatur.");
			}
			FullClient result = Engine.Json.Deserialize<FullClient>(Encoding.UTF8.GetString(raw));
			// Caps: archive at most 20 GiB, unpacked content at most 30 GiB, 1 to 100000 files,
			// and a 64-character hex hash.
			if (result == null || result.Version < 1 || result.Size < 1 || result.Size > 21474836480L || result.UnpackedSize < 1 || result.UnpackedSize > 32212254720L || result.FileCount < 1 || result.FileCount > 100000 || result.Sha256 == null || !System.Text.RegularExpressions.Regex.IsMatch(result.Sha256, "^[a-fA-F0-9]{64}$") || String.IsNullOrWhiteSpace(result.Url)) throw new Exception("Ungültiges Clientpaket.");
			return result;
		}
		internal static async System.Threading.Tasks.Task Fetch(System.Net.Http.HttpClient http, Uri url, string path, long limit, Action<string, int> report)
		{
			// Reading only the headers lets the declared size be checked before the body is
			// streamed.
			using (var response = await http.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead))
			{
				response.EnsureSuccessStatusCode();
				// A missing Content-Length makes this comparison false, so the running total below
				// is the check that always applies.
				if (response.Content.Headers.ContentLength > limit) throw new Exception("Download größer als angekündigt.");
				using (var source = await response.Content.ReadAsStreamAsync())
				using (var target = File.Create(path))
				{
					byte[] buffer = new byte[1 << 20];
					long total = 0; int read;
					while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
					{
						total += read;
						if (total > limit) throw new Exception("Download-Limit überschritten.");
						await target.WriteAsync(buffer, 0, read);
						// Progress runs from 5 to 65; for example, half the limit downloaded gives
						// 5 + 30 = 35.
						if (report != null) report("Client herunterladen · " + (total / (1 << 20)) + " MB", 5 + (int)(60 * total / limit));
					}
				}
			}
		}
		public static void Extract(string archive, string destination, FullClient meta)
		{
			Extract(archive, destination, meta, null);
		}

		public static void Extract(string archive, string destination, FullClient meta, Action<Entry> verified)
		{
			// Engine.Client is set to the full staging path during extraction and restored in
			// finally, even when extraction throws.
			string original = Engine.Client;
			Engine.Client = Path.GetFullPath(destination);
			try
			{
				Engine.SafeRoot();
				// The staging folder must be new, so leftovers from an earlier run are never mixed
				// in.
				if (Directory.Exists(destination)) throw new Exception("Installationsstaging existiert bereits.");
				using (var zip = System.IO.Compression.ZipFile.OpenRead(archive))
				{
					var unique = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
					long total = 0; int count = 0;
					// The first pass validates every entry before anything is written, so a bad
					// archive leaves no files behind.
					foreach (var e in zip.Entries)
					{
						string entryName = e.FullName;
						bool directoryEntry = entryName.EndsWith("/");
						// Directory entries end in a slash, so a suffix gives Engine.Target a file
						// name to check.
						Engine.Target(directoryEntry ? entryName + ".directory" : entryName);
						int type = (e.ExternalAttributes >> 16) & 61440;
						// Entries whose type field in the high 16 attribute bits matches the link
						// value, or which have bit 0x400 set, are rejected as links.
						if (type == 40960 || (e.ExternalAttributes & 0x400) != 0) throw new Exception("Verknüpfung im Clientarchiv.");
						if (!directoryEntry)
						{
							// Duplicate names are compared ignoring case, matching how Windows
							// paths collide.
							if (!unique.Add(entryName)) throw new Exception("Doppelter Archivpfad.");
							// Sizes come from the archive's declared lengths; checked arithmetic
							// turns an overflow into an exception. Directory entries are not
							// counted.
							total = checked(total + e.Length); count++;
							if (total > meta.UnpackedSize || count > meta.FileCount) throw new Exception("Archivumfang überschritten.");
						}
					}
					// Totals must match the manifest exactly, and Bin/Nksp.exe, Bin/Engine.dll and
					// sl.dta must all be present.
					if (total != meta.UnpackedSize || count != meta.FileCount || !unique.Contains("Bin/Nksp.exe") || !unique.Contains("Bin/Engine.dll") || !unique.Contains("sl.dta")) throw new Exception("Clientarchiv unvollständig.");
					Directory.CreateDirectory(destination);
					foreach (var e in zip.Entries)
					{
						if (e.FullName.EndsWith("/")) continue;
						string target = Engine.Target(e.FullName); Directory.CreateDirectory(Path.GetDirectoryName(target));
						using (var source = e.Open())
						using (var file = File.Create(target))
						using (var sha = System.Security.Cryptography.SHA256.Create())
						{
							byte[] buffer = new byte[1 << 20]; long copied = 0; int read;
							while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
							{
								// Enforces the declared length while copying, since the first pass
								// relied only on header values.
								copied += read; if (copied > e.Length) throw new Exception("Archivdatei zu groß.");
								sha.TransformBlock(buffer, 0, read, buffer, 0);
								file.Write(buffer, 0, read);
							}
							if (copied != e.Length) throw new Exception("Archivdatei unvollständig.");
							sha.TransformFinalBlock(new byte[0], 0, 0);
							// Hands each written file's name, size and lowercase hex SHA-256 to
							// the caller.
							if (verified != null) verified(new Entry
							{
								Path = e.FullName,
								Size = copied,
								Sha256 = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant()
							});
						}
					}
				}
			}
			finally { Engine.Client = original; }
		}
		public static async System.Threading.Tasks.Task Install(Settings settings, Action<string, int> report)
		{
			if (String.IsNullOrWhiteSpace(settings.BootstrapUrl)) throw new Exception("Der Clientdownload ist vorbereitet, aber noch nicht freigeschaltet. Bitte später erneut starten.");
			if (String.IsNullOrWhiteSpace(settings.ManifestUrl)) throw new Exception("Die Adresse für Folgeupdates fehlt.");
			Engine.SafeRoot();
			Engine.EnsureStopped();
			// An existing client path, whether a file or a folder, is never overwritten;
			// installation only targets an empty location.
			if (Directory.Exists(Engine.Client) || File.Exists(Engine.Client)) throw new Exception("Der Zielordner enthält eine unvollständige Installation. Vorhandene Dateien werden nicht überschrieben: " + Engine.Client);
			Uri url = Secure(settings.BootstrapUrl); string temp = Path.Combine(Engine.State, "bootstrap-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp); string staging = null;
			try
			{
				// Redirects are disabled, so every request stays on an address that passed Secure.
				using (var handler = new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false })
				using (var http = new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromHours(6) })
				{
					var extracted = new System.Collections.Generic.List<Entry>();
					string manifestPath = Path.Combine(temp, "manifest.json");
					string signaturePath = manifestPath + ".sig";
					await Fetch(http, url, manifestPath, 65536, null);
					// The signature sits at the manifest address plus .sig and holds base64 text.
					await Fetch(http, Secure(url.AbsoluteUri + ".sig"), signaturePath, 8192, null);
					var meta = Verify(File.ReadAllBytes(manifestPath), Convert.FromBase64String(File.ReadAllText(signaturePath)), Engine.PublicKey());
					CheckBaseVersion(meta.Version);
					string clientParent = Path.GetDirectoryName(Engine.Client); Directory.CreateDirectory(clientParent);
					long clientFree = new DriveInfo(Path.GetPathRoot(clientParent)).AvailableFreeSpace, stateFree = new DriveInfo(Path.GetPathRoot(Engine.State)).AvailableFreeSpace;
					bool sameDrive = String.Equals(Path.GetPathRoot(clientParent), Path.GetPathRoot(Engine.State), StringComparison.OrdinalIgnoreCase);
					// Example: an unpacked size of 10 GiB and an archive of 4 GiB on the same
					// drive need 14 GiB plus 100 MiB free there, because the download and the
					// extracted copy coexist.
					if (clientFree < meta.UnpackedSize + (100L << 20) + (sameDrive ? meta.Size : 0) || stateFree < meta.Size + (100L << 20)) throw new Exception("Nicht genügend Platz für vollständigen Client und Download.");
					// The archive address is resolved relative to the manifest address and must
					// itself pass Secure.
					string archive = Path.Combine(temp, "client.zip"); await Fetch(http, Secure(new Uri(url, meta.Url).AbsoluteUri), archive, meta.Size, report);
					if (new FileInfo(archive).Length != meta.Size || !String.Equals(Engine.Hash(archive), meta.Sha256, StringComparison.OrdinalIgnoreCase)) throw new Exception("Clientdownload beschädigt.");
					// Unlike Fetch, Install calls report directly, so it must not be null.
					report("Clientdateien prüfen und installieren …", 70);
					// Staging sits beside the client folder so the final Directory.Move stays on
					// one volume, which Directory.Move requires.
					staging = Path.Combine(clientParent, ".install-" + Guid.NewGuid().ToString("N"));
					Extract(archive, staging, meta, extracted.Add);
					Engine.SafeRoot(); Engine.EnsureStopped();
					// Rechecked because extraction can take long and the target may have appeared
					// in the meantime.
					if (Directory.Exists(Engine.Client) || File.Exists(Engine.Client)) throw new Exception("Zielordner wurde während der Installation angelegt.");
					PrepareNewBaseInstallation();
					Directory.Move(staging, Engine.Client);
					// Cleared after the move so the finally block does not delete the installed
					// client.
					staging = null;
					var cache = new VerificationCache(Engine.State, Engine.Client);
					// Seeds the cache with the hashes computed during extraction, keyed to the
					// final paths.
					foreach (Entry entry in extracted) cache.Remember(entry, Engine.Target(entry.Path));
					cache.Save();
					// Recorded last, so a failure at any earlier step leaves the previous base
					// version in place.
					RememberBaseVersion(meta.Version);
					report("Client installiert · Folgeupdates prüfen …", 95);
				}
			}
			finally { if (staging != null && Directory.Exists(staging)) Directory.Delete(staging, true); if (Directory.Exists(temp)) Directory.Delete(temp, true); }
		}
	}
}
