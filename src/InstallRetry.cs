/*
 * Turns SteamCMD output and exit status into a pass or a SteamInstallException, and reruns an
 * install delegate while failures look transient. SteamInstallResult gathers two flags from
 * observed lines under a lock; EnsureSuccess throws with Retryable set unless a permanent-failure
 * phrase was seen. IsTransient reads that flag before its general IOException arm, since
 * SteamInstallException derives from IOException.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
namespace BrireZa.Core;
public sealed class SteamInstallException:IOException
{
 public SteamInstallException(string message,bool retryable):base(message)=>Retryable=retryable;
 public bool Retryable{get;}
}
public sealed class SteamInstallResult
{
 readonly object sync=new();
 bool failed;
 bool permanent;
 public void Observe(string line)
 {
  lock(sync)
  {
   failed|=Mentions(line,"ERROR!","Failed to install app");
   // Flags are only set, never cleared, so one matching line anywhere marks the result; matching
   // ignores case.
   permanent|=Mentions(line,"access denied","permission denied","access is denied","insufficient privileges","disk write failure","disk write error","disk full","not enough disk space","insufficient disk space","invalid install path","invalid installation directory","invalid platform","invalid app id","invalid parameter","validation failed","validation failure","failed to validate","failed to verify","no subscription","missing license");
  }
 }
 static bool Mentions(string line,params string[] terms)=>terms.Any(term=>line.Contains(term,StringComparison.OrdinalIgnoreCase));
 public void EnsureSuccess(int exitCode,bool installed,string message)
 {
  // Also fails on a nonzero exit code or a missing install even when no line matched; such
  // failures stay retryable.
  lock(sync)if(exitCode!=0||failed||permanent||!installed)throw new SteamInstallException(message,!permanent);
 }
}
/// <summary>SteamCMD app_update 네 번 시도를 담당합니다.</summary>
public static class InstallRetry
{
 public const int MaxRetries=3;
 public static async Task RunAsync(Func<CancellationToken,Task> install,Action<int,Exception> retry,CancellationToken ct,TimeSpan? delay=null)
 {
  // MaxRetries counts retries, so attempts 0 to 3 give four runs; the filter lets the error from
  // attempt 3, a non-transient error, or one after cancellation propagate.
  for(int attempt=0;;attempt++)
  {
   ct.ThrowIfCancellationRequested();
   try{await install(ct);break;}
   catch(Exception x)when(!ct.IsCancellationRequested&&attempt<MaxRetries&&IsTransient(x))
   {
    // The callback gets retry numbers 1 to 3; the default pause is three seconds, and cancellation
    // during it throws.
    retry(attempt+1,x);await Task.Delay(delay??TimeSpan.FromSeconds(3),ct);
   }
  }
 }
 /// <summary>영구 설정/검증 실패를 제외한 일시적 오류입니다.</summary>
 public static bool IsTransient(Exception error)=>error switch{
  SteamInstallException steam=>steam.Retryable,
  InvalidDataException or DirectoryNotFoundException or FileNotFoundException=>false,
  HttpRequestException http=>http.StatusCode is not{} status||(int)status is>=500 and<=599 or 408 or 429,
  OperationCanceledException{InnerException:TimeoutException}=>true,
  OperationCanceledException=>false,
  TimeoutException=>true,
  IOException io=>(io.HResult&0xFFFF)is not(5 or 19 or 39 or 112),
  Win32Exception win=>win.NativeErrorCode is 53 or 64 or 121 or 1231 or 10054 or 10060,
  _=>false};
}
