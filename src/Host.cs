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
  CancellationTokenSource cancellation;
  readonly WebBrowser web=new WebBrowser();
  /// <summary>
  /// Lifts the serializer's default length limit so large scan batches and replies can be
  /// serialized.
  /// </summary>
  readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=int.MaxValue};
  Button stop=new Button{Text="Cancel scan",Dock=DockStyle.Bottom,Visible=false};
  public Host(){
   Text="Brisavik";Width=1000;Height=780;MinimumSize=new Size(440,460);Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
   web.Dock=DockStyle.Fill;web.AllowWebBrowserDrop=false;web.IsWebBrowserContextMenuEnabled=false;web.WebBrowserShortcutsEnabled=false;
   web.NewWindow+=delegate(object o,CancelEventArgs e){e.Cancel=true;};
   // Only about:blank, the page loaded from DocumentText, may load. Every other navigation is
   // cancelled.
   web.Navigating+=delegate(object o,WebBrowserNavigatingEventArgs e){if(e.Url.AbsoluteUri!="about:blank")e.Cancel=true;};
   web.ObjectForScripting=new Bridge(this);Controls.Add(web);Controls.Add(stop);
   stop.Click+=delegate{if(cancellation!=null)cancellation.Cancel();};
   using(var reader=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Review.html")))
    web.DocumentText=reader.ReadToEnd();
  }
  /// <summary>
  /// Every request gets exactly one reply as [id, error, value]. If parsing fails before the id is
  /// read, the reply carries id 0.
  /// </summary>
  internal async void Dispatch(string msg){
   int id=0;object v=null;string err=null;
   try{
    var req=json.Deserialize<Dictionary<string,object>>(msg);id=Convert.ToInt32(req["id"]);
    var arg=(Dictionary<string,object>)req["arg"];string op=(string)req["op"];
    switch(op){
     case "init":{
      string sessionFile=Path.Combine(Storage.Data,"session.json");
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
       // A cancelled dialog becomes an error reply through the outer catch.
       if(dlg.ShowDialog(this)!=DialogResult.OK)throw new OperationCanceledException("Selection cancelled.");
       folder=dlg.SelectedPath;
      }
      cancellation=new CancellationTokenSource();stop.Visible=true;
      try{
       v=await Task.Run(delegate{
        // Each batch is marshalled to the UI thread with Invoke before calling into the page.
        return Storage.Scan(folder,cancellation.Token,delegate(List<Dictionary<string,object>> part){
         var payload=json.Serialize(new{stream=arg["stream"],root=folder,files=part});
         Invoke(new Action(delegate{web.Document.InvokeScript("receiveBatch",new object[]{payload});}));
        });});
      }finally{stop.Visible=false;cancellation.Dispose();cancellation=null;}
      break;}
     case "preview":
      v=await Task.Run(delegate{return Storage.Preview(arg);});break;
     case "trash":
      // A verification failure comes back as a value with an error field, not in the error slot.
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
  /// BeginInvoke lets the script call return at once. Dispatch then runs on the UI thread.
  /// </summary>
  public void Request(string msg){host.BeginInvoke(new Action(delegate{host.Dispatch(msg);}));}
 }
}
