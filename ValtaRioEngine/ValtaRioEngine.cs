/*
 * Runs one external executable under a Windows job object that caps its memory and CPU, and
 * streams its output back through this host's own console. The first standard-input line is a JSON
 * Request. After validating it, Main creates the job, starts the child with quoted arguments,
 * assigns it to the job and forwards stdout and stderr line by line. When a control id is given, a
 * background thread reads later input lines as pause and resume commands. Main then polls peak
 * usage until exit, writes a metrics line to stderr and returns the child's exit code. A shared
 * lock and the closing flag keep the control thread away from the child once cleanup starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
namespace ValtaRioEngine
{
 /// <summary>
 /// Filled from the JSON on the first input line; any member the JSON omits keeps its default, so a
 /// missing memoryMiB arrives as 0.
 /// </summary>
 public sealed class Request
 {
  public string executable;
  public string[] arguments;
  public int cpuPercent;
  public int memoryMiB;
    public int parentPid;
    public string inputBase64;
    public string controlId;
 }
 static class Program
 {
  /// <summary>
  /// Field order and sizes must match the native basic job limit structure, because it is copied
  /// byte for byte into unmanaged memory.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  struct BasicLimits
  { public long processTime, jobTime; public uint flags;
    public UIntPtr minWorking, maxWorking;
    public uint active; public UIntPtr affinity;
    public uint priority, scheduling;
  }
  [StructLayout(LayoutKind.Sequential)]
  struct IoCounters
  { public ulong readOperations, writeOperations, otherOperations, readBytes, writeBytes, otherBytes; }
  /// <summary>
  /// Extended limit layout: the basic limits followed by I/O counters and the memory caps, applied
  /// as information kind 9.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  struct Limits
  {
    public BasicLimits basic;
    public IoCounters io;
    public UIntPtr processMemory, jobMemory;
    public UIntPtr peakProcess, peakJob;
  }
  [StructLayout(LayoutKind.Sequential)]
   struct Cpu { public uint flags, rate; }

  [DllImport("kernel32.dll", CharSet=CharSet.Unicode)]
  static extern IntPtr CreateJobObject(IntPtr attributes,string name);
  [DllImport("kernel32.dll")]
  static extern bool SetInformationJobObject(IntPtr job,int kind,IntPtr data,uint length);
  [DllImport("kernel32.dll")]
  static extern bool AssignProcessToJobObject(IntPtr job,IntPtr process);
  [DllImport("kernel32.dll")]
  static extern bool CloseHandle(IntPtr handle);
    [DllImport("ntdll.dll")]
    static extern int NtSuspendProcess(IntPtr process);
    [DllImport("ntdll.dll")]
    static extern int NtResumeProcess(IntPtr process);
  /// <summary>
  /// Copies the struct into a temporary unmanaged buffer for the native call, and frees the buffer
  /// even when the call fails and throws.
  /// </summary>
  static void Set<T>(IntPtr job,int kind,T value) where T:struct
  {
    IntPtr p=Marshal.AllocHGlobal(Marshal.SizeOf(value));
    try
    {
     Marshal.StructureToPtr(value,p,false);
     if(!SetInformationJobObject(job,kind,p,(uint)Marshal.SizeOf(value)))
      throw new IOException("Could not apply engine resource limits.");
    }
    finally{Marshal.FreeHGlobal(p);}
  }
  /// <summary>
  /// Wraps one argument in double quotes so the Windows command-line parser reads it back
  /// unchanged. For example, a\"b becomes "a\\\"b".
  /// </summary>
  internal static string Quote(string value)
  {
   var b=new StringBuilder("\"");
   int s=0;
   foreach(char c in value)
   {
    if(c=='\\') s++;
    else
    {
     // Backslashes before a quote are doubled and one more is added to escape the quote.
     // Backslashes before any other character stay literal.
     if(c=='"') b.Append('\\',s*2+1);
     else b.Append('\\',s);
     b.Append(c); s=0;
    }
   }
   // Trailing backslashes are doubled so the closing quote is not escaped. For example, C:\dir\
   // becomes "C:\dir\\".
   return b.Append('\\',s*2).Append('"').ToString();
  }
  static int Main()
  {
   IntPtr job=IntPtr.Zero;
    Process child=null;
    Process parent=null;
    object controlLock=new object();
    bool closing=false,paused=false;
       try
    {
     Console.InputEncoding=new UTF8Encoding(false);
     Console.OutputEncoding=new UTF8Encoding(false);
     // Only the first line is the request. Any later lines are read as control commands.
     var request=new JavaScriptSerializer().Deserialize<Request>(Console.ReadLine());
     if(request==null || !Path.IsPathRooted(request.executable) || request.cpuPercent<1 || request.cpuPercent>50)
      throw new IOException("Invalid engine request.");
     // Zero means the field was omitted and selects the lowest allowed budget. The accepted range
     // is 1536 to 1920 MiB.
     if(request.memoryMiB==0) request.memoryMiB=1536;
     if(request.memoryMiB<1536 || request.memoryMiB>1920) throw new IOException("Invalid engine memory budget.");
     parent=Process.GetProcessById(request.parentPid);
        parent.EnableRaisingEvents=true;
        // Kills the engine if the calling process exits. Errors are swallowed because the child
        // may already be gone.
        parent.Exited+=delegate{ try{ if(child!=null && !child.HasExited)child.Kill(); }catch{} };
    job=CreateJobObject(IntPtr.Zero,null);
    if(job==IntPtr.Zero) throw new IOException("Cannot create engine job.");
    var limits=new Limits();
    // kill-on-close | job memory | process memory
    limits.basic.flags=0x2000|0x0200|0x0100;
    // The process and job caps are equal. For example, 1536 MiB is 1,610,612,736 bytes.
    limits.processMemory=(UIntPtr)((ulong)request.memoryMiB*1024*1024);
    limits.jobMemory=limits.processMemory;
    Set(job,9,limits);
    // The CPU rate is given in hundredths of a percent, so a 25 percent budget is sent as 2500.
    Set(job,15,
     new Cpu{flags=0x1|0x4,rate=(uint)(request.cpuPercent*100)});
    var text=new StringBuilder();
    foreach(string a in request.arguments)text.Append(Quote(a)).Append(' ');
    child=new Process{StartInfo=new ProcessStartInfo(request.executable,text.ToString())
     {UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,
            RedirectStandardOutput=true,RedirectStandardError=true,RedirectStandardInput=(request.inputBase64!=null),
      StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8}};
    // Drain both streams before waiting. Waiting first can deadlock when
    // analysis output is larger than the OS pipe buffer.
    child.OutputDataReceived+=(sender,e)=>{ if(e.Data!=null)Console.Out.WriteLine(e.Data); };
    child.ErrorDataReceived+=(sender,e)=>{ if(e.Data!=null)Console.Error.WriteLine(e.Data); };
    var sw=Stopwatch.StartNew();
    if(!child.Start()) throw new IOException("Engine did not start.");
    // Start must come first, since assignment needs a process handle. If assignment fails, the
    // catch block kills the child.
    if(!AssignProcessToJobObject(job,child.Handle))
     throw new IOException("Cannot enforce engine resource limits.");
    // Checked again after startup, because the Exited handler cannot kill a child that was not yet
    // assigned.
    if(parent.HasExited)throw new IOException("The calling application exited.");
    // An engine that has already exited keeps its exit code rather than failing here.
    try{child.PriorityClass=ProcessPriorityClass.BelowNormal;}catch(InvalidOperationException){}
    child.BeginOutputReadLine();
    child.BeginErrorReadLine();
            if(request.controlId!=null)
            {
                Guid controlId;
                if(!Guid.TryParseExact(request.controlId,"D",out controlId)) throw new IOException("Invalid scan control channel.");
                // Background thread, so it cannot keep the host alive after Main returns.
                new System.Threading.Thread(delegate()
                {
                    try
                    {
                        string command;
                        while((command=Console.ReadLine())!=null)
                        {
                            // Lines other than pause and resume are ignored.
                            if(command!="pause" && command!="resume") continue;
                            lock(controlLock)
                            {
                                if(closing || child.HasExited)return;
                                bool pause=command=="pause";
                                // A repeated command makes no native call, but the current state
                                // is still reported.
                                if(pause!=paused)
                                {
                                    int status=pause?NtSuspendProcess(child.Handle):NtResumeProcess(child.Handle);
                                    if(status<0) throw new IOException("Scan pause/resume failed ("+status.ToString("X8")+").");
                                    paused=pause;
                                }
                                Console.Error.WriteLine("ValtaRioControl:"+request.controlId+":"+(paused?"paused":"running"));
                            }
                        }
                        // End of the control input means the caller has gone, so the engine is
                        // killed.
                        lock(controlLock) if(!closing && !child.HasExited) child.Kill();
                    }
                    catch(Exception ex)
                    {
                        lock(controlLock)
                        {
                            // An error raised during shutdown is not reported, since Main is
                            // already cleaning up.
                            if(closing)return;
                            Console.Error.WriteLine("ValtaRioControl:"+request.controlId+":error");
                            Console.Error.WriteLine("ValtaRio engine control: "+ex.Message);
                            try{if(!child.HasExited)child.Kill();}catch{}
                        }
                    }
                }){IsBackground=true}.Start();
            }
            // All the input is written at once and the pipe is then closed, so the child sees end
            // of input.
            if(request.inputBase64!=null)
            {
                byte[] input=Convert.FromBase64String(request.inputBase64);
                Stream pipe=child.StandardInput.BaseStream;
                pipe.Write(input,0,input.Length);pipe.Flush();pipe.Close();
            }
     // Short polls record peak usage; the job object remains the hard cap.
     long mem=0,pageMemory=0;
     double cpu=0;
     // Every 200 ms the peak counters are refreshed. A peak seen in an earlier poll is kept even
     // if a later read fails.
     while(!child.WaitForExit(200))
     {
      try
      {
       child.Refresh();
       mem=Math.Max(mem,child.PeakWorkingSet64);
       pageMemory=Math.Max(pageMemory,child.PeakPagedMemorySize64);
       cpu=child.TotalProcessorTime.TotalMilliseconds;
      }
      catch(InvalidOperationException){}
     }
     child.WaitForExit();
     // CPU time is read once more after exit, so work after the last poll is counted too.
     try{cpu=child.TotalProcessorTime.TotalMilliseconds;}catch(InvalidOperationException){}
     var summary=new {peakMemoryBytes=mem,peakPageMemoryBytes=pageMemory,cpuMilliseconds=cpu,
            elapsedMilliseconds=sw.ElapsedMilliseconds,logicalCpus=Environment.ProcessorCount,
      cpuBudgetPercent=request.cpuPercent,memoryBudgetMiB=request.memoryMiB};
     Console.Error.WriteLine("ValtaRioMetrics: "+new JavaScriptSerializer().Serialize(summary));
     // Output reaches the console through the asynchronous handlers, and the metrics line goes to
     // stderr before the code is returned.
     return child.ExitCode;
    }catch(Exception x)
    {
     Console.Error.WriteLine("ValtaRio engine host: "+x.Message);
     try{ if(child!=null && !child.HasExited)child.Kill(); }catch{}
     // Any failure returns 70 after trying to kill the child.
     return 70;
    }
    finally
    {
        // Setting closing under the lock stops the control thread from using the disposed child.
        // Closing the job handle ends the child through the kill-on-close flag.
        lock(controlLock)
        {
            closing=true;
            if(job!=IntPtr.Zero)CloseHandle(job);
            if(child!=null)child.Dispose();
            if(parent!=null)parent.Dispose();
        }
    }
  }
 }
}
