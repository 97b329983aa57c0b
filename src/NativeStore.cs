/*
 * Keeps a photo booth studio in one folder: studio.json holds the event and capture index, Photos
 * and Templates hold the files it points to, and activation.dat holds credentials encrypted for
 * the current Windows user. Every index change is checked and normalized by ValidateState, then
 * written through AtomicWrite. Restore and ImportBrowser follow the same order: clone State, merge
 * the incoming records into the clone, check everything, write only missing files, then Commit the
 * clone. Backup, Restore and ImportBrowser use Files to find which relative paths the index refers
 * to.
 */
using System; using System.Collections.Generic; using System.Collections.Specialized; using System.Drawing; using System.Drawing.Imaging; using System.IO; using System.IO.Compression; using System.Linq; using System.Runtime.InteropServices; using System.Text.RegularExpressions; using System.Web.Script.Serialization; using System.Windows.Forms;
namespace TalvoVex.Native {
/// <summary>
/// Stored paths are relative with forward slashes, such as "Photos/x.png", and must go through
/// Resolve before touching disk.
/// </summary>
public sealed class NativeStore{
  /// <summary>
  /// Flags 9 combine MOVEFILE_REPLACE_EXISTING (1) and MOVEFILE_WRITE_THROUGH (8), so the temp file
  /// replaces the target and the move is flushed before the call returns.
  /// </summary>
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)][return:MarshalAs(UnmanagedType.Bool)]static extern bool MoveFileEx(string existing,string destination,int flags);
  /// <summary>
  /// A new serializer is built on each call, with limits of 350,000,000 characters and 80 nesting
  /// levels.
  /// </summary>
  internal static JavaScriptSerializer Json(){return new JavaScriptSerializer{MaxJsonLength=350000000,RecursionLimit=80};}
  /// <summary>
  /// State and Auth are replaced as whole objects by Commit and ImportBrowser; Root is the full
  /// path and is used as the containment prefix in Resolve.
  /// </summary>
  public readonly string Root;public NativeState State;public Credentials Auth;
  /// <summary>
  /// A studio.json that cannot be parsed throws and points to the .bak copy made by AtomicWrite; a
  /// parsed one is still passed through ValidateState. A missing activation.dat is replaced at once
  /// with empty credentials.
  /// </summary>
  public NativeStore(string root){Root=Path.GetFullPath(root);Directory.CreateDirectory(Root);Directory.CreateDirectory(Path.Combine(Root,"Photos"));Directory.CreateDirectory(Path.Combine(Root,"Templates"));string s=Path.Combine(Root,"studio.json");if(File.Exists(s)){try{State=Json().Deserialize<NativeState>(File.ReadAllText(s));}catch(Exception ex){throw new InvalidDataException("Your studio data could not be read. A backup may be available at "+s+".bak. Your files have been kept.",ex);}ValidateState(State);}else State=new NativeState();string a=Path.Combine(Root,"activation.dat");if(File.Exists(a)){try{Auth=Json().Deserialize<Credentials>(System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(a),null,System.Security.Cryptography.DataProtectionScope.CurrentUser)));}catch(Exception ex){throw new InvalidDataException("Activation belongs to another Windows account or is damaged. Your photos are safe. Restore this folder under the original Windows account.",ex);}}else{Auth=new Credentials();SaveAuth();}}
  /// <summary>
  /// Falls back to the first event when activeEventId matches none, and gives null when there are
  /// no events.
  /// </summary>
  public BoothEvent Selected{get{return State.events.Find(e=>e.id==State.activeEventId)??State.events.FirstOrDefault();}}
  /// <summary>
  /// The GUID makes the temp name unique, and CreateNew fails rather than reuse a file. If the
  /// target exists, it is copied to .bak before being replaced. When the move fails, finally
  /// deletes the leftover temp file, so the target keeps its old contents.
  /// </summary>
  internal static void AtomicWrite(string file,byte[] bytes){string tmp=file+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(FileStream f=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(bytes,0,bytes.Length);f.Flush(true);}if(File.Exists(file)){File.Copy(file,file+".bak",true);if(!MoveFileEx(tmp,file,9))throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),"Could not commit the studio file. Your previous data has been kept.");}else File.Move(tmp,file);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
  /// <summary>
  /// Validating first means an index that breaks the rules is never written, and it also normalizes
  /// values such as shot counts before serialization.
  /// </summary>
  public void Save(){ValidateState(State);AtomicWrite(Path.Combine(Root,"studio.json"),System.Text.Encoding.UTF8.GetBytes(Json().Serialize(State)));}
  public void SaveAuth(){AtomicWrite(Path.Combine(Root,"activation.dat"),System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(Json().Serialize(Auth)),null,System.Security.Cryptography.DataProtectionScope.CurrentUser));}
  /// <summary>
  /// The prefix check includes a trailing separator, so a root of C:\Studio does not accept
  /// C:\Studio2\x. Paths like "Photos/../../x" are normalized first and then rejected.
  /// </summary>
  public string Resolve(string relative){if(string.IsNullOrEmpty(relative)||Path.IsPathRooted(relative))throw new InvalidDataException("Invalid studio file path.");string f=Path.GetFullPath(Path.Combine(Root,relative));if(!f.StartsWith(Root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("A file is outside the studio folder.");return f;}
  /// <summary>
  /// Files are written before the record joins the index. If Save fails, the record is removed
  /// again, so State keeps matching studio.json.
  /// </summary>
  public CaptureRecord SaveCapture(byte[] bytes,string eventId,string type,string extension,byte[] bundle=null,string fingerprint=""){if(!State.events.Any(e=>e.id==eventId))throw new InvalidDataException("Create an event first.");if(!new[]{"png","jpg","gif","avi"}.Contains(extension))throw new InvalidDataException("Unsupported capture format.");CaptureRecord c=new CaptureRecord{eventId=eventId,type=type,ext=extension,sourceFingerprint=fingerprint};c.file="Photos/"+c.id+"."+extension;AtomicWrite(Resolve(c.file),bytes);if(bundle!=null){c.bundleFile="Photos/"+c.id+".flipbook.zip";AtomicWrite(Resolve(c.bundleFile),bundle);}State.captures.Add(c);try{Save();}catch{State.captures.Remove(c);throw;}return c;}
  /// <summary>
  /// Keeps the file's own bytes when its extension passes SafeTemplatePath. Any other image that
  /// decodes (BMP, GIF, TIFF) is re-encoded to PNG, so backups and studio.json accept its path.
  /// </summary>
  public string ImportTemplate(string source){byte[] b=File.ReadAllBytes(source);ValidateImage(b,10000000);string rel="Templates/"+Guid.NewGuid().ToString("N")+Path.GetExtension(source).ToLowerInvariant();if(!SafeTemplatePath(rel)){rel=Path.ChangeExtension(rel,".png");using(MemoryStream ms=new MemoryStream(b))using(var img=new Bitmap(ms))b=Composer.Png(img);}AtomicWrite(Resolve(rel),b);return rel;}
  /// <summary>
  /// The byte limit is checked before decoding. The product is cast to long to avoid int overflow:
  /// 6000×5000 = 30,000,000 passes, but 6001×5000 fails.
  /// </summary>
  public static void ValidateImage(byte[] bytes,int maxBytes){if(bytes.Length>maxBytes)throw new InvalidDataException("The image is too large.");using(MemoryStream ms=new MemoryStream(bytes))using(var img=Image.FromStream(ms)){if(img.Width<1||img.Height<1||(long)img.Width*img.Height>30000000L)throw new InvalidDataException("The image exceeds 30 megapixels.");}}
  /// <summary>
  /// Both checks and repairs in place: version 1 becomes 2, an unknown layout becomes "strip", and
  /// shots and countdown are clamped, so shots 0→1 and 7→4. Chroma values fall back to defaults
  /// when they are not finite. Each capture's ext is re-derived from its file name, and an unknown
  /// type is inferred from it: "Photos/a.mp4" with type "clip" becomes "video".
  /// </summary>
  internal static void ValidateState(NativeState state){if(state==null||(state.version!=1&&state.version!=2)||state.events==null||state.captures==null)throw new InvalidDataException("Unsupported studio data.");state.version=2;if(state.events.Count>10000||state.captures.Count>100000)throw new InvalidDataException("The studio index is too large.");var events=new HashSet<string>();foreach(var e in state.events){if(e==null||!SafeId(e.id)||!events.Add(e.id)||string.IsNullOrWhiteSpace(e.title)||e.title.Length>200)throw new InvalidDataException("Invalid event data.");if(!new[]{"strip","grid","classic"}.Contains(e.layout))e.layout="strip";e.shots=Math.Max(1,Math.Min(4,e.shots));e.countdown=Math.Max(1,Math.Min(10,e.countdown));if(e.design==null)e.design=new PrintDesign();if(e.design.frameLayouts==null)e.design.frameLayouts=new Dictionary<string,List<PhotoFrame>>();if(e.chroma==null)e.chroma=new ChromaSettings();if(!string.IsNullOrEmpty(e.chroma.backgroundFile)&&!SafeTemplatePath(e.chroma.backgroundFile))throw new InvalidDataException("Invalid chroma background.");e.chroma.tolerance=FiniteBound(e.chroma.tolerance,5,160,55);e.chroma.softness=FiniteBound(e.chroma.softness,1,100,30);e.chroma.spill=FiniteBound(e.chroma.spill,0,100,50);}var captures=new HashSet<string>();foreach(var c in state.captures){if(c==null||!SafeId(c.id)||!captures.Add(c.id)||!events.Contains(c.eventId)||!SafeMediaPath(c.file)||(!string.IsNullOrEmpty(c.bundleFile)&&!SafeBundlePath(c.bundleFile))||(!string.IsNullOrEmpty(c.sourceFingerprint)&&!Regex.IsMatch(c.sourceFingerprint,"^[a-f0-9]{64}$")))throw new InvalidDataException("Invalid gallery data.");c.ext=Path.GetExtension(c.file).TrimStart('.').ToLowerInvariant();if(!new[]{"photo","photoman","gif","boomerang","video","flipbook"}.Contains(c.type))c.type=new[]{"avi","webm","mp4"}.Contains(c.ext)?"video":(c.ext=="gif"?"gif":"photo");}}
  /// <summary>
  /// Example: tolerance 200 → 160, NaN → 55.
  /// </summary>
  private static double FiniteBound(double value,double min,double max,double fallback){return double.IsNaN(value)||double.IsInfinity(value)?fallback:Math.Max(min,Math.Min(max,value));}
  /// <summary>
  /// Null is treated as an empty string, which fails the match.
  /// </summary>
  internal static bool SafeTemplatePath(string path){return Regex.IsMatch(path??"","^Templates/[a-zA-Z0-9_-]+\\.(png|jpg|jpeg|webp)$");}
  internal static bool SafeBundlePath(string path){return Regex.IsMatch(path??"","^Photos/[a-zA-Z0-9_-]{1,80}\\.flipbook\\.zip$");}
  /// <summary>
  /// This lists every relative path the index refers to, skipping empty entries and duplicates. It
  /// relies on design and chroma being non-null, which ValidateState guarantees. Templates count
  /// only when customTemplateEnabled is set.
  /// </summary>
  private static IEnumerable<string> Files(NativeState state){return state.captures.Select(c=>c.file).Concat(state.captures.Select(c=>c.bundleFile)).Concat(state.events.Where(e=>e.design.customTemplateEnabled).Select(e=>e.design.templateFile)).Concat(state.events.Select(e=>e.chroma.backgroundFile)).Where(f=>!string.IsNullOrEmpty(f)).Distinct();}
  internal static bool SafeId(string id){return id!=null&&Regex.IsMatch(id,"^[a-zA-Z0-9_-]{1,80}$");}
  internal static bool SafeMediaPath(string path){return path!=null&&Regex.IsMatch(path,"^Photos/[a-zA-Z0-9_-]{1,80}\\.(png|jpg|jpeg|gif|avi|webm|mp4)$");}
  /// <summary>
  /// Save runs first so the zipped studio.json matches State. With CreateNew, an existing
  /// destination throws instead of being overwritten. Entries are named by their relative paths,
  /// which Restore looks up again.
  /// </summary>
  public void Backup(string destination){Save();string target=Path.GetFullPath(destination);using(FileStream f=new FileStream(target,FileMode.CreateNew))using(ZipArchive zip=new ZipArchive(f,ZipArchiveMode.Create)){AddFile(zip,Path.Combine(Root,"studio.json"),"studio.json");foreach(string rel in Files(State)){string file=Resolve(rel);if(!File.Exists(file))throw new FileNotFoundException("Cannot back up a missing photo or template.",file);AddFile(zip,file,rel);}}}
  /// <summary>
  /// Each file is streamed into its entry rather than read into memory.
  /// </summary>
  private static void AddFile(ZipArchive zip,string source,string name){ZipArchiveEntry entry=zip.CreateEntry(name,CompressionLevel.Optimal);using(Stream output=entry.Open())using(FileStream input=File.OpenRead(source))input.CopyTo(output);}
  /// <summary>
  /// Entry Length is the uncompressed size, so the limits bound the extracted data: 25 MB for the
  /// manifest, 10 GB in total and 150 MB per file. On id clashes the local event or capture is
  /// kept, and only new captures are counted. All entries are checked before the first write,
  /// existing files are never overwritten, and the index is committed last.
  /// </summary>
  public int Restore(string source){using(FileStream f=File.OpenRead(source))using(ZipArchive zip=new ZipArchive(f,ZipArchiveMode.Read)){ZipArchiveEntry manifest=zip.GetEntry("studio.json");if(manifest==null||manifest.Length>25000000)throw new InvalidDataException("This is not a TalvoVex studio backup.");NativeState incoming;using(StreamReader r=new StreamReader(manifest.Open()))incoming=Json().Deserialize<NativeState>(r.ReadToEnd());ValidateState(incoming);if(zip.Entries.Count>100001||zip.Entries.Sum(e=>e.Length)>10000000000L)throw new InvalidDataException("This backup is too large.");NativeState merged=CloneState();int added=0;foreach(BoothEvent e in incoming.events)if(!merged.events.Any(v=>v.id==e.id))merged.events.Add(e);foreach(CaptureRecord c in incoming.captures)if(!merged.captures.Any(v=>v.id==c.id)){merged.captures.Add(c);added++;}List<string> files=Files(incoming).ToList();foreach(string rel in files){Resolve(rel);if(!SafeMediaPath(rel)&&!SafeBundlePath(rel)&&!SafeTemplatePath(rel))throw new InvalidDataException("Invalid backup entry.");ZipArchiveEntry entry=zip.GetEntry(rel);if(entry==null||entry.Length>150000000)throw new InvalidDataException("A photo is missing or too large in the backup.");}foreach(string rel in files){string target=Resolve(rel);if(!File.Exists(target))using(MemoryStream s=new MemoryStream()){using(Stream input=zip.GetEntry(rel).Open())input.CopyTo(s);AtomicWrite(target,s.ToArray());}}Commit(merged);return added;}}
  /// <summary>
  /// The JSON round-trip gives a deep copy, so merging cannot change the live State before Commit.
  /// </summary>
  private NativeState CloneState(){return Json().Deserialize<NativeState>(Json().Serialize(State));}
  /// <summary>
  /// Media stays empty and no activation fields are set, so the export carries only events with
  /// their template and chroma artwork. Each piece of artwork is limited to 10 MB and embedded as a
  /// base64 data URL.
  /// </summary>
  public void ExportSettings(string target){BrowserExport export=new BrowserExport{format="talvovex-native-import",version=1,events=CloneState().events,media=new List<BrowserMedia>(),layouts=new List<BrowserLayout>()};foreach(BoothEvent e in export.events)if(e.design.customTemplateEnabled){byte[] art=File.ReadAllBytes(Resolve(e.design.templateFile));if(art.Length>10000000)throw new InvalidDataException("Artwork is too large to export as event settings. Use a studio backup instead.");export.layouts.Add(new BrowserLayout{eventId=e.id,data="data:image/png;base64,"+Convert.ToBase64String(art)});}export.backgrounds=new List<BrowserLayout>();foreach(BoothEvent e in export.events)if(!string.IsNullOrEmpty(e.chroma.backgroundFile)){byte[] art=File.ReadAllBytes(Resolve(e.chroma.backgroundFile));ValidateImage(art,10000000);export.backgrounds.Add(new BrowserLayout{eventId=e.id,data="data:image/png;base64,"+Convert.ToBase64String(art)});}AtomicWrite(target,System.Text.Encoding.UTF8.GetBytes(Json().Serialize(export)));}
  /// <summary>
  /// If Save throws, the previous State is put back, so memory and disk stay in step.
  /// </summary>
  private void Commit(NativeState state){NativeState old=State;State=state;try{Save();}catch{State=old;throw;}}
  /// <summary>
  /// Each event's artwork is re-encoded to PNG under a new random name, so the stored file never
  /// keeps the browser's format or name. The imported templateFile is always cleared first. All
  /// files are only held in memory until validation has passed, and only those the merged index
  /// references are written, so the artwork of a skipped event leaves no file behind.
  /// </summary>
  public int ImportBrowser(string source,bool importActivation){if(new FileInfo(source).Length>250000000L)throw new InvalidDataException("Import up to 250 MB at a time.");BrowserExport incoming=Json().Deserialize<BrowserExport>(File.ReadAllText(source));if(incoming==null||incoming.format!="talvovex-native-import"||incoming.version!=1||incoming.events==null||incoming.media==null||incoming.layouts==null)throw new InvalidDataException("Choose the export from TalvoVex's browser migration tool.");NativeState incomingState=new NativeState{events=incoming.events};ValidateState(incomingState);NativeState merged=CloneState();Dictionary<string,byte[]> files=new Dictionary<string,byte[]>();int added=0;foreach(BoothEvent e in incoming.events){if(!string.IsNullOrEmpty(e.chroma.backgroundFile)){BrowserLayout layout=incoming.backgrounds==null?null:incoming.backgrounds.FirstOrDefault(b=>b.eventId==e.id);if(layout==null)throw new InvalidDataException("A chroma background is missing from the export.");byte[] art=DecodeData(layout.data,10000000);ValidateImage(art,10000000);e.chroma.backgroundFile="Templates/"+Guid.NewGuid().ToString("N")+".png";using(MemoryStream ms=new MemoryStream(art))using(var img=Image.FromStream(ms))using(MemoryStream png=new MemoryStream()){img.Save(png,System.Drawing.Imaging.ImageFormat.Png);files[e.chroma.backgroundFile]=png.ToArray();}}BrowserLayout l=incoming.layouts.FirstOrDefault(x=>x.eventId==e.id);e.design.templateFile="";if(e.design.customTemplateEnabled){if(l==null)throw new InvalidDataException("A custom layout is missing from the export.");byte[] art=DecodeData(l.data,10000000);ValidateImage(art,10000000);string rel="Templates/"+Guid.NewGuid().ToString("N")+".png";using(MemoryStream ms=new MemoryStream(art))using(var img=Image.FromStream(ms))using(MemoryStream png=new MemoryStream()){img.Save(png,System.Drawing.Imaging.ImageFormat.Png);files[rel]=png.ToArray();}e.design.templateFile=rel;}if(!merged.events.Any(v=>v.id==e.id))merged.events.Add(e);}
  // Media ids that already exist are skipped before decoding. Video bytes are only size-checked,
  // while image bytes must also decode. The file name is built from the id and ext, which
  // ValidateState later checks against SafeMediaPath.
  foreach(BrowserMedia m in incoming.media){if(!SafeId(m.id)||!merged.events.Any(e=>e.id==m.eventId)||!new[]{"png","jpg","jpeg","gif","webm","mp4"}.Contains(m.ext??""))throw new InvalidDataException("Invalid media in the export.");if(merged.captures.Any(c=>c.id==m.id))continue;byte[] bytes=DecodeData(m.data,100000000);if(m.ext!="webm"&&m.ext!="mp4")ValidateImage(bytes,100000000);CaptureRecord c=new CaptureRecord{id=m.id,eventId=m.eventId,type=m.type,ext=m.ext,createdAt=m.createdAt,file="Photos/"+m.id+"."+m.ext};files[c.file]=bytes;merged.captures.Add(c);added++;}
  // Activation is refused when this installation already has a key under a different
  // installationId. Only files the merged index references and that do not yet exist are written,
  // so the artwork of an event whose id was already present is dropped. Credentials are saved only
  // after the index commits.
  ValidateState(merged);if(importActivation&&!string.IsNullOrEmpty(Auth.key)&&Auth.installationId!=incoming.installationId)throw new InvalidOperationException("This desktop installation already has an activation key. Import pictures without replacing activation.");if(importActivation&&(!Regex.IsMatch(incoming.installationId??"","^SB-[0-9A-F]{8}-[0-9A-F]{4}-4[0-9A-F]{3}-[89AB][0-9A-F]{3}-[0-9A-F]{12}$")||!ValidKey(incoming.licenseKey)||!ValidKey(incoming.trialKey)))throw new InvalidDataException("Invalid activation in the export.");HashSet<string> referenced=new HashSet<string>(Files(merged));foreach(var pair in files)if(referenced.Contains(pair.Key)&&!File.Exists(Resolve(pair.Key)))AtomicWrite(Resolve(pair.Key),pair.Value);Commit(merged);if(importActivation){Auth.installationId=incoming.installationId;Auth.key=incoming.licenseKey??"";Auth.trialKey=incoming.trialKey??"";SaveAuth();}return added;}
  /// <summary>
  /// An empty or null key passes, meaning no key.
  /// </summary>
  static bool ValidKey(string value){return string.IsNullOrEmpty(value)||Regex.IsMatch(value,"^SB2\\.[A-Za-z0-9_-]{43}$");}
  /// <summary>
  /// Base64 grows data by 4/3, so limit×1.4 leaves room for that plus the prefix; with a 10,000,000
  /// limit, up to 14,000,000 characters are accepted. Only the text after the first comma is
  /// decoded, and the media type is not examined.
  /// </summary>
  static byte[] DecodeData(string data,int limit){if(data==null||data.Length>limit*1.4)throw new InvalidDataException("An exported file is too large.");int comma=data.IndexOf(',');if(!data.StartsWith("data:")||comma<0)throw new InvalidDataException("An exported file is invalid.");byte[] bytes=Convert.FromBase64String(data.Substring(comma+1));if(bytes.Length>limit)throw new InvalidDataException("An exported file is too large.");return bytes;}
}
}
