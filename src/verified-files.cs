/*
 * Caches per-file hash checks so unchanged files need not be hashed again on every run. Entries
 * are keyed by manifest path, ignoring case, and saved encrypted with DPAPI for the current user
 * under the state folder. Matches decides whether a file on disk fits a manifest entry: it reuses
 * a recent cached result when the file's metadata is unchanged and hashes the file otherwise.
 * Hashed and Reused count these two outcomes. Save must be called to keep any changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Eltelin {
public class CachedFile {
 public string Sha256{get;set;}
 public long Size{get;set;}
 public long WriteTicks{get;set;}
 public long CreatedTicks{get;set;}
 public long CheckedTicks{get;set;}
}
public class CacheData {
 public string Root{get;set;}
 public Dictionary<string,CachedFile> Files{get;set;}
}
public class VerificationCache {
 CacheData data;
 string path;
 public int Hashed;
 public int Reused;
 public VerificationCache(string state,string root){
  path=Path.Combine(state,"verified-files.dpapi");
  // The cache starts empty and only takes loaded entries when the stored root equals this root.
  data=new CacheData();data.Root=Path.GetFullPath(root);data.Files=new Dictionary<string,CachedFile>(StringComparer.OrdinalIgnoreCase);
  try{
   if(File.Exists(path)&&new FileInfo(path).Length<32L*1024*1024){
    byte[] encrypted=File.ReadAllBytes(path);
    CacheData loaded=Engine.Json.Deserialize<CacheData>(Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted,null,DataProtectionScope.CurrentUser)));
    if(loaded!=null&&loaded.Files!=null&&String.Equals(loaded.Root,data.Root,StringComparison.OrdinalIgnoreCase))data.Files=new Dictionary<string,CachedFile>(loaded.Files,StringComparer.OrdinalIgnoreCase);
   }
  }catch(Exception){}
 }
 public bool Matches(Entry entry,string target,bool full){
  if(!File.Exists(target))return false;FileInfo info=new FileInfo(target);if(info.Length!=entry.Size)return false;
  CachedFile old;
  // Paths under Bin/ and any .exe or .dll are never taken from the cache in this method.
  bool mutable=entry.Path.StartsWith("Bin/",StringComparison.OrdinalIgnoreCase)||entry.Path.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)||entry.Path.EndsWith(".dll",StringComparison.OrdinalIgnoreCase);
  // Reuse needs the same expected hash, size, write time and creation time, and a check time that
  // is not in the future and less than 7 days old. For example, a file checked 6 days ago is
  // reused, while one checked 8 days ago is hashed again.
  if(!full&&!mutable&&data.Files.TryGetValue(entry.Path,out old)&&old.Sha256==entry.Sha256&&old.Size==info.Length&&old.WriteTicks==info.LastWriteTimeUtc.Ticks&&old.CreatedTicks==info.CreationTimeUtc.Ticks&&old.CheckedTicks<=DateTime.UtcNow.Ticks&&DateTime.UtcNow.Ticks-old.CheckedTicks<TimeSpan.FromDays(7).Ticks){Reused++;return true;}
  // Metadata is compared before and after hashing, and a change during the hash throws instead of
  // returning a result.
  string actual=Engine.Hash(target);Hashed++;FileInfo after=new FileInfo(target);if(after.Length!=info.Length||after.LastWriteTimeUtc!=info.LastWriteTimeUtc||after.CreationTimeUtc!=info.CreationTimeUtc)throw new IOException("Datei während der Prüfung verändert: "+entry.Path);
  // A hash mismatch drops the cached entry, so a later call cannot reuse it.
  if(!String.Equals(actual,entry.Sha256,StringComparison.OrdinalIgnoreCase)){data.Files.Remove(entry.Path);return false;}
  Remember(entry,target);return true;
 }
 /// <summary>
 /// This stores the entry's expected hash with the file's current metadata; it does not hash the
 /// file itself.
 /// </summary>
 public void Remember(Entry entry,string target){FileInfo info=new FileInfo(target);data.Files[entry.Path]=new CachedFile{Sha256=entry.Sha256,Size=info.Length,WriteTicks=info.LastWriteTimeUtc.Ticks,CreatedTicks=info.CreationTimeUtc.Ticks,CheckedTicks=DateTime.UtcNow.Ticks};}
 /// <summary>
 /// The file is written to a temp file first, then swapped into place with Replace, or with Move on
 /// the first save.
 /// </summary>
 public void Save(){Directory.CreateDirectory(Path.GetDirectoryName(path));byte[] encrypted=ProtectedData.Protect(Encoding.UTF8.GetBytes(Engine.Json.Serialize(data)),null,DataProtectionScope.CurrentUser);string temp=path+".new";File.WriteAllBytes(temp,encrypted);if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}
}
}
