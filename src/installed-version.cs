/*
 * Keeps an encrypted record of which version and manifest were last fully installed into a client
 * folder. The record is tied to the current Windows user through DPAPI. It is also bound to the
 * folder's full path and creation time, so a moved or recreated folder makes it unusable. Read
 * returns null on any problem, and Matches compares the record's version and manifest hash with
 * the current ones. Remember writes a new record and deletes the old one if writing fails.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Eltelin {
 public class InstalledVersionData {
  public int Schema{get;set;}public string Root{get;set;}public long RootCreatedTicks{get;set;}public long Version{get;set;}public string ManifestHash{get;set;}}
 public static class InstalledVersion {
  /// <summary>
  /// Unprotect only succeeds with the same entropy bytes that Protect used.
  /// </summary>
  static readonly byte[] Entropy=Encoding.UTF8.GetBytes("Eltelin.CompletedInstall.v1");
  public static string RecordPath(string state){return Path.Combine(state,"installed-version.dpapi");}
  /// <summary>
  /// Trailing separators are trimmed so "C:\Game\" and "C:\Game" produce the same stored root.
  /// </summary>
  static string Root(string client){return Path.GetFullPath(client).TrimEnd('\\','/');}
  /// <summary>
  /// Produces 64 lowercase hex characters, which is the length Read requires.
  /// </summary>
  public static string Digest(byte[] manifest){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(manifest)).Replace("-","").ToLowerInvariant();}
  public static InstalledVersionData Read(string state,string client){try{
   // A missing or oversized record, or a missing client folder, yields null before any decryption.
   string path=RecordPath(state);if(!File.Exists(path)||new FileInfo(path).Length>65536||!Directory.Exists(client))return null;
   byte[] json=ProtectedData.Unprotect(File.ReadAllBytes(path),Entropy,DataProtectionScope.CurrentUser);
   var data=Engine.Json.Deserialize<InstalledVersionData>(Encoding.UTF8.GetString(json));
   // The record is rejected unless it uses schema 1, has a positive version and a 64-character
   // hash, and its path and folder creation time match the folder as it is now.
   if(data==null||data.Schema!=1||data.Version<1||data.ManifestHash==null||data.ManifestHash.Length!=64||!String.Equals(data.Root,Root(client),StringComparison.OrdinalIgnoreCase)||data.RootCreatedTicks!=Directory.GetCreationTimeUtc(client).Ticks)return null;
   return data;}catch{return null;}}
  public static bool Matches(InstalledVersionData record,long version,byte[] manifest){return record!=null&&record.Version==version&&String.Equals(record.ManifestHash,Digest(manifest),StringComparison.Ordinal);}
  public static void Invalidate(string state){string path=RecordPath(state);if(File.Exists(path))File.Delete(path);}
  public static bool Remember(string state,string client,long version,byte[] manifest){try{
   Directory.CreateDirectory(state);if(!Directory.Exists(client))return false;
   var data=new InstalledVersionData{Schema=1,Root=Root(client),RootCreatedTicks=Directory.GetCreationTimeUtc(client).Ticks,Version=version,ManifestHash=Digest(manifest)};
   byte[] encrypted=ProtectedData.Protect(Encoding.UTF8.GetBytes(Engine.Json.Serialize(data)),Entropy,DataProtectionScope.CurrentUser);
   string path=RecordPath(state),temp=path+".new";File.WriteAllBytes(temp,encrypted);
   // File.Replace needs an existing target, so the first write moves the temp file into place
   // instead.
   if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);
   // After a failure, the old record is deleted so it cannot vouch for an install that may have
   // changed.
   return true;}catch{try{Invalidate(state);}catch{}return false;}}
 }
}
