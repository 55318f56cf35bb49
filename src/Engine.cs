/*
 * Guards a background-image swap for a running client process. Run checks the guard callbacks and
 * the client's identity, writes the new bytes through an IBackgroundChange, checks again, then
 * stops and restarts the client. If anything fails it rolls the files back and restarts a client
 * it already stopped. FileBackgroundChange snapshots and backs up each target file before any
 * write, and Jpeg re-encodes source images. Configuration maps a seat number, parsed from a name,
 * to an image file through non-overlapping ranges.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace TorvaRix.FireChanger {
/// <summary>
/// Key pairs the PID with the start time, so a reused PID with a different start time gives a
/// different key.
/// </summary>
sealed class ClientIdentity{internal int Pid;internal int Session;internal long Started;internal string Target,Path,Arguments;internal string Key=>Pid+":"+Started;}
interface IClientRuntime{bool Current(ClientIdentity client);void Stop(ClientIdentity client);ClientIdentity Start(ClientIdentity client);}
interface IBackgroundChange{bool Changed{get;}void Apply();void Rollback();}
static class ApplyEngine {
 /// <summary>
 /// The block reason is checked first, then allowed, then whether the client is still current. Any
 /// failure, including an exception thrown by a callback, is logged with the stage name and
 /// rethrown.
 /// </summary>
 internal static void Verify(string stage,ClientIdentity client,IClientRuntime runtime,Func<bool> allowed,Func<string> blockReason,Action<string> log){try{var blocked=blockReason==null?null:blockReason();if(blocked!=null)throw new IOException(blocked);if(!allowed())throw new IOException("보호조건 검사에서 적용 허용하지 않음");if(!runtime.Current(client))throw new IOException("대상 PID/시작시간/실행 경로/세션 변경 또는 종료: PID "+client.Pid);}catch(Exception x){log(stage+" 검사 실패: "+x);throw;}}
 /// <summary>
 /// The wrapped log swallows logging exceptions so diagnostics cannot abort the flow. When no file
 /// differs from the wanted bytes, the client is returned without being stopped.
 /// </summary>
 internal static ClientIdentity Run(ClientIdentity client,IClientRuntime runtime,IBackgroundChange change,Func<bool> allowed,Func<string> blockReason=null,Action<string> log=null){Action<string> diagnostic=log??(runtime is WindowsClients?(Action<string>)Program.Log:delegate{});log=message=>{try{diagnostic(message);}catch(Exception){}};Verify("적용 직전",client,runtime,allowed,blockReason,log);if(!change.Changed)return client;bool stopped=false;
   try{
    // Checking again after the write lets the catch roll the files back while the client is still
    // running.
    if(runtime is WindowsClients)log("원본 백업 확인 · 배경 쓰기 진행");change.Apply();Verify("적용 직후·종료 직전",client,runtime,allowed,blockReason,log);
    // stopped is set only after Stop returns, so recovery restarts the client only when it was
    // really stopped.
    if(runtime is WindowsClients)log("배경 쓰기 확인 · 대상 프로세스 종료 진행");runtime.Stop(client);stopped=true;
    // Callers should keep the returned identity, because the restarted process has a new PID and
    // start time.
    if(runtime is WindowsClients)System.Threading.Thread.Sleep(500);if(runtime is WindowsClients)log("대상 종료 확인 · 같은 실행파일 재실행 진행");return runtime.Start(client);
   }catch(Exception applyError){
    // The first error stays first in the list, and later recovery failures are appended to it.
    log("적용/재실행 예외: "+applyError);var errors=new List<Exception>{applyError};
    // Rollback and restart are tried independently, so a failed rollback still lets the client
    // come back.
    try{change.Rollback();log("원본 복구 완료");}catch(Exception rollbackError){log("원본 복구 실패: "+rollbackError);errors.Add(rollbackError);}
    if(stopped){try{runtime.Start(client);log("종료된 대상 가용성 복구 완료");}catch(Exception startError){log("대상 가용성 복구 실패: "+startError);errors.Add(startError);}}
    throw new AggregateException("적용/재시작 실패 · 원본 복구와 클라이언트 복구 결과를 확인하세요.",errors);
   }
  }
 /// <summary>
 /// Re-encodes any accepted image as a 24-bit JPEG at quality 92 over a black fill, so transparent
 /// areas become black.
 /// </summary>
 internal static byte[] Jpeg(byte[] source) {
  // 8388608 bytes is 8 MiB, and an empty array is rejected too.
  if(source.Length==0||source.Length>8388608)throw new IOException("이미지는 파일당 8MB 이하로 구성하세요.");
  // The pixel cap can reject images whose sides both pass. For example, 8192x4000 is 32,768,000
  // pixels, which is over 32,000,000.
  using(var input=new MemoryStream(source))using(var image=Image.FromStream(input,true,true)) { if(image.Width>8192||image.Height>8192||(long)image.Width*image.Height>32000000)throw new IOException("이미지 해상도 제한 초과");
   // Single throws if the JPEG encoder is not found exactly once.
   using(var bitmap=new Bitmap(image.Width,image.Height,PixelFormat.Format24bppRgb))using(var graphics=Graphics.FromImage(bitmap))using(var output=new MemoryStream()){graphics.Clear(Color.Black);graphics.DrawImage(image,0,0,image.Width,image.Height);using(var parameters=new EncoderParameters(1)){parameters.Param[0]=new EncoderParameter(System.Drawing.Imaging.Encoder.Quality,92L);bitmap.Save(output,ImageCodecInfo.GetImageEncoders().Single(c=>c.FormatID==ImageFormat.Jpeg.Guid),parameters);}return output.ToArray();}
 }}
 /// <summary>
 /// Returns the SHA-256 as 64 uppercase hex characters.
 /// </summary>
 internal static string Hash(byte[] bytes){ using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","");}
}
sealed class FileBackgroundChange : IBackgroundChange, IDisposable {
 private readonly Dictionary<string,byte[]> before=new Dictionary<string,byte[]>();private readonly byte[] wanted;
 /// <summary>
 /// Each path's current bytes are kept, or null if the file is missing. A path listed twice makes
 /// Dictionary.Add throw. Differing content is backed up under a folder named by the first 16 hex
 /// characters of the uppercased full path's hash. target.txt detects two paths sharing a folder.
 /// An existing .bak is reused but re-verified byte for byte.
 /// </summary>
 internal FileBackgroundChange(IEnumerable<string> paths,byte[] wanted,string backupRoot){this.wanted=wanted;foreach(var p in paths){Storage.Safe(p);if(File.Exists(p)&&new FileInfo(p).Length>33554432)throw new IOException("원본 배경 파일 크기 제한 초과");byte[] old=File.Exists(p)?File.ReadAllBytes(p):null;before.Add(p,old);if(old!=null&&!old.SequenceEqual(wanted)){string full=Path.GetFullPath(p);string dir=Path.Combine(backupRoot,ApplyEngine.Hash(Encoding.UTF8.GetBytes(full.ToUpperInvariant())).Substring(0,16));Storage.Safe(dir);Directory.CreateDirectory(dir);string targetRecord=Path.Combine(dir,"target.txt");if(!File.Exists(targetRecord))Storage.Atomic(targetRecord,Encoding.UTF8.GetBytes(full));if(!File.ReadAllText(targetRecord).Equals(full,StringComparison.OrdinalIgnoreCase))throw new IOException("백업 경로 충돌 · 원본 파일을 보존합니다.");string file=Path.Combine(dir,ApplyEngine.Hash(old)+".bak");if(!File.Exists(file))Storage.Atomic(file,old);if(!File.ReadAllBytes(file).SequenceEqual(old))throw new IOException("원본 백업 검증 실패");}}}
 /// <summary>
 /// True when any target is missing or differs from the wanted bytes.
 /// </summary>
 public bool Changed=>before.Values.Any(v=>v==null||!v.SequenceEqual(wanted));
 /// <summary>
 /// Each file is compared with its snapshot just before it is written, so an external edit aborts
 /// the apply. Files written earlier stay changed until Rollback. A final pass confirms every path
 /// holds the wanted bytes.
 /// </summary>
 public void Apply(){foreach(var item in before){byte[] current=File.Exists(item.Key)?File.ReadAllBytes(item.Key):null;if((current==null)!=(item.Value==null)||(current!=null&&!current.SequenceEqual(item.Value)))throw new IOException("다른 프로그램에서 배경을 변경했습니다.");Storage.Safe(item.Key);Directory.CreateDirectory(Path.GetDirectoryName(item.Key));if(item.Value==null||!item.Value.SequenceEqual(wanted))Storage.Atomic(item.Key,wanted);}foreach(string path in before.Keys)if(!File.ReadAllBytes(path).SequenceEqual(wanted))throw new IOException("배경 적용 검증 실패");}
 /// <summary>
 /// Files already matching the snapshot are skipped. Only files that still hold exactly the wanted
 /// bytes are restored, or deleted if they did not exist before. Other files are reported and the
 /// loop continues.
 /// </summary>
 public void Rollback(){var errors=new List<Exception>();foreach(var item in before){try{byte[] current=File.Exists(item.Key)?File.ReadAllBytes(item.Key):null;if((current==null&&item.Value==null)||(current!=null&&item.Value!=null&&current.SequenceEqual(item.Value)))continue;if(current==null||!current.SequenceEqual(wanted))throw new IOException("외부 변경 발견 · 백업으로 수동 복구 필요: "+item.Key);if(item.Value==null)File.Delete(item.Key);else Storage.Atomic(item.Key,item.Value);}catch(Exception x){errors.Add(x);}}if(errors.Count>0)throw new AggregateException(errors);}
 public void Dispose(){}
}
sealed class RestartBudget {
 private DateTime next=DateTime.MinValue;private readonly Queue<DateTime> attempts=new Queue<DateTime>();
 /// <summary>
 /// Allows at most 3 attempts in a sliding 10-minute window, at least 30 seconds apart. Attempts at
 /// 0:00, 0:30 and 1:00 make 1:30 fail. At 10:00 the 0:00 entry expires, so the attempt passes.
 /// Refused calls are not recorded.
 /// </summary>
 internal bool Take(DateTime now){while(attempts.Count>0&&now-attempts.Peek()>=TimeSpan.FromMinutes(10))attempts.Dequeue();if(now<next||attempts.Count>=3)return false;attempts.Enqueue(now);next=now.AddSeconds(30);return true;}
}
sealed class SeatImage{public int Start{get;set;}=1;public int End{get;set;}=999;public string File{get;set;}="";internal Dictionary<string,object> Extra=new Dictionary<string,object>();}
sealed class Configuration{
 public int Version{get;set;}=1;public bool Enabled{get;set;}=true;public string GetoImages{get;set;}="Auto";public List<SeatImage>Rules{get;set;}=new List<SeatImage>();internal Dictionary<string,object>Extra=new Dictionary<string,object>();
 /// <summary>
 /// Ranges that share even one seat overlap. For example, 1–10 and 10–20 are rejected.
 /// </summary>
 internal void Validate(){if(Version!=1||!new[]{"Auto","ExeImages","ParentImages"}.Contains(GetoImages))throw new IOException("설정 버전 또는 이미지 위치를 확인하세요.");if(Rules==null||Rules.Count>1000)throw new IOException("이미지 규칙은 1,000개 이하로 구성하세요.");foreach(var r in Rules){if(r==null||r.Start<0||r.End<r.Start||r.End>99999||!ValidFile(r.File))throw new IOException("좌석 범위와 이미지 파일명을 확인하세요.");if(Rules.Any(other=>!ReferenceEquals(other,r)&&other.Start<=r.End&&!(r.Start>other.End)))throw new IOException("좌석 범위가 겹칩니다.");}}
 /// <summary>
 /// Accepts only a bare file name with an allowed image extension, with no directory part.
 /// </summary>
 internal static bool ValidFile(string file){return !string.IsNullOrWhiteSpace(file)&&file.Length<=160&&file==Path.GetFileName(file)&&file.IndexOfAny(Path.GetInvalidFileNameChars())<0&&new[]{".jpg",".jpeg",".png",".bmp"}.Contains(Path.GetExtension(file).ToLowerInvariant());}
 internal static int Seat(string name){ int number;string reason;if(TrySeat(name,out number,out reason))return number;throw new IOException(reason);}
 /// <summary>
 /// The name needs exactly one digit run and must not start with "-". "PC-012" takes parts[1] and
 /// gives 12, and "A12" matches the regex. "12B" fails both paths, and "PC-0" falls outside
 /// 1–99999.
 /// </summary>
 internal static bool TrySeat(string name,out int number,out string reason){number=0;reason="자리번호를 확인할 수 없어 적용을 건너뜁니다.";if(string.IsNullOrWhiteSpace(name)||name.StartsWith("-",StringComparison.Ordinal))return false;var matches=System.Text.RegularExpressions.Regex.Matches(name,"[0-9]+");if(matches.Count!=1){reason=matches.Count>1?"숫자 구간이 여러 개여서 적용을 건너뜁니다.":reason;return false;}var parts=name.Split('-');string sequence=null;if(parts.Length>=2&&System.Text.RegularExpressions.Regex.IsMatch(parts[1],"^[0-9]+$"))sequence=parts[1];else {var match=System.Text.RegularExpressions.Regex.Match(name,"^(?:[A-Za-z]+-?)*([0-9]+)$");if(match.Success)sequence=match.Groups[1].Value;}if(sequence==null||!int.TryParse(sequence,out number)||number<1||number>99999){number=0;return false;}reason=null;return true;}
 /// <summary>
 /// Unmatched or invalid rules become a message, not an IOException.
 /// </summary>
 internal static string SeatPreview(Configuration config,string name){int number;string reason;if(!TrySeat(name,out number,out reason))return reason;try{return number+"번 자리 · "+config.Select(number);}catch(IOException){return number+"번 자리 · 적용할 이미지 규칙 확인 필요";}}
 /// <summary>
 /// Validate runs first, so overlapping rules throw there and SingleOrDefault finds at most one
 /// rule.
 /// </summary>
 internal string Select(int seat){Validate();var rule=Rules.SingleOrDefault(r=>r.Start<=seat&&seat<=r.End);if(rule==null)throw new IOException(seat+"번 좌석에 맞는 이미지가 없습니다.");return rule.File;}
 /// <summary>
 /// Top-level extra keys from latest overwrite local ones.
 /// </summary>
 internal void PreserveExtensionsFrom(Configuration latest){
  foreach(var ext in latest.Extra) Extra[ext.Key]=ext.Value;
  foreach(var rule in Rules){
   var matches=latest.Rules.Where(r=>r.File.Equals(rule.File,StringComparison.OrdinalIgnoreCase)).ToArray();
   // An exact range match wins. Otherwise the extras are copied only when the file name matches a
   // single rule.
   var exact=matches.FirstOrDefault(r=>r.Start==rule.Start&&r.End==rule.End)??(matches.Length==1?matches[0]:null);
   if(exact!=null)foreach(var ext in exact.Extra) rule.Extra[ext.Key]=ext.Value;
  }
 }
}
}
