/*
 * Tests for Storage and Recycle, each run against a fresh temporary folder. Arguments go through
 * Arg, which serializes and deserializes them, so they arrive in the same JSON-read form the host
 * receives. Scan results are collected from its callback and then fed back into Verified and
 * Recycle.Send. Checkpoint and event tests work on the shared Storage.Data folder, so they compare
 * only what they themselves wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace Brisavik {
 public class StorageTests {
  static readonly JavaScriptSerializer json=new JavaScriptSerializer();
  /// <summary>
  /// Builds an arg as Host gets it: the page's JSON text read by JavaScriptSerializer.
  /// </summary>
  static Dictionary<string,object> Arg(object page){return json.Deserialize<Dictionary<string,object>>(json.Serialize(page));}
  /// <summary>
  /// Each call makes a new uniquely named folder, and nothing here deletes it afterwards.
  /// </summary>
  static string Folder(){var d=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));Directory.CreateDirectory(d);return d;}
  /// <summary>
  /// Joins every batch Scan passes to the callback into one list and hands back Scan's own reply
  /// through the out parameter.
  /// </summary>
  static List<Dictionary<string,object>> Scanned(string folder,out object reply){
   var files=new List<Dictionary<string,object>>();reply=Storage.Scan(folder,CancellationToken.None,delegate(List<Dictionary<string,object>> part){files.AddRange(part);});return files;
  }
  [Fact] public void ScanHandsOnEveryFileWithSizeAndModifiedTime(){
   var d=Folder();Directory.CreateDirectory(Path.Combine(d,"sub"));File.WriteAllText(Path.Combine(d,"a.txt"),"abc");File.WriteAllText(Path.Combine(d,"sub","b.txt"),"hello");
   // A fixed UTC time makes the expected modified value exact: whole milliseconds since 1970-01-01
   // UTC.
   var when=new DateTime(2024,5,6,7,8,9,DateTimeKind.Utc);File.SetLastWriteTimeUtc(Path.Combine(d,"sub","b.txt"),when);
   object reply;var files=Scanned(d,out reply);
   // The count includes the file in the subfolder, so Scan is expected to recurse.
   Assert.Equal("{\"files\":2,\"skipped\":0}",json.Serialize(reply));
   var b=files.Find(delegate(Dictionary<string,object> f){return (string)f["path"]==Path.Combine(d,"sub","b.txt");});
   // The size must be a boxed long, here 5 for "hello", because Assert.Equal would fail on an int.
   Assert.Equal(5L,b["size"]);Assert.Equal((long)(when-new DateTime(1970,1,1)).TotalMilliseconds,b["modified"]);
  }
  [Fact] public void CancelledScanStops(){
   // The token is cancelled before the call, so Scan must throw even though the empty folder gives
   // it nothing to walk.
   var token=new CancellationTokenSource();token.Cancel();
   Assert.Throws<OperationCanceledException>(delegate{Storage.Scan(Folder(),token.Token,delegate{});});
  }
  [Fact] public void EqualContentsHashEqualAndUnreadableGivesNull(){
   var d=Folder();File.WriteAllText(Path.Combine(d,"1"),"same");File.WriteAllText(Path.Combine(d,"2"),"same");File.WriteAllText(Path.Combine(d,"3"),"other");
   // "gone" is never created, so the batch is expected to finish with null in that slot rather
   // than throw.
   var hashes=(string[])Storage.Hash(Arg(new{paths=new[]{Path.Combine(d,"1"),Path.Combine(d,"2"),Path.Combine(d,"3"),Path.Combine(d,"gone")}}));
   Assert.Equal(hashes[0],hashes[1]);Assert.NotEqual(hashes[0],hashes[2]);Assert.Null(hashes[3]);
  }
  [Fact] public void PreviewGivesTextImageOrNothing(){
   var d=Folder();File.WriteAllText(Path.Combine(d,"a.txt"),"hello");File.WriteAllBytes(Path.Combine(d,"a.png"),new byte[]{137,80,78,71});File.WriteAllBytes(Path.Combine(d,"a.bin"),new byte[]{1,0,2});
   Assert.Equal("{\"text\":\"hello\"}",json.Serialize(Storage.Preview(Arg(new{path=Path.Combine(d,"a.txt")}))));
   Assert.Equal("{\"image\":\"data:image/png;base64,iVBORw==\"}",json.Serialize(Storage.Preview(Arg(new{path=Path.Combine(d,"a.png")}))));
   // A file that is neither of the recognised kinds is expected to give an empty object, not an
   // error.
   Assert.Equal("{}",json.Serialize(Storage.Preview(Arg(new{path=Path.Combine(d,"a.bin")}))));
  }
  [Fact] public void CheckpointStandsWholeAndEventsKeepTheirOrder(){
   Storage.Checkpoint("{\"files\":[1]}");Storage.Checkpoint("{\"files\":[2]}");
   // The second checkpoint replaces the first completely, and no .tmp file may be left in the data
   // folder.
   Assert.Equal("{\"files\":[2]}",File.ReadAllText(Path.Combine(Storage.Data,"session.json")));
   Assert.Empty(Directory.GetFiles(Storage.Data,"*.tmp"));
   // Other tests may already have logged events, so only the two entries after the earlier count
   // are compared.
   var before=Storage.ReadEvents().Length;Storage.Event("first");Storage.Event("second");
   Assert.Equal(new[]{"first","second"},new List<string>(Storage.ReadEvents()).GetRange(before,2));
  }
  [Fact] public void VerifiedRefusesAFileChangedSinceReview(){
   var d=Folder();var path=Path.Combine(d,"a.txt");File.WriteAllText(path,"abc");object reply;var items=Scanned(d,out reply);
   using(Storage.Verified(Arg(new{items=items}))){}
   // After only the modified time changes, Verified must throw an IOException whose message names
   // the file.
   File.SetLastWriteTimeUtc(path,DateTime.UtcNow.AddDays(-1));
   Assert.Contains(path,Assert.Throws<IOException>(delegate{Storage.Verified(Arg(new{items=items}));}).Message);
   // This case grows the file but restores the scanned modified time, so a size change alone has
   // to be caught.
   items=Scanned(d,out reply);File.AppendAllText(path,"d");File.SetLastWriteTimeUtc(path,new DateTime(1970,1,1).AddMilliseconds((long)items[0]["modified"]));
   Assert.Contains(path,Assert.Throws<IOException>(delegate{Storage.Verified(Arg(new{items=items}));}).Message);
  }
  [Fact] public void TrashMovesVerifiedFilesToTheRecycleBin(){
   var d=Folder();var path=Path.Combine(d,Guid.NewGuid().ToString("N")+".txt");File.WriteAllText(path,"abc");object reply;
   var arg=Arg(new{items=Scanned(d,out reply)});
   using(Storage.Verified(arg)){}
   // IntPtr.Zero is passed as the window handle, and the reply must list the sent path with
   // aborted false.
   Assert.Equal("{\"sent\":["+json.Serialize(path)+"],\"aborted\":false}",json.Serialize(Recycle.Send(arg,IntPtr.Zero)));
   Assert.False(File.Exists(path));
   Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RecycleBin",Path.GetFileName(path))));
  }
 }
}
