/*
 * Watches Windows process starts through the WMI Win32_ProcessStartTrace subscription and puts
 * each event on a bounded queue. A background thread re-reads each process's command line and
 * executable path, checks that the start times agree, and passes an observation to a rule policy.
 * The policy keeps a bounded table of earlier processes so it can flag download-and-evaluate
 * script commands, script hosts started by Office, and recovery-tampering tools, and it raises
 * severity when tampering follows a recent risky chain. The counters and the last 100 findings are
 * saved as a JSON status file each minute, after new findings, and on stop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace DaldeRen {
 /// <summary>
 /// The pid and startedTicks fields together identify one process instance, because Windows reuses
 /// pids.
 /// </summary>
 public sealed class Observation { public int pid, parentPid; public long startedTicks; public string image, command; public DateTime observed; }
 public sealed class Finding {
  public string rule, severity, message, image, observedAt, response; public int pid; public long startedTicks;
 }
 public sealed class BehaviourPolicy {
  /// <summary>
  /// riskyUntil is the time up to which children inherit risk; DateTime.MinValue means the process
  /// is not risky.
  /// </summary>
  class Entry { public Observation process; public DateTime riskyUntil; }
  readonly Dictionary<int,Entry> processes = new Dictionary<int,Entry>();
  /// <summary>
  /// Holds pids in first-insertion order so the oldest entries can be evicted once the table passes
  /// 2048.
  /// </summary>
  readonly Queue<int> order = new Queue<int>(2048);
  /// <summary>
  /// The 25 ms timeout makes Regex.IsMatch throw RegexMatchTimeoutException, which escapes Observe;
  /// Consume catches it and counts the event as unreadable.
  /// </summary>
  static bool Has(string input, string pattern) { return Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(25)); }
  static string Name(string image) { return Path.GetFileName(image ?? "").ToLowerInvariant(); }
  public List<Finding> Observe(Observation observation) {
   var findings = new List<Finding>();
   // Rejected input returns an empty list and leaves the table unchanged.
   if (observation == null || observation.pid <= 0 || observation.startedTicks <= 0 || observation.command == null || observation.command.Length > 32768) return findings;
   string name = Name(observation.image), command = observation.command; Entry parent;
   processes.TryGetValue(observation.parentPid, out parent);
   // The parent entry is dropped if it started at or after the child, which points to pid reuse,
   // or if it was observed more than two minutes before the child or after it. For example, a
   // parent observed at 10:00:00 and a child at 10:02:30 give a 2.5 minute gap, so parent becomes
   // null.
   if (parent!=null && (parent.process.startedTicks>=observation.startedTicks || observation.observed-parent.process.observed>TimeSpan.FromMinutes(2) || observation.observed<parent.process.observed)) parent=null;
   bool ps=name=="powershell.exe"||name=="pwsh.exe";
   // Only PowerShell hosts qualify, and the command needs both an evaluate keyword and a download
   // keyword.
   bool cradle=ps && Has(command,@"\b(?:iex|invoke-expression)\b") && Has(command,@"\b(?:iwr|invoke-webrequest|downloadstring)\b");
   bool tamper=(name=="vssadmin.exe" && Has(command,@"\bdelete\s+shadows\b")) || (name=="wbadmin.exe" && Has(command,@"\bdelete\s+(?:catalog|systemstatebackup)\b")) || (name=="bcdedit.exe" && (Has(command,@"\brecoveryenabled\s+(?:no|off)\b") || Has(command,@"\bbootstatuspolicy\s+ignoreallfailures\b")));
   string parentName=parent==null?"":Name(parent.process.image);
   // This needs three things: an Office parent, a script-host child, and a cradle, an -enc or
   // -encodedcommand flag, or an http(s) URL.
   bool office=Array.IndexOf(new[]{"winword.exe","excel.exe","powerpnt.exe","outlook.exe"},parentName)>=0 && (ps || name=="mshta.exe" || name=="wscript.exe" || name=="cscript.exe") && (cradle || Has(command,@"(?:^|\s)-(?:enc|encodedcommand)\b") || Has(command,"https?://"));
   // Each finding is marked review-only and carries the lowercased file name but not the command
   // line.
   Action<string,string,string> add=(rule,severity,message)=>findings.Add(new Finding{rule=rule,severity=severity,message=message,image=name,pid=observation.pid,startedTicks=observation.startedTicks,observedAt=observation.observed.ToUniversalTime().ToString("o"),response="review-only"});
   if(cradle) add("BEH001","medium","A script host was started with a download-and-evaluate command pattern. This may be legitimate automation; review its origin.");
   if(office) add("BEH002","medium","An observed Office parent started a script host with encoded or remote-content arguments. Parent attribution can be spoofed; review is required.");
   if(tamper) add("BEH003","medium","A recovery tool was started with arguments that can remove recovery data or disable recovery. Administrative maintenance can also do this.");
   // The child counts as risky when it is observed no later than the parent's riskyUntil deadline.
   bool risky = parent!=null && observation.observed <= parent.riskyUntil;
   if(tamper && risky) add("BEH004","high","A recent risky script chain was followed by recovery-tampering arguments. These are process-start observations, not proof the operations succeeded.");
   // The stored copy leaves out the command line. A new cradle or Office chain opens a two-minute
   // window; any other child inherits the parent's deadline, so the window never grows. For
   // example, a cradle at 10:00 sets 10:02, a child at 10:01 inherits 10:02, and a vssadmin
   // grandchild at 10:01:30 raises BEH004.
   var next = new Entry { process = new Observation { pid = observation.pid, parentPid = observation.parentPid, startedTicks = observation.startedTicks, image = name, observed = observation.observed }, riskyUntil = (cradle||office)?observation.observed.AddMinutes(2):(risky?parent.riskyUntil:DateTime.MinValue) };
   // A pid that is already present keeps its old queue position, so eviction follows first
   // insertion.
   if (!processes.ContainsKey(observation.pid)) order.Enqueue(observation.pid);
   // After this, the oldest queued pids are removed until at most 2048 entries remain.
   processes[observation.pid]=next;
   while(processes.Count>2048 && order.Count>0) processes.Remove(order.Dequeue());
   return findings;
  }
  public int RetainedProcesses {
   get { return processes.Count; }
  }
 }
 /// <summary>
 /// eventTime holds the WMI TIME_CREATED value, which Consume reads as a FILETIME.
 /// </summary>
 sealed class EventRecord { public int pid, parentPid; public long eventTime; }

 sealed class Monitor : IDisposable {
  /// <summary>
  /// The queue holds at most 256 pending events. sync guards findings, state, error, lastWrite and
  /// the file write.
  /// </summary>
  readonly string directory; readonly BlockingCollection<EventRecord> queue=new BlockingCollection<EventRecord>(256);
  readonly BehaviourPolicy policy=new BehaviourPolicy(); readonly List<Finding> findings=new List<Finding>(); readonly object sync=new object();
  /// <summary>
  /// The counters are changed only through Interlocked because the WMI callback, the worker and
  /// Write all touch them.
  /// </summary>
  ManagementEventWatcher watcher; Thread worker; Timer timer; long dropped,unreadable,observed; string state="starting"; DateTime lastWrite=DateTime.MinValue;
  string error; bool stopped;
  public Monitor(string output) { directory=output; }
  public void Start() {
   Directory.CreateDirectory(directory);
   // The worker starts only if the subscription starts. The Stopped handler marks the monitor
   // degraded unless Dispose has already set stopped.
   try { watcher=new ManagementEventWatcher("SELECT * FROM Win32_ProcessStartTrace"); watcher.EventArrived+=OnStart; watcher.Stopped+=delegate { lock(sync) { if(!stopped){ state="degraded"; error="Windows stopped the process event subscription."; }}}; watcher.Start(); state="audit"; worker=new Thread(Consume); worker.IsBackground=true; worker.Name="ValtaRio process observations"; worker.Start(); }
   catch(Exception ex){ state="unavailable"; error=ex is ManagementException && ((ManagementException)ex).ErrorCode==ManagementStatus.AccessDenied?"Administrator service permission is required for process events.":"The Windows process event subscription could not start."; }
   // An initial report is written even when the subscription failed, and then once every 60
   // seconds.
   Write(); timer=new Timer(delegate{Write();},null,60000,60000);
  }
  void OnStart(object sender, EventArrivedEventArgs args) {
   // TryAdd without a timeout keeps the WMI callback from blocking; a full queue or a bad field
   // counts as dropped. The event object is always disposed.
   try { var record=new EventRecord { pid=Convert.ToInt32(args.NewEvent["ProcessID"]), parentPid=Convert.ToInt32(args.NewEvent["ParentProcessID"]), eventTime=Convert.ToInt64(args.NewEvent["TIME_CREATED"]) }; if(!queue.TryAdd(record)) Interlocked.Increment(ref dropped); }
   catch { Interlocked.Increment(ref dropped); } finally { args.NewEvent.Dispose(); }
  }
  void Consume() {
   foreach(EventRecord start in queue.GetConsumingEnumerable()) {
    try {
     // If the event time and the process start time are more than 5 seconds apart, the pid
     // probably belongs to another process, so the event is counted as unreadable.
     using(Process process=Process.GetProcessById(start.pid)) { DateTime startedUtc=process.StartTime.ToUniversalTime(), eventUtc=DateTime.FromFileTimeUtc(start.eventTime); if(Math.Abs((startedUtc-eventUtc).TotalSeconds)>5){ Interlocked.Increment(ref unreadable); continue; }
     using(ManagementObject item=new ManagementObject("Win32_Process.Handle="+Quote(start.pid))) {
      item.Options.Timeout=TimeSpan.FromSeconds(2); item.Get();
      string command=item["CommandLine"] as string, image=item["ExecutablePath"] as string; DateTime created=ManagementDateTimeConverter.ToDateTime((string)item["CreationDate"]).ToUniversalTime();
      // The WMI creation date must match the start time within 1 ms so that both reads describe
      // the same process.
      if(process.HasExited || Math.Abs((created-startedUtc).TotalMilliseconds)>1 || String.IsNullOrEmpty(image) || command==null || command.Length>32768){ Interlocked.Increment(ref unreadable); continue; }
      var result=policy.Observe(new Observation{pid=start.pid,parentPid=start.parentPid,startedTicks=startedUtc.Ticks,image=image,command=command,observed=eventUtc});
      Interlocked.Increment(ref observed);
      // Only the newest 100 findings are kept. The report is written at once if the last write is
      // over 5 seconds old; otherwise the timer writes it.
      if(result.Count>0) lock(sync){ findings.AddRange(result); if(findings.Count>100) findings.RemoveRange(0,findings.Count-100); if(DateTime.UtcNow-lastWrite>TimeSpan.FromSeconds(5)) Write(); }
     }}
    }
    catch { Interlocked.Increment(ref unreadable); }
   }
  }
  void Write() {
   lock(sync) try {
    // The findings are copied to an array under the lock, and the counters are read atomically.
    var document=new { schemaVersion=1, state=state, mode="audit", reportedAt=DateTime.UtcNow.ToString("o"), service=Process.GetCurrentProcess().Id, observed=Interlocked.Read(ref observed), dropped=Interlocked.Read(ref dropped), unreadable=Interlocked.Read(ref unreadable), reason=error, findings=findings.ToArray(), limitation="Process-start command patterns only. No automatic termination, kernel interception, memory inspection, file-write attribution or ransomware rollback. Command lines are not stored." };
    // A uniquely named temporary file in the same directory is replaced into place, so readers
    // never see a partly written report.
    string path=Path.Combine(directory,"behaviour-status.json"), temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
    try {
     File.WriteAllText(temporary,new JavaScriptSerializer().Serialize(document));
     if(File.Exists(path)) File.Replace(temporary,path,null);
     else File.Move(temporary,path);
    } finally { if(File.Exists(temporary)) File.Delete(temporary); }
    lastWrite=DateTime.UtcNow;
   } catch { state="degraded"; error="The local observation report could not be saved."; }
  }
  /// <summary>
  /// Single-quotes the pid for the WMI object path key.
  /// </summary>
  static string Quote(int value) { return "'"+value.ToString()+"'"; }
  public void Dispose() {
   // stopped is set first so the Stopped event raised by watcher.Stop is not reported as degraded.
   stopped=true; if(timer!=null) timer.Dispose();
   if(watcher!=null){ try { watcher.Stop(); } catch {} watcher.Dispose(); }
   // CompleteAdding lets the consumer drain the queue and leave its loop. If the worker has not
   // finished within 5 seconds, the final report says degraded.
   queue.CompleteAdding(); if(worker!=null&&!worker.Join(5000)) { state="degraded"; error="A process query did not stop promptly."; } else state="stopped"; Write();
  }
 }

 sealed class BehaviourService : ServiceBase {
  Monitor monitor;
  public BehaviourService() { ServiceName="DaldeRen"; CanStop=true; AutoLog=false; }
  protected override void OnStart(string[] args) { monitor=new Monitor(Program.DataDirectory); monitor.Start(); }
  protected override void OnStop() { if(monitor!=null) monitor.Dispose(); }
 }

 static class Program {
  internal static string DataDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"ValtaRio","Protection"); } }
  static int Main(string[] args) {
   try {
    if(args.Length==1 && args[0]=="--service") { ServiceBase.Run(new BehaviourService()); return 0; }
    if(args.Length==1 && args[0]=="--status") {
     string state="not-installed";
     // ServiceController throws InvalidOperationException when no such service exists. Any status
     // other than Running is reported as stopped.
     try { using(ServiceController service=new ServiceController("DaldeRen")) state=service.Status==ServiceControllerStatus.Running?"running":"stopped"; }
     catch(InvalidOperationException) { state="not-installed"; }
     Console.WriteLine(new JavaScriptSerializer().Serialize(new { state=state })); return 0;
    }
    // The --observe mode needs a rooted directory and a duration of 1 to 60 seconds, otherwise it
    // returns 2. A non-numeric duration throws and returns 70.
    if(args.Length==3 && args[0]=="--observe" && Path.IsPathRooted(args[1])) {
     int seconds=Int32.Parse(args[2]); if(seconds<1 || seconds>60) return 2;
     using(Monitor monitor=new Monitor(args[1])) { monitor.Start(); Thread.Sleep(seconds*1000); }
     return 0;
    }
    // Unrecognised arguments return 2, and any unhandled exception returns 70.
    return 2;
   } catch { return 70; }
  }
 }
}
