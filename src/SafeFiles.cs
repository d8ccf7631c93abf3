/*
 * Resolves relative names under a root, refuses paths with a reparse point anywhere along them,
 * enumerates files recursively, writes text through a temporary file, hashes files with SHA-256
 * and checks that the profile's three folders are absolute, not a drive root and disjoint. NoLinks
 * is the shared check that Child, Files, AtomicText and ValidateProfile run before touching a
 * path.
 */
using System.IO.Compression; using System.Security.Cryptography; using System.Text;

namespace BrireZa.Core;

public static class SafeFiles
{
 /// <summary>
 /// Rooted names, any ':' and any '..' segment are rejected up front. The resolved path is then
 /// checked against root plus a trailing separator, so root C:\a does not admit C:\ab\x.
 /// </summary>
 public static string Child(string root,string relative)
 {
  if(Path.IsPathRooted(relative)||relative.Contains(':')||relative.Split('/','\\').Any(p=>p=="..")) throw new InvalidDataException("허용되지 않은 파일 경로입니다.");
  var full=Path.GetFullPath(Path.Combine(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,relative));
  if(!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("경로가 대상 폴더를 벗어났습니다.");
  NoLinks(full);return full;
 }
 /// <summary>
 /// Walks up from the full path until GetDirectoryName returns null, skipping parts that don't
 /// exist yet, so a new file under a linked folder is still refused.
 /// </summary>
 public static void NoLinks(string path){for(string? current=Path.GetFullPath(path);current is not null;current=Path.GetDirectoryName(current))if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new IOException("연결된 폴더는 지원하지 않습니다.");}
 public static IEnumerable<string> Files(string root)
 { NoLinks(root); if(!Directory.Exists(root))yield break; foreach(var f in Directory.EnumerateFiles(root)){NoLinks(f);yield return f;} foreach(var d in Directory.EnumerateDirectories(root)){NoLinks(d);foreach(var f in Files(d))yield return f;} }
 /// <summary>
 /// The temporary name sits beside the target. An existing target is swapped in with File.Replace,
 /// keeping a .bak copy, and the finally removes the temporary file if the write or swap threw.
 /// </summary>
 public static void AtomicText(string path,string content)
 { NoLinks(path); Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!); var tmp=path+"."+Guid.NewGuid().ToString("N")+".partial"; try{File.WriteAllText(tmp,content,new UTF8Encoding(false)); if(File.Exists(path))File.Replace(tmp,path,path+".bak",true);else File.Move(tmp,path);}finally{if(File.Exists(tmp))File.Delete(tmp);} }
 public static string Hash(string path){using var stream=File.OpenRead(path);return Convert.ToHexString(SHA256.HashData(stream));}
 /// <summary>
 /// Trailing separators are normalised, so C:\a overlaps C:\a\b but not C:\ab, and equal paths
 /// overlap.
 /// </summary>
 public static bool Overlap(string a,string b){var x=Path.GetFullPath(a).TrimEnd('\\','/')+Path.DirectorySeparatorChar;var y=Path.GetFullPath(b).TrimEnd('\\','/')+Path.DirectorySeparatorChar;return x.StartsWith(y,StringComparison.OrdinalIgnoreCase)||y.StartsWith(x,StringComparison.OrdinalIgnoreCase);}
 public static void ValidateProfile(Profile p){foreach(var path in new[]{p.Install,p.Data,p.Backup}){if(!Path.IsPathFullyQualified(path))throw new InvalidDataException("절대 경로를 선택하세요.");NoLinks(path);if(Path.GetFullPath(path).TrimEnd('\\')==Path.GetPathRoot(path)?.TrimEnd('\\'))throw new InvalidDataException("드라이브 루트는 사용할 수 없습니다.");}if(Overlap(p.Install,p.Data)||Overlap(p.Backup,p.Data)||Overlap(p.Backup,p.Install))throw new InvalidDataException("설치·데이터·백업 경로를 분리하세요.");}
}
