/*
 * Hosts an embedded HTML page (Review.html) in a WebBrowser and serves its requests. Script calls
 * Bridge.Request with JSON carrying id, op and arg. Bridge queues Dispatch on the UI thread, which
 * runs the operation, sends slow work to Task.Run, and always answers through receiveNative as
 * [id, error, value]. Scan also streams file batches to receiveBatch while it runs. Storage keeps
 * the session and event log under LocalApplicationData and verifies files before trashing. Recycle
 * passes the verified paths to the shell.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Brisavik {
 public sealed class Host : Form {
  /// <summary>
  /// Source for the scan in progress, or null when none is running; the stop button cancels it.
  /// </summary>
  CancellationTokenSource cancellation;
  readonly WebBrowser web=new WebBrowser();
  readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=int.MaxValue};
  Button stop=new Button{Text="Cancel scan",Dock=DockStyle.Bottom,Visible=false};
  public Host(){
   Text="Brisavik";Width=1000;Height=780;MinimumSize=new Size(440,460);Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
   web.Dock=DockStyle.Fill;web.AllowWebBrowserDrop=false;web.IsWebBrowserContextMenuEnabled=false;web.WebBrowserShortcutsEnabled=false;
   web.NewWindow+=delegate(object o,CancelEventArgs e){e.Cancel=true;};
   // Setting DocumentText navigates to about:blank, so only the embedded page may load; links and
   // new windows are blocked.
   web.Navigating+=delegate(object o,WebBrowserNavigatingEventArgs e){if(e.Url.AbsoluteUri!="about:blank")e.Cancel=true;};
   // Exposes Bridge to page script as window.external.
   web.ObjectForScripting=new Bridge(this);Controls.Add(web);Controls.Add(stop);
   stop.Click+=delegate{if(cancellation!=null)cancellation.Cancel();};
   using(var reader=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Review.html")))
    web.DocumentText=reader.ReadToEnd();
  }
  /// <summary>
  /// Runs on the UI thread. If the request cannot be parsed, id stays 0. Any exception becomes err
  /// with a null value; for example, op "x" answers [id,"Unknown request.",null].
  /// </summary>
  internal async void Dispatch(string msg){
   int id=0;object v=null;string err=null;
   try{
    var req=json.Deserialize<Dictionary<string,object>>(msg);id=Convert.ToInt32(req["id"]);
    var arg=(Dictionary<string,object>)req["arg"];string op=(string)req["op"];
    switch(op){
     case "init":{
      string sessionFile=Path.Combine(Storage.Data,"session.json");
      // Returns the event log lines, the raw session text (or "" when none is saved), a single
      // root choice, and fixed capability flags.
      v=new{persists=true,opens=true,sends=true,events=Storage.ReadEvents(),session=File.Exists(sessionFile)?File.ReadAllText(sessionFile):"",
       roots=new[]{new{id="folder",label="Choose folder"}},policy="Restore eligible items in Windows Recycle Bin."};break;}
     case "save":
      Storage.Checkpoint((string)arg["data"]);break;
     case "event":
      Storage.Event((string)arg["data"]);break;
     case "hash":
      v=await Task.Run(delegate{return Storage.Hash(arg);});break;
     case "openBin":
      Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"explorer.exe"),"shell:RecycleBinFolder");break;
     case "scan":{
      string folder;
      using(var dlg=new FolderBrowserDialog{Description="Select the folder Brisavik may review.",ShowNewFolderButton=false}){
       // Closing the folder dialog answers with the error "Selection cancelled."
       if(dlg.ShowDialog(this)!=DialogResult.OK)throw new OperationCanceledException("Selection cancelled.");
       folder=dlg.SelectedPath;
      }
      // own stays tied to this scan. The finally clears cancellation and hides the button only if
      // no newer scan has replaced it meanwhile.
      var own=cancellation=new CancellationTokenSource();stop.Visible=true;
      try{
       v=await Task.Run(delegate{
        return Storage.Scan(folder,own.Token,delegate(List<Dictionary<string,object>> part){
         var payload=json.Serialize(new{stream=arg["stream"],root=folder,files=part});
         // Invoke blocks the worker until the page has received the batch; stream echoes the
         // caller's id so the page can match batches to this scan.
         Invoke(new Action(delegate{web.Document.InvokeScript("receiveBatch",new object[]{payload});}));
        });});
      }finally{own.Dispose();if(cancellation==own){stop.Visible=false;cancellation=null;}}
      break;}
     case "preview":
      v=await Task.Run(delegate{return Storage.Preview(arg);});break;
     case "trash":
      // A changed or missing file is returned as an {error} value rather than err, and nothing is
      // sent to the bin.
      try{using(Storage.Verified(arg)){}}catch(Exception ex){v=new{error=ex.Message};break;}
      v=Recycle.Send(arg,Handle);break;
     default:throw new InvalidOperationException("Unknown request.");
    }
   }catch(Exception ex){err=ex.Message;}
   if(!IsDisposed&&web.Document!=null)web.Document.InvokeScript("receiveNative",new object[]{json.Serialize(new object[]{id,err,v})});
  }
 }
 [ComVisible(true),ClassInterface(ClassInterfaceType.AutoDispatch)]
 public sealed class Bridge {
  readonly Host host;
  internal Bridge(Host h){host=h;}
  /// <summary>
  /// Returns to script immediately; Dispatch runs later on the UI thread.
  /// </summary>
  public void Request(string msg){host.BeginInvoke(new Action(delegate{host.Dispatch(msg);}));}
 }
 static class Storage {
  internal static readonly string Data=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Brisavik");
  /// <summary>
  /// Lets Verified close every stream it opened with one Dispose.
  /// </summary>
  sealed class Opened:List<FileStream>,IDisposable{public void Dispose(){ForEach(delegate(FileStream s){s.Dispose();});}}
  /// <summary>
  /// Milliseconds since the Unix epoch in UTC; for example, 00:00:01 on 1 January 1970 UTC gives
  /// 1000. Scan and Verified both use it, so their values compare exactly.
  /// </summary>
  static long Millis(DateTime t){return (long)(t-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalMilliseconds;}
  internal static string[] ReadEvents(){var log=Path.Combine(Data,"events.log");return File.Exists(log)?File.ReadAllLines(log):new string[0];}
  internal static void Event(string data){Directory.CreateDirectory(Data);File.AppendAllText(Path.Combine(Data,"events.log"),data+Environment.NewLine);}
  /// <summary>
  /// Writes a temp file in Data first and then replaces or moves it, so session.json is never
  /// half-written.
  /// </summary>
  internal static void Checkpoint(string data){
   Directory.CreateDirectory(Data);var file=Path.Combine(Data,"session.json");var temp=Path.Combine(Data,Guid.NewGuid().ToString("N")+".tmp");
   File.WriteAllText(temp,data);
   try{if(File.Exists(file))File.Replace(temp,file,null);else File.Move(temp,file);}finally{if(File.Exists(temp))File.Delete(temp);}
  }
  /// <summary>
  /// Reparse points (junctions, links) to folders are not followed; unreadable folders are counted.
  /// </summary>
  internal static object Scan(string root,CancellationToken token,Action<List<Dictionary<string,object>>> onBatch){
   // Walks folders depth-first with an explicit stack instead of recursion, counting files found
   // and folders that could not be listed.
   int count=0,skipped=0;var part=new List<Dictionary<string,object>>();var folders=new Stack<DirectoryInfo>();folders.Push(new DirectoryInfo(root));
   while(folders.Count>0){
    token.ThrowIfCancellationRequested();FileSystemInfo[] entries;
    // An unreadable folder is counted and skipped; if the root itself is unreadable, the result is
    // files 0, skipped 1.
    try{entries=folders.Pop().GetFileSystemInfos();}catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException){skipped++;continue;}
    foreach(var e in entries){
     var f=e as FileInfo;
     // Entries that are not files are directories; those marked as reparse points are never
     // pushed.
     if(f==null){if((e.Attributes&FileAttributes.ReparsePoint)==0)folders.Push((DirectoryInfo)e);continue;}
     part.Add(new Dictionary<string,object>{{"path",f.FullName},{"size",f.Length},{"modified",Millis(f.LastWriteTimeUtc)}});count++;
     // Batches hold 300 entries. With 650 files, the page gets 300 and 300 here and the last 50
     // after the loop; cancellation is checked per folder and per batch.
     if(part.Count==300){onBatch(part);part=new List<Dictionary<string,object>>();token.ThrowIfCancellationRequested();}
    }
   }
   if(part.Count>0)onBatch(part);
   return new{files=count,skipped=skipped};
  }
  internal static object Hash(Dictionary<string,object> arg){
   var paths=(System.Collections.ArrayList)arg["paths"];var hashes=new string[paths.Count];
   // Each result slot matches the same index in paths; unreadable files leave null.
   for(int i=0;i<hashes.Length;i++)try{hashes[i]=App.Digest((string)paths[i]);}catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException){}
   return hashes;
  }
  internal static object Preview(Dictionary<string,object> arg){
   var path=(string)arg["path"];var ext=Path.GetExtension(path).ToLowerInvariant();
   // Only the listed image extensions up to 4 MiB (4<<20 = 4,194,304 bytes) become data URIs, with
   // .jpg labelled jpeg; larger images fall through to the text path.
   if(Array.IndexOf(new[]{".png",".jpg",".jpeg",".gif",".bmp"},ext)>=0&&new FileInfo(path).Length<=4<<20)
    return new{image="data:image/"+(ext==".jpg"?"jpeg":ext.Substring(1))+";base64,"+Convert.ToBase64String(File.ReadAllBytes(path))};
   // Reads at most the first 4000 characters. A NUL character marks the content as binary, and an
   // empty object is returned.
   var start=new char[4000];int n;using(var reader=new StreamReader(path))n=reader.ReadBlock(start,0,start.Length);
   var text=new string(start,0,n);return text.IndexOf('\0')<0?(object)new{text=text}:new{};
  }
  /// <summary>
  /// Opens each reviewed file and throws, naming it, when it is gone or its size, modified time or
  /// (when given) hash differs from the review. Disposing the result releases the files.
  /// </summary>
  internal static IDisposable Verified(Dictionary<string,object> arg){
   var opened=new Opened();
   try{
    foreach(Dictionary<string,object> item in (System.Collections.ArrayList)arg["items"]){
     // FileShare.Read lets others read the file but blocks writers while it is open. The hash is
     // compared only when the item carries one.
     var path=(string)item["path"];opened.Add(new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read));var f=new FileInfo(path);object hash;
     if(f.Length!=Convert.ToInt64(item["size"])||Millis(f.LastWriteTimeUtc)!=Convert.ToInt64(item["modified"])||item.TryGetValue("hash",out hash)&&hash!=null&&App.Digest(path)!=(string)hash)
      throw new IOException("Changed since review, nothing was moved: "+path);
    }
   }catch{opened.Dispose();throw;}
   return opened;
  }
 }
 static class Recycle {
  [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
  struct SHFILEOPSTRUCT{public IntPtr hwnd;public uint wFunc;public string pFrom,pTo;public ushort fFlags;public bool fAnyOperationsAborted;public IntPtr hNameMappings;public string lpszProgressTitle;}
  [DllImport("shell32.dll",CharSet=CharSet.Unicode)]
  static extern int SHFileOperationW(ref SHFILEOPSTRUCT op);
  internal static object Send(Dictionary<string,object> arg,IntPtr owner){
   var paths=new List<string>();foreach(Dictionary<string,object> item in (System.Collections.ArrayList)arg["items"])paths.Add((string)item["path"]);
   // pFrom is the NUL-separated path list with a double NUL at the end, as the shell call expects.
   var op=new SHFILEOPSTRUCT{hwnd=owner,wFunc=3,pFrom=string.Join("\0",paths)+"\0\0",fFlags=0x40|0x10|0x4000};
   int result=SHFileOperationW(ref op);if(result!=0)throw new IOException("The move to the Recycle Bin failed with code "+result+".");
   // sent lists the paths that no longer exist after the call; aborted is the flag the shell
   // returns.
   return new{sent=paths.FindAll(delegate(string p){return !File.Exists(p);}),aborted=op.fAnyOperationsAborted};
  }
 }
}
