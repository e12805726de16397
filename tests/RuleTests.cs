using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Eltelin;
using Xunit;
using static JobTests;

public class RuleTests
{
	const string Package = "{\"Version\":1,\"Size\":1,\"Sha256\":\"" + "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef" + "\",\"Url\":\"client.zip\",\"UnpackedSize\":1,\"FileCount\":1}";

	[Fact]
	public void VerifyAcceptsOnlySignedManifestsWithinCaps()
	{
		using (var rsa = new RSACryptoServiceProvider(1024))
		{
			Func<string, byte[]> sign = text => rsa.SignData(Encoding.UTF8.GetBytes(text), SHA256.Create());
			string key = rsa.ToXmlString(false), shortHash = Package.Replace("abcdef\"", "abcde\"");
			Assert.Equal(1, Bootstrap.Verify(Encoding.UTF8.GetBytes(Package), sign(Package), key).Version);
			Assert.Equal("Ungültige Client-Signatur.", Assert.Throws<Exception>(() => Bootstrap.Verify(Encoding.UTF8.GetBytes(Package), sign(shortHash), key)).Message);
			Assert.Equal("Ungültiges Clientpaket.", Assert.Throws<Exception>(() => Bootstrap.Verify(Encoding.UTF8.GetBytes(shortHash), sign(shortHash), key)).Message);
		}
	}

	[Fact]
	public void SecureRefusesAllButPlainHttps()
	{
		foreach (string address in new[] { "http://game-portal.example/a", "https://user:pass@game-portal.example/a", "https://game-portal.example/a#b" })
			Assert.Throws<Exception>(() => Bootstrap.Secure(address));
	}

	[Fact]
	public void BaseVersionMayNotGoBack()
	{
		Engine.StateOverride = Temp();
		Bootstrap.RememberBaseVersion(5);
		Bootstrap.CheckBaseVersion(5);
		Assert.Throws<Exception>(() => Bootstrap.CheckBaseVersion(4));
	}

	static string Zip(string[] names, int mode)
	{
		string path = Path.Combine(Temp(), "client.zip");
		using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
			foreach (string name in names)
			{
				ZipArchiveEntry entry = zip.CreateEntry(name);
				entry.ExternalAttributes = mode << 16;
				using (var writer = new StreamWriter(entry.Open())) writer.Write(name);
			}
		return path;
	}

	static FullClient Meta(string[] names) { return new FullClient { UnpackedSize = names.Sum(name => name.Length), FileCount = names.Length }; }

	[Fact]
	public void ExtractUnpacksAndHashesOnceIntoANewFolder()
	{
		string[] names = { "Bin/Nksp.exe", "Bin/Engine.dll", "sl.dta" };
		string archive = Zip(names, 0x81A4), destination = Path.Combine(Temp(), "client");
		var entries = new List<Entry>();
		Bootstrap.Extract(archive, destination, Meta(names), entries.Add);
		Assert.Equal(names, entries.Select(e => e.Path));
		Assert.All(entries, e => Assert.Equal(Engine.Hash(Path.Combine(destination, e.Path)), e.Sha256));
		Assert.Throws<Exception>(() => Bootstrap.Extract(archive, destination, Meta(names)));
	}

	[Theory]
	[InlineData("Bin/Nksp.exe|Bin/Engine.dll|sl.dta|../evil", 0x81A4, 0, "Ungültiger Dateipfad")]
	[InlineData("Bin/Nksp.exe|Bin/Engine.dll|sl.dta|sl.dta", 0x81A4, 0, "Doppelter Archivpfad")]
	[InlineData("Bin/Nksp.exe|Bin/Engine.dll|sl.dta|Bin/link", 0xA1FF, 0, "Verknüpfung")]
	[InlineData("Bin/Nksp.exe|Bin/Engine.dll|game.dta", 0x81A4, 0, "Clientarchiv unvollständig")]
	[InlineData("Bin/Nksp.exe|Bin/Engine.dll|sl.dta", 0x81A4, 1, "Clientarchiv unvollständig")]
	public void ExtractRefusesBadArchivesAndLeavesNoFolder(string names, int mode, int extraFiles, string refusal)
	{
		string[] list = names.Split('|');
		string destination = Path.Combine(Temp(), "client");
		FullClient meta = Meta(list); meta.FileCount += extraFiles;
		Assert.StartsWith(refusal, Assert.Throws<Exception>(() => Bootstrap.Extract(Zip(list, mode), destination, meta)).Message);
		Assert.False(Directory.Exists(destination));
	}

	[Fact]
	public void TargetStaysInsideTheClient()
	{
		Engine.Client = Temp();
		Assert.Equal(Path.Combine(Engine.Client, "Bin", "Nksp.exe"), Engine.Target("Bin/Nksp.exe"));
		foreach (string path in new[] { "", "/etc/passwd", "C:x", "Bin\\x", "../x", "Bin/../../x" })
			Assert.Throws<Exception>(() => Engine.Target(path));
		Engine.Client = Path.GetPathRoot(Engine.Client);
		Assert.Throws<Exception>(() => Engine.SafeRoot());
	}

	[Fact]
	public void NewsAddressIsOnlyThePortalScript()
	{
		Assert.Equal(LauncherNews.DefaultUrl, LauncherNews.Address(null).AbsoluteUri);
		foreach (string address in new[] { "https://evil.example/launcher-news.php", "https://game-portal.example:444/launcher-news.php", "https://game-portal.example/news.php", "https://game-portal.example/launcher-news.php?a=1" })
			Assert.Throws<Exception>(() => LauncherNews.Address(address));
	}

	static string Item(string category, string date) { return "{\"id\":\"" + date + "\",\"title\":\"" + date + "\",\"body\":\"\",\"category\":\"" + category + "\",\"published_at\":\"" + date + "\"}"; }

	static byte[] FeedOf(params string[] items) { return Encoding.UTF8.GetBytes("{\"version\":1,\"entries\":[" + String.Join(",", items) + "]}"); }

	[Fact]
	public void ParseRefusesBadFeeds()
	{
		Assert.Throws<Exception>(() => LauncherNews.Parse(new byte[LauncherNews.MaximumBytes + 1]));
		Assert.Throws<Exception>(() => LauncherNews.Parse(Encoding.UTF8.GetBytes(News.Replace("\"version\":1", "\"version\":2"))));
		Assert.Throws<Exception>(() => LauncherNews.Parse(FeedOf(Enumerable.Repeat(Item("News", "2026-01-01"), 13).ToArray())));
		Assert.Throws<Exception>(() => LauncherNews.Parse(FeedOf(Item("News", ""))));
	}

	[Fact]
	public void RenderSplitsEventsNewestFirst()
	{
		NewsFeed feed = LauncherNews.Parse(FeedOf(Item("Event", "2026-01-01"), Item("News", "2026-01-02"), Item("Events", "2026-01-03")));
		string events = LauncherNews.Render(feed, true);
		Assert.True(events.IndexOf("2026-01-03") < events.IndexOf("2026-01-01"));
		Assert.DoesNotContain("2026-01-02", events);
		feed = LauncherNews.Parse(FeedOf());
		Assert.StartsWith("Aktuell sind keine Events", LauncherNews.Render(feed, true));
		Assert.StartsWith("Aktuell sind keine News", LauncherNews.Render(feed, false));
	}

	class Unsized : HttpContent
	{
		protected override Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext context) { return stream.WriteAsync(new byte[LauncherNews.MaximumBytes + 1], 0, LauncherNews.MaximumBytes + 1); }
		protected override bool TryComputeLength(out long length) { length = 0; return false; }
	}

	[Fact]
	public async Task FetchRefusesALargeBodyWithoutLength()
	{
		Exception refused = await Assert.ThrowsAsync<Exception>(() => LauncherNews.Fetch(null, CancellationToken.None, new JobTests.Feed { Content = new Unsized() }));
		Assert.Equal("Newsdatei zu groß.", refused.Message);
	}

	[Fact]
	public void InstalledVersionMatchesOnlyItsFolderVersionAndManifest()
	{
		string state = Temp(), client = Path.Combine(Temp(), "client");
		byte[] manifest = Encoding.UTF8.GetBytes("{}");
		Directory.CreateDirectory(client);
		Assert.True(InstalledVersion.Remember(state, client, 3, manifest));
		InstalledVersionData record = InstalledVersion.Read(state, client);
		Assert.True(InstalledVersion.Matches(record, 3, manifest));
		Assert.False(InstalledVersion.Matches(record, 4, manifest));
		Assert.False(InstalledVersion.Matches(record, 3, Encoding.UTF8.GetBytes("{ }")));
		Directory.Delete(client); Directory.CreateDirectory(client);
		Assert.Null(InstalledVersion.Read(state, client));
	}

	[Fact]
	public void VerificationCacheReusesOnlyCheckedDataFiles()
	{
		string state = Temp(); Engine.Client = Temp();
		Entry[] entries = new[] { "sl.dta", "Bin/a.txt", "Data/a.dll", "Data/a.exe" }.Select(path => { Write(Engine.Client, path, "x"); return new Entry { Path = path, Size = 1, Sha256 = Engine.Hash(Engine.Target(path)) }; }).ToArray();
		var cache = new VerificationCache(state, Engine.Client);
		Assert.All(entries, e => Assert.True(cache.Matches(e, Engine.Target(e.Path), false)));
		cache.Save();
		cache = new VerificationCache(state, Engine.Client);
		Assert.All(entries, e => Assert.True(cache.Matches(e, Engine.Target(e.Path), false)));
		Assert.Equal(1, cache.Reused); Assert.Equal(3, cache.Hashed);
		Write(Engine.Client, "sl.dta", "y");
		Assert.False(new VerificationCache(state, Engine.Client).Matches(entries[0], Engine.Target("sl.dta"), false));
	}
}
