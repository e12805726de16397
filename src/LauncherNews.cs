/*
 * Fetches, checks and formats the launcher's news feed. Fetch first checks the address with
 * Address, then downloads the body under a size cap and an 8-second timeout. It hands the bytes to
 * Parse, which turns the JSON into a NewsFeed and checks every entry's fields. Render then splits
 * the checked feed into events or news with IsEvent, sorts entries newest first and builds one
 * display string. Render re-parses published_at without checking it, so it expects a feed that has
 * already passed Parse.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Eltelin {
public static class LauncherNews {
 public const string DefaultUrl="https://www.game-portal.example/launcher-news.php";
 public const int MaximumBytes=64*1024;
 public static Uri Address(string address){
  Uri result;
  string value=String.IsNullOrWhiteSpace(address)?DefaultUrl:address;
  // A blank address falls back to DefaultUrl. Any other address must use https on the default
  // port, have no user info, query or fragment, use one of the two accepted host names, and use
  // exactly the expected path, or the call throws.
  if(!Uri.TryCreate(value,UriKind.Absolute,out result)||result.Scheme!="https"||!result.IsDefaultPort||!String.IsNullOrEmpty(result.UserInfo)||!String.IsNullOrEmpty(result.Query)||!String.IsNullOrEmpty(result.Fragment)||(result.Host!="www.game-portal.example"&&result.Host!="game-portal.example")||result.AbsolutePath!="/launcher-news.php")throw new Exception("Ungültige Newsadresse.");
  return result;
 }
 public static NewsFeed Parse(byte[] raw){
  // A null array is rejected with the same exception as one over 64 KiB, so an empty download
  // never reaches the serializer.
  if(raw==null||raw.Length>MaximumBytes)throw new Exception("Newsdatei zu groß.");
  JavaScriptSerializer serializer=new JavaScriptSerializer();
  serializer.MaxJsonLength=MaximumBytes;serializer.RecursionLimit=8;
  // The strict UTF8Encoding throws on invalid byte sequences and does not replace them with
  // substitute characters.
  NewsFeed feed=serializer.Deserialize<NewsFeed>(new UTF8Encoding(false,true).GetString(raw));
  // Only feed version 1 with an entries array of 0 to 12 items is accepted; an empty array passes
  // and Render shows its placeholder text.
  if(feed==null||feed.version!=1||feed.entries==null||feed.entries.Length>12)throw new Exception("Ungültiges Newsformat.");
  foreach(NewsItem item in feed.entries){DateTimeOffset published;
   // published_at is parsed here with the same culture that Render later uses, so Render's
   // DateTimeOffset.Parse calls only ever see dates that have already parsed once.
   if(item==null||String.IsNullOrWhiteSpace(item.id)||item.id.Length>80||String.IsNullOrWhiteSpace(item.title)||item.title.Length>180||item.body==null||item.body.Length>2000||item.category==null||item.category.Length>40||!DateTimeOffset.TryParse(item.published_at,CultureInfo.InvariantCulture,DateTimeStyles.None,out published)) throw new Exception("Ungültiger Newseintrag.");
  }return feed;
 }
 public static bool IsEvent(NewsItem entry){return String.Equals(entry.category,"Event",StringComparison.OrdinalIgnoreCase)||String.Equals(entry.category,"Events",StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// Category matching ignores case. "Event" and "events" both count as events, and every other
 /// category, such as "Update", goes to the news list.
 /// </summary>
 public static string Render(NewsFeed feed,bool events){NewsItem[] selected=feed.entries.Where(e=>IsEvent(e)==events).OrderByDescending(e=>DateTimeOffset.Parse(e.published_at,CultureInfo.InvariantCulture)).ToArray();
  if(selected.Length==0)return events?"Aktuell sind keine Events angekündigt.\r\n\r\nNeue Termine findest du hier, sobald sie veröffentlicht wurden.":"Aktuell sind keine News veröffentlicht.";
  // Newlines in the body are first reduced to \n and then expanded. For example, "a\r\nb" and
  // "a\nb" both become "a\r\nb" instead of getting a doubled \r.
  return String.Join("\r\n\r\n────────────────────\r\n\r\n",selected.Select(e=>DateTimeOffset.Parse(e.published_at,CultureInfo.InvariantCulture).ToLocalTime().ToString("dd.MM.yyyy")+" · "+e.category+"\r\n"+e.title+"\r\n\r\n"+e.body.Replace("\r\n","\n").Replace("\n","\r\n")));
 }
 public static async Task<NewsFeed> Fetch(string address,CancellationToken cancellation,HttpMessageHandler transport=null){Uri uri=Address(address);
  using(CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation)){
   // The linked source cancels when either the caller's token fires or 8 seconds pass. Its token
   // covers both the headers and every body read.
   timeout.CancelAfter(TimeSpan.FromSeconds(8));
   // Redirects are disabled only on the handler created here; a caller-supplied handler keeps its
   // own settings and is not disposed.
   HttpClientHandler ownedTransport=null;if(transport==null){ownedTransport=new HttpClientHandler();ownedTransport.AllowAutoRedirect=false;transport=ownedTransport;}
   // The second argument makes HttpClient dispose the handler only when it was created here.
   using(HttpClient client=new HttpClient(transport,ownedTransport!=null)){
    using(HttpResponseMessage response=await client.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,timeout.Token)){
     response.EnsureSuccessStatusCode();long? length=response.Content.Headers.ContentLength;
     if(length>MaximumBytes&&length.HasValue)throw new Exception("Newsdatei zu groß.");
     using(Stream stream=await response.Content.ReadAsStreamAsync()){
      using(MemoryStream output=new MemoryStream()){
       byte[] buffer=new byte[4096];int read;
       while((read=await stream.ReadAsync(buffer,0,buffer.Length,timeout.Token))>0){if(output.Length+read>MaximumBytes)throw new Exception("Newsdatei zu groß.");
        output.Write(buffer,0,read);
       }return Parse(output.ToArray());
}}}}}}
}
}
