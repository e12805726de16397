using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace Eltelin
{
	/// <summary>
	/// The launcher's settings, read from launcher.json beside the exe.
	/// </summary>
	public class Settings
	{
		public string BootstrapUrl { get; set; }
		public string ManifestUrl { get; set; }
		public bool InstallOnDesktop { get; set; }
		public string News { get; set; }
		public string NewsFeedUrl { get; set; }
		public string Homepage { get; set; }
		public string Discord { get; set; }
		public string Arguments { get; set; }
	}

	/// <summary>
	/// One client file: its path with forward slashes, its size and its lower-case SHA-256.
	/// </summary>
	public class Entry { public string Path { get; set; } public long Size { get; set; } public string Sha256 { get; set; } }

	/// <summary>
	/// The signed follow-up manifest: version, optional news text and every client file.
	/// </summary>
	public class UpdateManifest { public long Version { get; set; } public string News { get; set; } public Entry[] Files { get; set; } }

	/// <summary>
	/// Folders, settings, path checks and the follow-up update of the client.
	/// </summary>
	public static class Engine
	{
		public static string Base = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		public static string Client;
		public static string StateOverride;
		public static string State { get { return StateOverride ?? Path.Combine(Base, "LauncherState"); } }
		public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };

		public static string ResolveClient(Settings settings)
		{
			// A desktop install gets a fresh folder that Bootstrap.Install creates; otherwise the
			// launcher sits inside an existing client.
			return settings.InstallOnDesktop ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Eltelin") : Base;
		}
		public static Settings LoadSettings()
		{
			string path = Path.Combine(Base, "launcher.json");
			if (!File.Exists(path)) return new Settings();
			try { return Json.Deserialize<Settings>(File.ReadAllText(path)) ?? new Settings(); }
			catch (Exception e) { throw new Exception("launcher.json ist ungültig: " + e.Message); }
		}
		public static void Save(string path, object value)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, Json.Serialize(value));
		}
		public static void SafeRoot()
		{
			char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
			string full = String.IsNullOrWhiteSpace(Client) || !Path.IsPathRooted(Client) ? null : Path.GetFullPath(Client);
			// Only an absolute path passes, and never the root of a drive or file system.
			if (full == null || !String.Equals(full.TrimEnd(separators), Client.TrimEnd(separators), StringComparison.OrdinalIgnoreCase) || String.Equals(full.TrimEnd(separators), Path.GetPathRoot(full).TrimEnd(separators), StringComparison.OrdinalIgnoreCase)) throw new Exception("Unsicherer Clientordner: " + Client);
			// The part of the path that exists may hold no link, so no write is redirected.
			for (string part = full; part != null; part = Path.GetDirectoryName(part))
				if ((Directory.Exists(part) || File.Exists(part)) && (File.GetAttributes(part) & FileAttributes.ReparsePoint) != 0) throw new Exception("Verknüpfung im Clientpfad: " + part);
		}
		public static void EnsureStopped()
		{
			Process[] running = Process.GetProcessesByName("Nksp");
			foreach (Process process in running) process.Dispose();
			if (running.Length > 0) throw new Exception("Das Spiel läuft noch. Bitte zuerst beenden.");
		}
		public static string Target(string relative)
		{
			if (String.IsNullOrEmpty(relative) || relative.Contains("\\") || relative.Contains(":") || relative.Split('/').Contains("..") || Path.IsPathRooted(relative)) throw new Exception("Ungültiger Dateipfad: " + relative);
			string root = Path.GetFullPath(Client).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
			if (full.Length <= root.Length || !full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new Exception("Dateipfad außerhalb des Clients: " + relative);
			return full;
		}
		public static string Hash(string path)
		{
			using (var stream = File.OpenRead(path))
			using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
		}
		public static string PublicKey()
		{
			return "<RSAKeyValue><Modulus>3Vv5Ha6lR5oe2bXFVsGAWM1+PIeAi0OgGcqRIYM6CdFsKlnVkPMMN1L+QV7WesMhhegEbCnd9uV6nDDOXojJeq9zvqxIPKRsRciAMLCgssYWWg55WmYUeetU2Ct+dIXPr/fOLqlnBDfl5z+GqjmYcfygMDhzvFnS7hmOY7jLm6qyHZfPDO87eon13r+0xncHDHnnKrCcbY6jgRl3FZFuMj1kxbod7dbMpLJ3dZlYSE/Vb5rxOequA4lF4VGBw9mIVHr+fD/5vcI9E/u2QWRWZSldf0eHMXtw/Idu/WMH/3znUmbno70+Skb6XG4iMfwaW3BnwV9gW9sPDPXw2nTE8Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
		}
		public static string Update(Settings settings, Action<string, int> report, Action<string> news, bool full)
		{
			SafeRoot();
			if (!Directory.Exists(Client)) Bootstrap.Install(settings, report).GetAwaiter().GetResult();
			Uri url = Bootstrap.Secure(settings.ManifestUrl); string temp = Path.Combine(State, "update-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
			try
			{
				// Redirects are off so every request stays on the checked HTTPS address.
				using (var handler = new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false })
				using (var http = new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromHours(6) })
				{
					string manifestPath = Path.Combine(temp, "manifest.json");
					Bootstrap.Fetch(http, url, manifestPath, 16L << 20, null).GetAwaiter().GetResult();
					Bootstrap.Fetch(http, Bootstrap.Secure(url.AbsoluteUri + ".sig"), manifestPath + ".sig", 8192, null).GetAwaiter().GetResult();
					byte[] raw = File.ReadAllBytes(manifestPath);
					using (var rs = new System.Security.Cryptography.RSACryptoServiceProvider())
					{
						// The signature covers the raw bytes, so the JSON is parsed only after it verifies.
						rs.PersistKeyInCsp = false; rs.FromXmlString(PublicKey());
						if (!rs.VerifyData(raw, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(File.ReadAllText(manifestPath + ".sig")))) throw new Exception("Ungültige Update-Signatur.");
					}
					UpdateManifest manifest = Json.Deserialize<UpdateManifest>(Encoding.UTF8.GetString(raw));
					if (manifest == null || manifest.Version < 1 || manifest.Files == null) throw new Exception("Ungültiges Update-Manifest.");
					if (!String.IsNullOrEmpty(manifest.News)) news(manifest.News);
					// A remembered install of this exact manifest needs no file check.
					if (!full && InstalledVersion.Matches(InstalledVersion.Read(State, Client), manifest.Version, raw)) return "Client ist aktuell · Version " + manifest.Version;
					var cache = new VerificationCache(State, Client); int downloaded = 0;
					for (int i = 0; i < manifest.Files.Length; i++)
					{
						Entry entry = manifest.Files[i]; string target = Target(entry.Path);
						report((full ? "Vollständige Prüfung · " : "Dateien prüfen · ") + entry.Path, i * 100 / manifest.Files.Length);
						if (cache.Matches(entry, target, full)) continue;
						// A file is put in place only once its size and hash match the manifest.
						string file = Path.Combine(temp, "file");
						Bootstrap.Fetch(http, Bootstrap.Secure(new Uri(url, entry.Path).AbsoluteUri), file, entry.Size, null).GetAwaiter().GetResult();
						if (new FileInfo(file).Length != entry.Size || !String.Equals(Hash(file), entry.Sha256, StringComparison.OrdinalIgnoreCase)) throw new Exception("Update-Datei beschädigt: " + entry.Path);
						if (downloaded++ == 0) { EnsureStopped(); InstalledVersion.Invalidate(State); }
						Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(file, target, true); File.Delete(file);
						cache.Remember(entry, target);
					}
					cache.Save();
					InstalledVersion.Remember(State, Client, manifest.Version, raw);
					return "Client aktuell · Version " + manifest.Version + " · Dateien geladen: " + downloaded + ", geprüft: " + cache.Hashed + ", aus dem Cache: " + cache.Reused;
				}
			}
			finally { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
		}
	}
}
