/*
 * Adds a Windows Firewall inbound UDP allow rule for the game server, either through an elevated
 * helper process or by running netsh directly; both paths call Validate first.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
namespace BrireZa.Core;
public static class Firewall
{
 /// <summary>내장 네이티브 도우미의 보호된 방화벽 작업을 요청합니다.</summary>
 public static async Task RequestAsync(string helper,Guid profile,string executable,int port,CancellationToken ct)
 {
  ct.ThrowIfCancellationRequested();
  if(!File.Exists(helper))throw new FileNotFoundException("방화벽 도구를 찾을 수 없습니다.");
  Validate(executable,port);
  // The runas verb, which requests elevation, works only with UseShellExecute enabled.
  var psi=new ProcessStartInfo(helper){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=AppContext.BaseDirectory};
  psi.ArgumentList.Add("--firewall");
  psi.ArgumentList.Add(profile.ToString());
  psi.ArgumentList.Add(Path.GetFullPath(executable));
  psi.ArgumentList.Add(port.ToString(CultureInfo.InvariantCulture));
  using var process=await Task.Run(()=>Process.Start(psi)??throw new IOException("방화벽 도구를 실행하지 못했습니다."),ct).ConfigureAwait(false);
  // Cancelling stops only the wait, not the helper; any nonzero exit code counts as failure.
  await process.WaitForExitAsync(ct).ConfigureAwait(false);
  if(process.ExitCode!=0)throw new IOException("Windows 방화벽 규칙을 적용하지 못했습니다.");
 }
 static void Validate(string executable,int port)
 {
  // Ports below 1024 are refused, and the file name must equal enshrouded_server.exe exactly,
  // including case.
  if(port is<1024 or>65535||Path.GetFileName(executable)!="enshrouded_server.exe"||!File.Exists(executable))throw new InvalidDataException("방화벽 설정 항목을 확인하세요.");
  SafeFiles.NoLinks(executable);
 }
 /// <summary>netsh로 서버용 UDP 인바운드 규칙을 다시 만듭니다.</summary>
 public static void Apply(Guid profile,string executable,int port)
 {
  Validate(executable,port);
  var name="BrireZa "+profile.ToString("N");
  // Deleting the per-profile rule first keeps repeated calls from stacking duplicates; its exit
  // code is ignored, so a missing rule does not block the add.
  Run("advfirewall","firewall","delete","rule","name="+name);
  if(Run("advfirewall","firewall","add","rule","name="+name,"dir=in","action=allow","protocol=UDP","localport="+port,"program="+Path.GetFullPath(executable),"profile=private,public")!=0)throw new IOException("방화벽 규칙을 추가하지 못했습니다.");
 }
 static int Run(params string[] args)
 {
  var psi=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"netsh.exe")){UseShellExecute=false,CreateNoWindow=true};
  foreach(var a in args)psi.ArgumentList.Add(a);
  using var p=Process.Start(psi)??throw new IOException("netsh 실행 실패");p.WaitForExit();return p.ExitCode;
 }
}
