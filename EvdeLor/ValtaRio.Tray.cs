/*
 * Runs one resident tray instance per data directory and lets later invocations control it through
 * named kernel objects. Key hashes the lowercased full data-directory path with SHA-256 and keeps
 * 24 hex characters, so differently cased spellings of one folder share the same mutex and event
 * names. Main returns 2 for missing arguments, a rejected config or an unknown action, and 1 on
 * any exception. With --run it holds the mutex for the message loop's lifetime and exits 0 if
 * another owner exists. With --stop and --release-update it signals an event, then waits up to ten
 * seconds for that mutex, returning 3 on timeout.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace EvdeLor{internal static class Program{internal static string Key(string data){using(var hash=SHA256.Create())return "Local\\ValtaRio-"+BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(data).ToLowerInvariant()))).Replace("-","").Substring(0,24);}[STAThread]static int Main(string[] args){if(args.Length<2)return 2;string action=args[0],configPath=Path.GetFullPath(args[1]);try{LaunchConfig cfg=new JavaScriptSerializer().Deserialize<LaunchConfig>(File.ReadAllText(configPath));if(cfg==null||!Path.IsPathRooted(cfg.dataDirectory)||!Path.IsPathRooted(cfg.executable))return 2;string key=Key(cfg.dataDirectory);if(action=="--stop"||action=="--open"||action=="--release-update"){string suffix=action=="--open"?"-open":(action=="--release-update"?"-update":"-stop");try{using(EventWaitHandle h=EventWaitHandle.OpenExisting(key+suffix))h.Set();}catch(WaitHandleCannotBeOpenedException){return 0;}if(action!="--open")try{using(Mutex exited=Mutex.OpenExisting(key)){if(!exited.WaitOne(10000))return 3;exited.ReleaseMutex();}}catch(WaitHandleCannotBeOpenedException){}catch(AbandonedMutexException){}return 0;}if(action!="--run")return 2;bool created;using(Mutex singleton=new Mutex(true,key,out created)){if(!created)return 0;Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);using(ResidentContext context=new ResidentContext(cfg,key))Application.Run(context);singleton.ReleaseMutex();}return 0;}catch{return 1;}}}
/// <summary>
/// Read from the JSON file named by the second argument; Main rejects it unless dataDirectory and
/// executable are both rooted paths, and dataDirectory alone decides the instance key.
/// </summary>
public sealed class LaunchConfig{public string dataDirectory{get;set;}public string executable{get;set;}public string project{get;set;}public string icon{get;set;}public string[] folders{get;set;}public bool updatesEnabled{get;set;}public bool maintenanceEnabled{get;set;}public Exclusion[] exclusions{get;set;}public bool silentMode{get;set;}public bool malwareAlertsInSilent{get;set;}public string protectionReminders{get;set;}public string scheduledScan{get;set;}}
public sealed class Exclusion{public string path{get;set;}public string kind{get;set;}}
public sealed class Reminder{public double nextAt{get;set;}}
public sealed class ScanScheduleRecord{public string schedule{get;set;}public double nextAt{get;set;}}
public sealed class ChangedFile{public string @file{get;set;}public string root{get;set;}}
public sealed class ThreatNotice{public string reportId{get;set;}public string title{get;set;}public string body{get;set;}public double createdAt{get;set;}}
}
