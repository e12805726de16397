using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Eltelin;
using Xunit;

// The tests change Engine's static folders, so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
	public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));

	internal static string Temp()
	{
		string folder = Path.Combine(Path.GetTempPath(), "eltelin-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		return folder;
	}

	internal static void Write(string folder, string relative, string text)
	{
		string path = Path.Combine(folder, relative);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllText(path, text);
	}

	/// <summary>Serves one fixed response, as the portal would.</summary>
	public class Feed : HttpMessageHandler
	{
		public HttpContent Content;
		bool disposed;
		protected override void Dispose(bool disposing) { disposed = true; }
		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
		{
			if (disposed) throw new ObjectDisposedException(nameof(Feed));
			return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = Content });
		}
	}

	public const string News = "{\"version\":1,\"entries\":[{\"id\":\"a\",\"title\":\"Patch\",\"body\":\"Neu\",\"category\":\"News\",\"published_at\":\"2026-12-01T10:00:00Z\"},{\"id\":\"b\",\"title\":\"Fest\",\"body\":\"Heute\",\"category\":\"Event\",\"published_at\":\"2026-12-02T10:00:00Z\"}]}";

	[Fact]
	public async Task NewsFeedFillsBothTabs()
	{
		var portal = new Feed { Content = new StringContent(News) };
		NewsFeed feed = await LauncherNews.Fetch(null, CancellationToken.None, portal);
		Assert.Contains("Patch", LauncherNews.Render(feed, false));
		Assert.DoesNotContain("Fest", LauncherNews.Render(feed, false));
		Assert.Contains("Fest", LauncherNews.Render(feed, true));
		// The caller's handler stays usable after a fetch.
		portal.Content = new StringContent(News);
		Assert.Equal(2, (await LauncherNews.Fetch(null, CancellationToken.None, portal)).entries.Length);
	}

	[Fact]
	public void DisplaySizeIsReadAndSaved()
	{
		Engine.Base = Temp(); Engine.StateOverride = null;
		Write(Engine.Base, "Data/Etc/DisplaySize.txt", "1600 900 1");
		Write(Engine.Base, "Bin/Nksp.exe", "");
		using (var launcher = new Launcher(true))
		{
			launcher.Show();
			var resolution = launcher.Controls.OfType<ComboBox>().Single();
			var full = launcher.Controls.OfType<CheckBox>().Single(c => c.Text == "Vollbild");
			var save = launcher.Controls.OfType<Button>().Single(b => b.Text == "SPEICHERN");
			Assert.Equal("1600 x 900", resolution.SelectedItem);
			Assert.True(full.Checked);
			resolution.SelectedItem = "1280 x 720"; full.Checked = false;
			save.PerformClick();
			resolution.SelectedItem = "1024 x 768";
			save.PerformClick();
		}
		Assert.Equal("1024 768 0", File.ReadAllText(Path.Combine(Engine.Base, "Data/Etc/DisplaySize.txt")));
		Assert.Equal("1600 900 1", File.ReadAllText(Path.Combine(Engine.State, "DisplaySize-original.txt")));
	}

	[Fact]
	public void RuntimeCheckNamesMissingFiles()
	{
		Assert.Equal(new[] { "VCRUNTIME140_1.dll", "d3dx9_43.dll" }, Bootstrap.MissingRuntimeFiles(name => name.StartsWith("VCRUNTIME140.") || name.StartsWith("MSVCP")));
		Engine.Client = Temp();
		foreach (string name in Bootstrap.MissingRuntimeFiles(name => false)) Write(Engine.Client, "Bin/" + name, "");
		Assert.True(Bootstrap.CheckRuntimes());
	}

	internal static Process Portal(string folder, int version, int port)
	{
		var portal = Process.Start(new ProcessStartInfo("python3", String.Format("\"{0}/portal.py\" \"{1}\" \"{0}/news.json\" {2} {3}", Stubs, folder, version, port)) { UseShellExecute = false, RedirectStandardOutput = true });
		portal.StandardOutput.ReadLine();
		return portal;
	}

	internal static Settings PortalSettings(out int port)
	{
		var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
		port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
		return new Settings { BootstrapUrl = "https://localhost:" + port + "/bootstrap/manifest.json", ManifestUrl = "https://localhost:" + port + "/update/manifest.json" };
	}

	[Fact]
	public void UpdateInstallsChecksDownloadsAndRepairs()
	{
		int port; Settings settings = PortalSettings(out port);
		string published = Temp(); Engine.Client = Path.Combine(Temp(), "client"); Engine.StateOverride = Temp();
		foreach (string name in new[] { "Bin/Nksp.exe", "Bin/Engine.dll", "sl.dta", "Data/Etc/DisplaySize.txt" }) Write(published, name, name);
		string news = null; Action<string, int> report = (m, v) => { };
		Process portal = Portal(published, 1, port);
		try
		{
			Engine.Update(settings, report, text => news = text, false);
			Assert.Equal("Bin/Nksp.exe", File.ReadAllText(Path.Combine(Engine.Client, "Bin/Nksp.exe")));
			Assert.Equal(4, Directory.GetFiles(Engine.Client, "*", SearchOption.AllDirectories).Length);
			Assert.NotNull(news);
			Assert.StartsWith("Client ist aktuell", Engine.Update(settings, report, text => { }, false));
			portal.Kill(); portal.WaitForExit();
			Write(published, "sl.dta", "neue Daten");
			portal = Portal(published, 2, port);
			Assert.Contains("Version 2 · Dateien geladen: 1,", Engine.Update(settings, report, text => { }, false));
			Assert.Equal("neue Daten", File.ReadAllText(Path.Combine(Engine.Client, "sl.dta")));
			// Damaged in place with its old time, so only the full check finds it.
			string damaged = Path.Combine(Engine.Client, "Data/Etc/DisplaySize.txt"); DateTime written = File.GetLastWriteTimeUtc(damaged);
			File.WriteAllText(damaged, "Data/Etc/DisplaySizX.txt"); File.SetLastWriteTimeUtc(damaged, written);
			Assert.Contains("Dateien geladen: 1,", Engine.Update(settings, report, text => { }, true));
			Assert.Equal("Data/Etc/DisplaySize.txt", File.ReadAllText(Path.Combine(Engine.Client, "Data/Etc/DisplaySize.txt")));
		}
		finally { portal.Kill(); }
	}

	[Fact]
	public void UpdateRefusesBadSignatureAndBadFile()
	{
		int port; Settings settings = PortalSettings(out port);
		string published = Temp(); Engine.Client = Temp(); Engine.StateOverride = Temp();
		Write(published, "Bin/Engine.dll", "echt");
		Write(published, "sl.dta", "Daten");
		Write(published, "sl.dta.sig", Convert.ToBase64String(new byte[256]));
		Process portal = Portal(published, 1, port);
		try
		{
			Write(published, "Bin/Engine.dll", "fake");
			Assert.Equal("Update-Datei beschädigt: Bin/Engine.dll", Assert.Throws<Exception>(() => Engine.Update(settings, (m, v) => { }, text => { }, false)).Message);
			Assert.Empty(Directory.GetFileSystemEntries(Engine.Client));
			settings.ManifestUrl = "https://localhost:" + port + "/update/sl.dta";
			Assert.Equal("Ungültige Update-Signatur.", Assert.Throws<Exception>(() => Engine.Update(settings, (m, v) => { }, text => { }, false)).Message);
		}
		finally { portal.Kill(); }
	}
}
