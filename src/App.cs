/*
 * Runs either as the Brisavik review window or as its own per-user installer and uninstaller,
 * depending on the arguments and the exe's file name. Main handles "--remove <pid>" first. Every
 * other mode holds a session-wide mutex, so only one instance runs. Setup copies the running exe
 * into InstallDir, creates shortcuts, and records each file's SHA-256 under the per-user Uninstall
 * key. Uninstall hands off to a temporary copy of the exe. Removal and later installs only touch
 * files whose current hash still matches the recorded one, so files the user replaced or edited
 * are left alone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Brisavik {
 static class App {
  /// <summary>
  /// Shown in the setup dialog and written as DisplayVersion.
  /// </summary>
  internal const string Version = "0.2.0";
  /// <summary>
  /// Per-user folder shared by Setup and Remove, so both always agree on where Brisavik.exe lives.
  /// </summary>
  internal static readonly string InstallDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","Brisavik");
  static string Link(string folder){return Path.Combine(folder,"Brisavik.lnk");}
  /// <summary>
  /// Base64 of the SHA-256 of the file's bytes. It throws when the file cannot be opened, and
  /// Storage uses it for review hashes too.
  /// </summary>
  internal static string Digest(string path){
   using(var sha=System.Security.Cryptography.SHA256.Create())
   using(var stream=File.OpenRead(path))return Convert.ToBase64String(sha.ComputeHash(stream));
  }
  /// <summary>
  /// False when nothing was recorded, so a file that was never installed by Setup is never treated
  /// as Brisavik's own.
  /// </summary>
  static bool Owned(string path,string recorded){return !String.IsNullOrEmpty(recorded)&&File.Exists(path)&&Digest(path)==recorded;}
  static string InstalledHash(string what){
   // Returns null when either the key or the named value is absent.
   using(var key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Brisavik"))return key==null?null:(string)key.GetValue(what,null);
  }
  static void CheckDestination(string path,string marker){
   // A missing file passes. For example, an existing Brisavik.exe with no AppHash recorded throws
   // here, and setup stops before writing anything.
   if(File.Exists(path)&&!Owned(path,InstalledHash(marker)))throw new IOException("An existing file was left untouched: "+path);
  }
  static void Shortcut(string path,string exe){
   // Late-bound COM call; the shortcut's icon is index 0 of the installed exe.
   dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
   var link=shell.CreateShortcut(path);
   link.TargetPath=exe;link.IconLocation=exe+",0";link.Save();
  }
  internal static void Setup(){
   Form f=new Form{Text="Brisavik Setup",Width=465,Height=285,StartPosition=FormStartPosition.CenterScreen,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false};
   f.Icon=System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
   var title=new Label{Text="Install Brisavik",Font=new System.Drawing.Font("Segoe UI",18),Left=22,Top=18,AutoSize=true};
   var details=new Label{Text="Version "+Version+"  ·  For this Windows user\r\n\r\n"+InstallDir,Left=24,Top=67,Width=405,Height=64};
   var desktop=new CheckBox{Text="Add a desktop shortcut",Left=24,Top=136,Width=250};
   var install=new Button{Text="Install",Left=242,Top=177,Width=83};install.Click+=delegate{
    try{
     Directory.CreateDirectory(InstallDir);
     var exe=Path.Combine(InstallDir,"Brisavik.exe");
     var startLink=Link(Environment.GetFolderPath(Environment.SpecialFolder.Programs));
     var deskLink=Link(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
     // Every destination is checked before the first write, so a refusal leaves all files as they
     // were; the desktop link is checked only when requested.
     CheckDestination(exe,"AppHash");CheckDestination(startLink,"StartHash");
     if(desktop.Checked)CheckDestination(deskLink,"DeskHash");
     // Copies to a unique temp name in the same folder first, so the replace or move below stays
     // within one volume. Brisavik.exe never appears half-written.
     var temp=Path.Combine(InstallDir,Guid.NewGuid().ToString("N")+".tmp");File.Copy(Application.ExecutablePath,temp);
     // The finally removes the temp copy if Replace or Move threw; after a successful move it no
     // longer exists.
     try{if(File.Exists(exe))File.Replace(temp,exe,null);else File.Move(temp,exe);}finally{if(File.Exists(temp))File.Delete(temp);}
     Shortcut(startLink,exe);
     if(desktop.Checked)Shortcut(deskLink,exe);
     using(var key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Brisavik")){
      // Hashes are taken from the files as written, which is what Remove and a later Setup compare
      // against.
      key.SetValue("AppHash",Digest(exe));key.SetValue("StartHash",Digest(startLink));
      if(desktop.Checked)key.SetValue("DeskHash",Digest(deskLink));
      key.SetValue("DisplayName","Brisavik");key.SetValue("DisplayVersion",Version);key.SetValue("Publisher","Brisavik");
      // Launching this string passes "--uninstall", which Main routes to Uninstall.
      key.SetValue("DisplayIcon",exe);key.SetValue("UninstallString","\""+exe+"\" --uninstall");
     }
     MessageBox.Show("Installed. Open Brisavik from Start.","Brisavik");f.Close();
    }catch(Exception ex){MessageBox.Show(ex.Message,"Installation stopped");}};
   var cancel=new Button{Text="Cancel",Left=333,Top=177,Width=83};cancel.Click+=delegate{f.Close();};
   f.Controls.AddRange(new Control[]{title,details,desktop,install,cancel});
   Application.Run(f);
  }
  /// <summary>
  /// The running exe cannot delete itself, so a uniquely named copy in the temp folder is started
  /// with this process id; this process then returns through Main and exits.
  /// </summary>
  static void Uninstall(){
   if(MessageBox.Show("Remove the application and its shortcuts? Your personal files and local review history will be preserved.","Uninstall Brisavik",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;
   var helper=Path.Combine(Path.GetTempPath(),"Brisavik-Uninstall-"+Guid.NewGuid().ToString("N")+".exe");
   File.Copy(Application.ExecutablePath,helper);
   Process.Start(helper,"--remove "+Process.GetCurrentProcess().Id);
  }
  static void Remove(string pid){
   // A non-numeric id ends the helper without removing anything.
   int id;if(!int.TryParse(pid,out id))return;
   // Waits at most 15 seconds; ArgumentException means the process has already exited.
   try{Process.GetProcessById(id).WaitForExit(15000);}catch(ArgumentException){}
   var exe=Path.Combine(InstallDir,"Brisavik.exe");
   var start=Link(Environment.GetFolderPath(Environment.SpecialFolder.Programs));
   var desk=Link(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
   if(Owned(exe,InstalledHash("AppHash")))File.Delete(exe);
   if(Owned(start,InstalledHash("StartHash")))File.Delete(start);
   if(Owned(desk,InstalledHash("DeskHash")))File.Delete(desk);
   // The key is removed even when some files were kept because their hashes no longer matched;
   // false suppresses the error when it is already gone.
   Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Brisavik",false);
   // The folder is deleted only when it is empty, so a kept exe or any other file preserves it.
   if(Directory.Exists(InstallDir)&&Directory.GetFileSystemEntries(InstallDir).Length==0)Directory.Delete(InstallDir);
   MessageBox.Show("Brisavik has been removed.","Brisavik");
  }
  [STAThread]
  static void Main(string[] args){
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   try{
    // Handled before the mutex, because the uninstalling instance may still hold it while the
    // helper starts.
    if(args.Length==2&&args[0]=="--remove"){Remove(args[1]);return;}
    bool first;
    // Local\ scopes the name to this logon session; first is false when another instance already
    // owns it.
    using(var mutex=new System.Threading.Mutex(true,@"Local\Brisavik-Review",out first)){
     if(!first){MessageBox.Show("Close the current Brisavik window first.");return;}
     // Setup runs on --setup, or with no arguments when the exe's file name starts with
     // "Brisavik-Setup".
     if((args.Length>0&&args[0]=="--setup")||(args.Length==0&&Path.GetFileNameWithoutExtension(Application.ExecutablePath).StartsWith("Brisavik-Setup",StringComparison.OrdinalIgnoreCase))){Setup();return;}
     if(args.Length>0&&args[0]=="--uninstall"){Uninstall();return;}
     // Written on every normal start, before Host creates its WebBrowser, and keyed by this exe's
     // file name.
     using(var key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
      key.SetValue(Path.GetFileName(Application.ExecutablePath),11001,RegistryValueKind.DWord);
     Application.Run(new Host());
    }
   }catch(Exception ex){MessageBox.Show(ex.Message,"Brisavik");}
  }
 }
}
