/*
 * Brings a local install folder up to date from a signed manifest on an update server. Run takes
 * an exclusive lock file in the root and downloads the manifest and its signature through
 * DownloadMetadata. It checks the RSA signature before Parse reads any entry, then hashes local
 * files to find the ones that differ. Changed files are downloaded by hash into a fresh staging
 * folder and checked for size and hash, and only then does Apply move them into place. Resolve
 * vets every relative path before it is used, and progress goes to the report callback as a
 * percentage from 0 to 100.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
namespace Dorteto {
 static class Updater {
  /// <summary>
  /// The base address must end with a slash, because file names such as "manifest.txt" are appended
  /// to it directly.
  /// </summary>
  static readonly string Origin=Environment.GetEnvironmentVariable("DORTETO_UPDATES")??"https://game-updates.example/updates/";
  static readonly HttpClient Http=CreateHttp();
  static HttpClient CreateHttp(){
   // This sets TLS 1.2 for the whole process, once, when the static client is first created.
   System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
   // Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode instead of fetching
   // from another host.
   var client=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false});
   client.Timeout=TimeSpan.FromMinutes(10);
   return client;
  }
  /// <summary>
  /// Rejects empty input, backslashes, empty segments (so "a//b" or a leading slash fails), "." and
  /// ".." segments, segments ending in a dot or space, invalid file name characters and device
  /// names such as "nul.dat". It then walks from the full path up through every ancestor and fails
  /// if any existing one is a reparse point.
  /// </summary>
  public static string Resolve(string root,string relative){
   if(string.IsNullOrEmpty(relative) || relative.Contains("\\") || relative.Split('/').Any(s=>s.Length==0||s=="."||s==".."||s.EndsWith(".")||s.EndsWith(" ")||s.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Regex.IsMatch(s,"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)",RegexOptions.IgnoreCase)))throw new IOException("Invalid update path.");
   var path=Core.SafePath(root,relative);
   // GetDirectoryName returns null once the drive root is passed, which ends the walk.
   for(var current=path;current!=null;current=Path.GetDirectoryName(current)){
    if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked folders are not supported for updates.");
   }
   return path;
  }
  public static List<UpdateFile> Parse(byte[] bytes,string root){
   // The decoder is built to throw on invalid UTF-8, so a malformed manifest fails here rather
   // than being read loosely.
   var text=new UTF8Encoding(false,true).GetString(bytes);
   var lines=text.Split('\n').Select(l=>l.TrimEnd('\r')).ToArray();
   // The first line must match the header exactly. The second line is free text of at most 80
   // characters and is not otherwise read, so entries start at the third line.
   if(lines.Length<3||lines[0]!="DORTETO-UPDATES-1"||lines[1].Length>80)throw new IOException("Invalid update manifest.");
   var files=new List<UpdateFile>();var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
   // Duplicates are compared case-insensitively to match Windows paths. Each file may be up to 2
   // GiB, the manifest up to 8 GiB in total and 30000 entries; launcher, config and ".dorteto"
   // paths are never overwritten.
   foreach(var line in lines.Skip(2)){if(line=="")continue;var p=line.Split('\t');if(p.Length!=3||!Regex.IsMatch(p[0],"^[a-f0-9]{64}$")||!long.TryParse(p[1],out long size)||size<0||size>2147483648L)throw new IOException("Invalid update entry.");Resolve(root,p[2]);if(!seen.Add(p[2])||p[2].StartsWith(".dorteto",StringComparison.OrdinalIgnoreCase)||new[]{"main.exe","DORTETO.exe","DORTETO Launcher.exe","config.ini","MuEng.ini","MuEngTest.ini"}.Contains(p[2],StringComparer.OrdinalIgnoreCase))throw new IOException("Reserved or duplicate update path.");total+=size;if(total>8589934592L||files.Count>=30000)throw new IOException("Update exceeds size limit.");files.Add(new UpdateFile{Hash=p[0],Size=size,Path=p[2]});}
   if(files.Count==0)throw new IOException("Empty update manifest.");return files;
  }
  /// <summary>
  /// The public key comes from an embedded resource and is not persisted to a key container. The
  /// call checks a PKCS#1 signature over the manifest's SHA-256 digest and throws before Parse or
  /// any file work runs.
  /// </summary>
  static void VerifySignature(byte[] manifest,byte[] signature){using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;using(var stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("update-public.xml"))using(var reader=new StreamReader(stream))rsa.FromXmlString(reader.ReadToEnd());if(!rsa.VerifyData(manifest,CryptoConfig.MapNameToOID("SHA256"),signature))throw new IOException("Update signature is invalid. No files were changed.");}}
  /// <summary>
  /// The 45-second token covers both the headers and the body. The size check runs before each
  /// write, so a body of exactly limit bytes is accepted. Cancellation is turned into an
  /// IOException with a user-facing message.
  /// </summary>
  static async Task<byte[]> DownloadMetadata(string url,int limit){using(var cts=new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(45))){try{using(var response=await Http.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,cts.Token)){response.EnsureSuccessStatusCode();using(var stream=await response.Content.ReadAsStreamAsync())using(var ms=new MemoryStream()){var buf=new byte[32768];int n;while((n=await stream.ReadAsync(buf,0,buf.Length,cts.Token))>0){if(ms.Length+n>limit)throw new IOException("Update metadata too large.");ms.Write(buf,0,n);}return ms.ToArray();}}}catch(OperationCanceledException){throw new IOException("The update server did not respond within 45 seconds. Check your connection and click UPDATE / REPAIR.");}}}
  /// <summary>
  /// Files are applied in manifest order. An existing target is swapped with its staged copy and
  /// the previous version is kept under stage/old, while a new target is simply moved in. On any
  /// failure the files already applied are undone in reverse: the backup is copied back, or the
  /// newly added file is deleted, and the exception is rethrown.
  /// </summary>
  public static void Apply(string root,string stage,List<UpdateFile> files){var applied=new List<UpdateFile>();try{foreach(var f in files){var target=Resolve(root,f.Path);var temp=Resolve(stage,"new/"+f.Path);var old=Resolve(stage,"old/"+f.Path);Directory.CreateDirectory(Path.GetDirectoryName(target));Directory.CreateDirectory(Path.GetDirectoryName(old));if(File.Exists(target))File.Replace(temp,target,old);else File.Move(temp,target);applied.Add(f);}}catch{foreach(var f in applied.AsEnumerable().Reverse()){var target=Resolve(root,f.Path);var old=Resolve(stage,"old/"+f.Path);if(File.Exists(old))File.Copy(old,target,true);else File.Delete(target);}throw;}}
  /// <summary>
  /// The lock path goes through Resolve so the reparse check covers it, and FileShare.None makes a
  /// second concurrent run fail to open it. The tick query string keeps cached manifests from being
  /// reused. The signature is fetched by the manifest's own hash. A file counts as changed if it is
  /// missing, differs in length, or differs in hash, and the length is checked first. For 150 of
  /// 300 files checked, progress is 5+150*35/300=22.
  /// </summary>
  public static async Task Run(string root,Action<string,int> report){Directory.CreateDirectory(root);Resolve(root,".dorteto-update.lock");using(var installLock=new FileStream(Path.Combine(root,".dorteto-update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){report("Downloading update list...",0);var manifest=await DownloadMetadata(Origin+"manifest.txt?t="+DateTime.UtcNow.Ticks,4*1024*1024);var manifestId=BitConverter.ToString(SHA256.Create().ComputeHash(manifest)).Replace("-","").ToLowerInvariant();report("Checking update signature...",2);var signature=await DownloadMetadata(Origin+"signatures/"+manifestId+".sig",1024);VerifySignature(manifest,signature);report("Reading update list...",4);var files=await Task.Run(()=>Parse(manifest,root));report("Checking files...",5);var changed=await Task.Run(()=>{var result=new List<UpdateFile>();int n=0;var sw=Stopwatch.StartNew();foreach(var f in files){var path=Resolve(root,f.Path);if(!File.Exists(path)||new FileInfo(path).Length!=f.Size||Core.Hash(path)!=f.Hash)result.Add(f);n++;if(sw.ElapsedMilliseconds>=200||n==files.Count){report("Checking files: "+n+" / "+files.Count,5+(n*35/files.Count));sw.Restart();}}return result;});
  if(changed.Count==0){report("All game files are up to date.",100);return;}if(Process.GetProcessesByName("DORTETO-Client").Length>0)throw new IOException("Close the game before installing updates, then click UPDATE / REPAIR.");
  // For example, 1 GiB of changed files needs 2 GiB plus 64 MiB free.
  long downloadTotal=changed.Sum(f=>f.Size),done=0;var drive=new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root)));if(drive.AvailableFreeSpace<downloadTotal*2+64L*1024*1024)throw new IOException("Not enough free disk space for this update.");
  // Parse rejects any entry starting with ".dorteto", so no manifest path can collide with this
  // folder or the lock file.
  var stage=Resolve(root,".dorteto-stage-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);
  // If anything below fails, the stage folder is deleted (errors ignored), failure is reported at
  // 0, and the exception is rethrown.
  try{
   foreach(var f in changed){
    // CreateNew fails if the staged file already exists, and Parse guarantees each path appears
    // only once.
    var temp=Resolve(stage,"new/"+f.Path);Directory.CreateDirectory(Path.GetDirectoryName(temp));var fileRead=0L;
    // Each file is fetched by its content hash. A Content-Length that disagrees with the manifest
    // is rejected up front, and reads stop once they exceed the expected size. Progress spans 40
    // to 95: with 500 of 1000 bytes done it is 40+500*55/1000=67. Math.Max avoids dividing by zero
    // when every changed file is empty.
    using(var cts=new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(10)))
    using(var response=await Http.GetAsync(Origin+"files/"+f.Hash,HttpCompletionOption.ResponseHeadersRead,cts.Token)){response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength.HasValue&&response.Content.Headers.ContentLength.Value!=f.Size)throw new IOException("Download size mismatch.");using(var input=await response.Content.ReadAsStreamAsync())using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true)){var buf=new byte[65536];int n;while((n=await input.ReadAsync(buf,0,buf.Length,cts.Token))>0){fileRead+=n;if(fileRead>f.Size)throw new IOException("Download exceeds expected size.");await output.WriteAsync(buf,0,n,cts.Token);report("Downloading: "+f.Path,40+(int)((done+fileRead)*55/Math.Max(1,downloadTotal)));}}}
    // A short body passes the loop, so the byte count is compared again before hashing the staged
    // copy.
    if(fileRead!=f.Size||await Task.Run(()=>Core.Hash(temp))!=f.Hash)throw new IOException("Downloaded file failed verification. Please retry.");
    done+=fileRead;
   }
   // No installed file is touched until every download has passed verification.
   report("Installing verified updates...",100);await Task.Run(()=>Apply(root,stage,changed));Directory.Delete(stage,true);report("Update complete. Ready to play.",100);
  }catch{try{Directory.Delete(stage,true);}catch{}report("Update failed. Click UPDATE / REPAIR to retry.",0);throw;}}}
 }
}
