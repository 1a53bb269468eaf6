// Stand-in for the WebBrowser control off Windows, where Mono's control has no engine: it serves
// DocumentText on 127.0.0.1, shows it in Debian's Chromium over the control's screen rectangle and
// carries window.external.Request and InvokeScript between the page and the host over HTTP.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;

namespace System.Windows.Forms {
 /// <summary>
 /// These are plain fields that nothing here reads, and they start false; the real WebBrowser
 /// properties default to true and change how the control behaves.
 /// </summary>
 public class WebBrowser : Control {
  const string Script="<script>window.external={Request:function(m){var x=new XMLHttpRequest();x.open('POST','/request');x.send(m);}};"+
   "(function poll(){var x=new XMLHttpRequest();x.open('GET','/poll');x.onload=function(){poll();var c=JSON.parse(x.responseText);"+
   "for(var i=0;i<c.length;i++)window[c[i][0]].apply(window,c[i][1]);};x.onerror=function(){setTimeout(poll,1000);};x.send();})();</script>";
  public bool AllowWebBrowserDrop,IsWebBrowserContextMenuEnabled,WebBrowserShortcutsEnabled;
  public object ObjectForScripting;public string DocumentText;
  public event CancelEventHandler NewWindow;public event WebBrowserNavigatingEventHandler Navigating;
  readonly BlockingCollection<string> calls=new BlockingCollection<string>();readonly HttpListener listener=new HttpListener();
  Process chromium;string profile;
  public WebBrowser Document{get{return this;}}
  /// <summary>
  /// Always returns null and only queues the call for the page's next poll, unlike the real
  /// HtmlDocument.InvokeScript, which runs the function at once and returns its result.
  /// </summary>
  public object InvokeScript(string name,object[] args){calls.Add(new JavaScriptSerializer{MaxJsonLength=int.MaxValue}.Serialize(new object[]{name,args}));return null;}
  protected override void OnHandleCreated(EventArgs e){
   base.OnHandleCreated(e);
   var free=new Net.Sockets.TcpListener(IPAddress.Loopback,0);free.Start();var url="http://127.0.0.1:"+((IPEndPoint)free.LocalEndpoint).Port+"/";free.Stop();
   listener.Prefixes.Add(url);listener.Start();
   new Threading.Thread(delegate(){while(listener.IsListening)try{Threading.ThreadPool.QueueUserWorkItem(Serve,listener.GetContext());}catch(HttpListenerException){}catch(ObjectDisposedException){}}){IsBackground=true}.Start();
   // Started once the form is placed, which Mono does after the handles exist.
   BeginInvoke(new Action(delegate{
    var r=Parent.RectangleToScreen(Bounds);profile=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));
    chromium=Process.Start("chromium",string.Format("--app={0} --window-position={1},{2} --window-size={3},{4} --user-data-dir={5} --no-sandbox --no-first-run --disable-background-networking --disable-component-update --disable-sync",url,r.X,r.Y,r.Width,r.Height,profile));
    chromium.EnableRaisingEvents=true;chromium.Exited+=delegate{if(chromium!=null)BeginInvoke(new Action(delegate{FindForm().Close();}));};
   }));
  }
  void Serve(object state){
   var c=(HttpListenerContext)state;string body="",s;
   if(c.Request.HttpMethod=="POST")using(var reader=new StreamReader(c.Request.InputStream))((dynamic)ObjectForScripting).Request(reader.ReadToEnd());
   else if(c.Request.Url.AbsolutePath=="/poll"){var list=new List<string>();if(calls.TryTake(out s,20000))do list.Add(s);while(calls.TryTake(out s));body="["+string.Join(",",list)+"]";}
   else body=DocumentText.Replace("<head>","<head>"+Script);
   var bytes=System.Text.Encoding.UTF8.GetBytes(body);c.Response.ContentType="text/html; charset=utf-8";c.Response.Close(bytes,false);
  }
  protected override void OnSizeChanged(EventArgs e){base.OnSizeChanged(e);if(chromium!=null)InvokeScript("resizeTo",new object[]{Width,Height});}
  protected override void Dispose(bool disposing){
   var p=chromium;chromium=null;
   if(p!=null){if(!p.HasExited)p.Kill();p.WaitForExit(5000);try{Directory.Delete(profile,true);}catch(IOException){}}
   listener.Close();base.Dispose(disposing);
  }
 }
}
