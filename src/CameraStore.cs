/*
 * Drives tethered photo capture, either through a local camera-driver named pipe or by watching a
 * folder for new images, and returns each photo as a base64 data URL. DccTransport sends one
 * line-based command and parses the JSON reply. CameraHardware builds get, set, list and capture
 * commands on top of any ICameraTransport. Status maps each scanned serial to a hashed id, and
 * Capture accepts only ids from the latest scan, with one successful test capture per id required
 * before normal captures. A one-permit semaphore, taken without waiting, keeps scans and captures
 * from overlapping, and Cancel stops a running wait through a shared flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Result handed back to the caller: image holds a data URL, capturedAt an ISO 8601 UTC time, and
/// warning is set only when a shot arrived but driver settings could not be put back.
/// </summary>
internal sealed class CameraPhoto { public string image; public string source; public string capturedAt; public string warning; public bool tested; public bool test; public bool originalSaved; }
internal interface ICameraTransport { object Command(string command, int timeout); }
internal sealed class DccTransport : ICameraTransport {
    /// <summary>
    /// Each call opens a fresh pipe connection, writes one request line and reads one reply line.
    /// The writer and reader leave the pipe open, so only the using block closes it. The reply
    /// after its prefix, with trailing semicolons removed, is parsed as JSON into plain strings,
    /// numbers, arrays or dictionaries.
    /// </summary>
    public object Command(string command, int timeout) {
        using (NamedPipeClientStream pipe=new NamedPipeClientStream(".","DCCPipe",PipeDirection.InOut,PipeOptions.Asynchronous)) {
            try{pipe.Connect(700);}catch(TimeoutException){throw new InvalidOperationException("Open digiCamControl, connect your camera, then scan again.");}
            var writer=new StreamWriter(pipe,new UTF8Encoding(false),1024,true); writer.WriteLine(":;command:dcc;param:"+command); writer.Flush();
            var reader=new StreamReader(pipe,Encoding.UTF8,true,1024,true); var task=reader.ReadLineAsync();
            if(!task.Wait(timeout)) throw new TimeoutException("The camera driver did not respond in time. Check the camera and digiCamControl.");
            var response=task.Result??""; if(!response.StartsWith(":;response:")||response.Length>1000000) throw new InvalidOperationException("Unexpected response from the camera driver.");
            response=response.Substring(":;response:".Length).TrimEnd(';'); if(response.StartsWith("error",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The camera driver rejected this operation. Check the selected camera, JPEG settings, and digiCamControl.");
            try{return new JavaScriptSerializer().DeserializeObject(response);}catch{throw new InvalidOperationException("This digiCamControl version returned an unsupported response. Update the camera driver.");}
        }
    }
}
/// <summary>Talks to a locally installed camera driver. This class never sends image data over the network.</summary>
internal sealed class CameraHardware {
    private readonly ICameraTransport driver;
    private readonly string originals;
    private readonly int captureTimeout;
    /// <summary>
    /// folder is the watched folder for folder mode and is changed by ChooseFolder. cancelled is
    /// volatile because Cancel sets it while WaitForNewPhoto polls it.
    /// </summary>
    private string folder; private volatile bool cancelled;
    /// <summary>
    /// Always taken with Wait(0), so a second scan or capture fails, or reports busy, at once
    /// instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim gate=new SemaphoreSlim(1);
    /// <summary>
    /// Maps hashed ids to driver serials from the latest successful scan; verified holds the ids
    /// whose last capture succeeded.
    /// </summary>
    private readonly Dictionary<string,string> ids=new Dictionary<string,string>();
    private readonly HashSet<string> verified=new HashSet<string>();
    internal CameraHardware(ICameraTransport driver,string originals,string folder,int timeout){this.driver=driver;this.originals=originals;this.folder=folder;captureTimeout=timeout;}
    /// <summary>
    /// Serials are joined into space- and semicolon-separated commands, so whitespace, ';', '|' or
    /// more than 180 characters are refused.
    /// </summary>
    private static string SafeSerial(string serial){if(string.IsNullOrWhiteSpace(serial)||serial.Length>180||Regex.IsMatch(serial,@"[\s;|\r\n]")) throw new InvalidOperationException("The camera driver returned an unsupported camera identifier."); return serial;}
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 serial, always 64 characters, giving callers a stable id
    /// without the raw serial.
    /// </summary>
    private static string Id(string serial){using(SHA256 hash=SHA256.Create())return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(serial))).Replace("-","").ToLowerInvariant();}
    private string Get(string name){return Convert.ToString(driver.Command("get "+name,4000));}
    /// <summary>
    /// Refuses ';', '|', CR or LF because the value is joined into a single request line.
    /// </summary>
    private void Set(string name,string value){ if(value==null||value.IndexOfAny(new[]{';','|','\r','\n'})>=0)throw new InvalidOperationException("The camera setting contains unsupported characters."); driver.Command("set "+name+" "+value,4000);}
    /// <summary>
    /// A string is IEnumerable too, so it is excluded explicitly; at most 20 entries are kept.
    /// </summary>
    private List<string> Serials(){var raw=driver.Command("list cameras",4000) as IEnumerable;if(raw==null||raw is string)throw new InvalidOperationException("The camera driver could not list connected cameras.");var result=new List<string>();foreach(var v in raw){if(result.Count>=20)break;result.Add(SafeSerial(Convert.ToString(v)));}return result;}
    internal object Status(){
        if(!gate.Wait(0))return new{driverRunning=true,folder=folder,cameras=new object[0],folderExists=false,supportHint="A camera operation is in progress."};
        try{
        var cameras=new List<object>();string error=null;bool listed=false;
        // Naming each camera requires selecting it, so the current selection is read first and
        // reselected in the finally, ignoring failure there. Example: two unnamed cameras become
        // Tethered camera 1 and Tethered camera 2.
        try{var serials=Serials();listed=true;var present=new HashSet<string>();var previous=serials.Count>0?Get("camera"):null;try{ids.Clear();foreach(var serial in serials){string id=Id(serial);ids[id]=serial;present.Add(id);Set("camera",serial);string name=Get("property.devicename");if(string.IsNullOrWhiteSpace(name))name="Tethered camera "+(cameras.Count+1);cameras.Add(new{id=id,name=name,tested=verified.Contains(id),hint=Regex.IsMatch(name,@"EOS\s*M\s*10\b",RegexOptions.IgnoreCase)?"EOS M10 is not listed in digiCamControl's published compatibility list. A successful test is required; USB capture is not guaranteed.":"Capabilities depend on the camera model. Run a test capture before use."});}}finally{if(!string.IsNullOrEmpty(previous))try{Set("camera",previous);}catch{}}
        // Verification survives a rescan only for cameras still present; any scan failure forgets
        // all ids and verification and reports the exception message as the hint.
        verified.RemoveWhere(delegate(string id){return !present.Contains(id);});}catch(Exception x){verified.Clear();ids.Clear();error=x.Message;}
        return new{driverRunning=listed,driverInstalled=listed,driverPath=FindDriver()!=null,cameras=cameras,folder=folder,folderExists=!string.IsNullOrEmpty(folder)&&Directory.Exists(folder),supportHint=error??(cameras.Count==0?"No tethered camera detected. Connect a compatible camera in digiCamControl.":"Select a camera and test a capture."),downloadUrl="https://www.digicamcontrol.com/cameras"};
        }finally{gate.Release();}
    }
    internal static string FindDriver(){foreach(string root in new[]{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)}){string p=Path.Combine(root,"digiCamControl","CameraControl.exe");if(File.Exists(p))return p;}return null;}
    internal object OpenDriver(){
        string path=FindDriver();if(path==null)throw new InvalidOperationException("Install digiCamControl from its official download page, then choose Open camera driver again.");
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path){UseShellExecute=false,WindowStyle=System.Diagnostics.ProcessWindowStyle.Minimized});return new{opened=true};
    }
    internal object ChooseFolder(){
        // The folder dialog needs a single-threaded apartment, so it runs on its own STA thread
        // while the caller blocks on Join; cancelling leaves folder unchanged.
        string chosen=null;var thread=new Thread(delegate(){using(FolderBrowserDialog dialog=new FolderBrowserDialog()){dialog.Description="Choose the folder where your camera software saves new photos";dialog.ShowNewFolderButton=true;if(!string.IsNullOrEmpty(folder))dialog.SelectedPath=folder;if(dialog.ShowDialog()==DialogResult.OK)chosen=dialog.SelectedPath;}});thread.SetApartmentState(ApartmentState.STA);thread.Start();thread.Join();if(chosen!=null)folder=chosen;return new{folder=folder,cancelled=chosen==null};
    }
    /// <summary>
    /// Takes effect at the next poll in WaitForNewPhoto; Capture clears the flag when it starts.
    /// </summary>
    internal object Cancel(){cancelled=true;return new{cancelled=true};}
    internal object Capture(string mode,string id,bool test){
        if(!gate.Wait(0))throw new InvalidOperationException("Another camera operation is still running.");
        try{
        cancelled=false;
        // Folder mode passes no nonce, so any image added or rewritten after the baseline counts.
        if(mode=="folder"){if(string.IsNullOrEmpty(folder)||!Directory.Exists(folder))throw new InvalidOperationException("Choose an existing photo folder first.");var baseline=Snapshot(folder);return ImageResult(WaitForNewPhoto(folder,baseline,null,DateTime.UtcNow),"folder",test);} if(mode!="dcc")throw new InvalidOperationException("Choose a supported camera source.");
        // Normal captures need an id from the latest scan and an earlier successful test; the
        // camera list is read again so a camera unplugged since the scan loses its verification.
        string serial;if(id==null||!ids.TryGetValue(id,out serial))throw new InvalidOperationException("Scan cameras and select a connected camera first.");if(!test&&!verified.Contains(id))throw new InvalidOperationException("Run a successful test capture before using this camera.");if(!Serials().Contains(serial)){verified.Remove(id);throw new InvalidOperationException("The selected camera was disconnected. Scan cameras again.");}
        string previous=Get("camera"),sessionFolder=null,template=null,originalSetting=null,prefix="camera.session.";bool setupChanged=false;CameraPhoto result=null;
        try{
        Set("camera",serial);
        // Session properties are tried under camera.session first; if reading fails or the folder
        // is blank, the session prefix is used instead.
        try{sessionFolder=Get(prefix+"folder");template=Get(prefix+"filenametemplate");}catch{sessionFolder=null;}
        if(string.IsNullOrWhiteSpace(sessionFolder)){prefix="session.";sessionFolder=Get(prefix+"folder");template=Get(prefix+"filenametemplate");}if(string.IsNullOrWhiteSpace(sessionFolder)||string.IsNullOrWhiteSpace(template))throw new InvalidOperationException("The camera driver could not read its photo session. Update digiCamControl and create a default session.");if(sessionFolder.IndexOfAny(new[]{';','|','\r','\n'})>=0||template.IndexOfAny(new[]{';','|','\r','\n'})>=0)throw new InvalidOperationException("The driver session uses unsupported characters. Choose a simple session folder and filename template in digiCamControl.");
        // The 32-hex-digit GUID nonce becomes the target filename, so only this shot's file
        // matches in WaitForNewPhoto.
        Directory.CreateDirectory(originals);string nonce="TalvoVex_"+Guid.NewGuid().ToString("N");var baseline=Snapshot(originals);var started=DateTime.UtcNow;try{originalSetting=Get(prefix+"useoriginalfilename");}catch{}
        setupChanged=true; if(string.Equals(originalSetting,"true",StringComparison.OrdinalIgnoreCase))Set(prefix+"useoriginalfilename","false");
        // The command timeout is capped at 45 s, while the file wait uses the full captureTimeout
        // counted from started.
        driver.Command("capture "+Path.Combine(originals,nonce+".jpg"),Math.Min(captureTimeout,45000));
        // Success marks the id verified; the catch removes it on any failure, including timeout
        // and cancellation. Once setupChanged is set, the finally writes back the session folder,
        // template and any read original-filename setting, then reselects the previous camera; a
        // failed restore becomes a warning on a successful result.
        var file=WaitForNewPhoto(originals,baseline,nonce,started);result=ImageResult(file,"dcc",test);verified.Add(id);return result;
        }catch{verified.Remove(id);throw;}finally{if(setupChanged){try{Set(prefix+"folder",sessionFolder);Set(prefix+"filenametemplate",template);if(originalSetting!=null)Set(prefix+"useoriginalfilename",originalSetting);}catch{if(result!=null)result.warning="The shot was received, but the driver output settings could not be restored. Check the session folder in digiCamControl.";}}if(!string.IsNullOrEmpty(previous))try{Set("camera",previous);}catch{if(result!=null)result.warning="The shot was received, but the previous driver camera selection could not be restored. Check digiCamControl before using another app.";}}
        }finally{gate.Release();}
    }
    /// <summary>
    /// Stores each file as "length:ticks" of its last write time, keyed case-insensitively, so
    /// later scans can tell new or rewritten files from untouched ones.
    /// </summary>
    private static Dictionary<string,string>Snapshot(string directory){var result=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);foreach(var file in Directory.GetFiles(directory)){var info=new FileInfo(file);result[file]=info.Length+":"+info.LastWriteTimeUtc.Ticks;}return result;}
    /// <summary>
    /// Polls every 150 ms until captureTimeout past started. A candidate must be a nonempty .jpg,
    /// .jpeg or .png, start with the nonce when given, differ from its baseline entry, keep its
    /// length across a 180 ms pause and decode through ReadPhoto; IO or argument errors skip it
    /// until the next pass.
    /// </summary>
    private string WaitForNewPhoto(string directory,Dictionary<string,string> baseline,string nonce,DateTime started){DateTime deadline=started.AddMilliseconds(captureTimeout);while(DateTime.UtcNow<deadline){if(cancelled)throw new OperationCanceledException("Camera operation cancelled.");foreach(var file in Directory.GetFiles(directory)){if(!Regex.IsMatch(file,@"\.(jpg|jpeg|png)$",RegexOptions.IgnoreCase))continue;if(nonce!=null&&!Path.GetFileName(file).StartsWith(nonce,StringComparison.Ordinal))continue;try{var info=new FileInfo(file);if(info.Length==0)continue;string before;if(baseline.TryGetValue(file,out before)&&before==info.Length+":"+info.LastWriteTimeUtc.Ticks)continue;long length=info.Length;Thread.Sleep(180);info.Refresh();if(info.Length!=length)continue;ReadPhoto(file);return file;}catch(IOException){}catch(ArgumentException){}}Thread.Sleep(150);}throw new TimeoutException("No new complete JPEG/PNG photo arrived. Set your camera to JPEG or RAW+JPEG, check its connection, and try a test capture again.");}
    /// <summary>
    /// Limits are 26,214,400 bytes (25 MB) and 80,000,000 pixels; the product is computed as long
    /// so that, say, 50,000 by 50,000 does not overflow int.
    /// </summary>
    private static byte[] ReadPhoto(string file){var info=new FileInfo(file);if(info.Length>26214400)throw new InvalidOperationException("The captured photo is larger than 25 MB. Choose a smaller JPEG setting.");byte[] bytes=File.ReadAllBytes(file);using(var stream=new MemoryStream(bytes))using(var image=Image.FromStream(stream,true,true)) if((long)image.Width*image.Height>80000000L)throw new InvalidOperationException("The photo dimensions are too large. Choose a smaller JPEG setting.");return bytes;}
    /// <summary>
    /// Bytes 137, 80 match the start of the PNG signature; anything else is labelled JPEG.
    /// originalSaved is true only for driver captures, whose files stay in originals.
    /// </summary>
    private static CameraPhoto ImageResult(string file,string source,bool test){var bytes=ReadPhoto(file);bool png=bytes.Length>4&&bytes[0]==137&&bytes[1]==80;return new CameraPhoto{image="data:image/"+(png?"png":"jpeg")+";base64,"+Convert.ToBase64String(bytes),source=source,tested=true,test=test,capturedAt=DateTime.UtcNow.ToString("o"),originalSaved=source=="dcc"};}
}
