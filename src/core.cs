/*
 * Finds the game folder, writes and checks the client's connection settings in the 32-bit registry
 * view, hashes files, keeps relative paths inside a root folder, probes the server over TCP and
 * appends errors to a log. Host comes from DORTETO_HOST or a default. ConnectionSet compares the
 * registry against the same EncodeHost and EncodePort results that Configure writes, so the two
 * must stay in step. FindGame must run before GameDir is read.
 */
using System; using System.IO; using System.Net.Sockets; using System.Security.Cryptography; using System.Threading.Tasks;
namespace Dorteto {
 internal static class Core {
  public static readonly string Host=Environment.GetEnvironmentVariable("DORTETO_HOST")??"203.0.113.24"; public const int Port=44405;
  public static string BaseDir=AppDomain.CurrentDomain.BaseDirectory, Pref=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DortetoLauncher"), GameDir;
  /// <summary>
  /// Shifts each character up by a four-value key that repeats by position. For example, "ab"
  /// becomes 97+12=109 'm' and 98+7=105 'i'.
  /// </summary>
  public static string EncodeHost(string host){var b=new System.Text.StringBuilder();int[] k={12,7,3,19};for(int i=0;i<host.Length;i++)b.Append((char)(host[i]+k[i%4]));return b.ToString();}
  /// <summary>
  /// The formula is picked by the host length mod 4. For example, with length 8 and port 100:
  /// 100/4=25, 25%4=1, and 100+12-1*8 gives 104.
  /// </summary>
  public static int EncodePort(string host,int port){return host.Length%4==0?port+12-(port/4%4)*8:host.Length%4==1?port+7-(port%8)*2:host.Length%4==2?port+3-(port%4)*2:port+19-(port%4)*2-(port/16%2)*32;}
  /// <summary>
  /// Write mode creates the subkey if it is missing, while read mode may return null. The base key
  /// is disposed here, and the caller owns the returned subkey.
  /// </summary>
  public static Microsoft.Win32.RegistryKey Key(bool machine,string path,bool write){using(var b=Microsoft.Win32.RegistryKey.OpenBaseKey(machine?Microsoft.Win32.RegistryHive.LocalMachine:Microsoft.Win32.RegistryHive.CurrentUser,Microsoft.Win32.RegistryView.Registry32)){return write?b.CreateSubKey(path):b.OpenSubKey(path);}}
  /// <summary>
  /// Returns false when the key is absent. Missing values read as "" and 0.
  /// </summary>
  public static bool ConnectionSet(){using(var k=Key(true,@"SOFTWARE\WebZen\Mu\Connection",false))return k!=null && (string)k.GetValue("ParameterA","")==EncodeHost(Host) && Convert.ToInt32(k.GetValue("ParameterB",0))==EncodePort(Host,Port);}
  /// <summary>
  /// Key holds the tick count at the time of writing, and ParameterB is stored as a DWord.
  /// </summary>
  public static void Configure(){using(var k=Key(true,@"SOFTWARE\WebZen\Mu\Connection",true)){k.SetValue("Key",Environment.TickCount,Microsoft.Win32.RegistryValueKind.DWord);k.SetValue("ParameterA",EncodeHost(Host));k.SetValue("ParameterB",EncodePort(Host,Port),Microsoft.Win32.RegistryValueKind.DWord);}}
  public static bool ValidGame(string dir){return !String.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir,"DORTETO-Client.exe")) && Directory.Exists(Path.Combine(dir,"Data"));}
  /// <summary>
  /// Prefers the launcher's own folder, then the path saved in game-path.txt. If neither is valid,
  /// GameDir stays BaseDir.
  /// </summary>
  public static void FindGame(){GameDir=BaseDir;if(ValidGame(GameDir))return;string f=Path.Combine(Pref,"game-path.txt");if(File.Exists(f)){string p=File.ReadAllText(f).Trim();if(ValidGame(p))GameDir=p;}}
  /// <summary>
  /// Produces 64 lowercase hex characters with no dashes.
  /// </summary>
  public static string Hash(string file){using(var s=SHA256.Create()){using(var fs=File.OpenRead(file))return BitConverter.ToString(s.ComputeHash(fs)).Replace("-","").ToLowerInvariant();}}
  /// <summary>
  /// Rejects empty, rooted or colon-bearing paths. After ".." is resolved, the result must start
  /// with the root plus a separator, compared without case. For example, "..\x" under C:\g resolves
  /// to C:\x and throws.
  /// </summary>
  public static string SafePath(string root,string relative){if(String.IsNullOrWhiteSpace(relative)||Path.IsPathRooted(relative)||relative.Contains(":"))throw new IOException("Invalid file path.");string p=Path.GetFullPath(Path.Combine(root,relative.Replace('\\',Path.DirectorySeparatorChar)));if(!p.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("File is outside the game folder.");return p;}
  /// <summary>
  /// Gives up after 4 seconds. Awaiting t rethrows connection faults, which the catch turns into
  /// false.
  /// </summary>
  public static async Task<bool> Online(){try{using(var c=new TcpClient()){var t=c.ConnectAsync(Host,Port);if(await Task.WhenAny(t,Task.Delay(4000))!=t)return false;await t;return c.Connected;}}catch{return false;}}
  /// <summary>
  /// Failures while logging are swallowed, so logging never throws to the caller.
  /// </summary>
  public static void Log(Exception ex){try{Directory.CreateDirectory(Pref);File.AppendAllText(Path.Combine(Pref,"launcher.log"),DateTime.Now+" "+ex+Environment.NewLine);}catch{}}
 }
}
