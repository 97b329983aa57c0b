/*
 * Packs photo frames into a zip bundle with a JSON manifest, checks such bundles when reading
 * them, and draws print sheets that put four 3 x 2 inch cards on a 6 x 4 inch page. Export joins
 * these steps. It checks the source bundle with Manifest, copies its manifest and frames, adds one
 * PNG sheet for each page counted by Pages and drawn by Sheet, then writes the whole archive
 * atomically.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
namespace TalvoVex.Native {
/// <summary>
/// The defaults are the only values Manifest accepts: version 1, 8 fps and 900 x 600. Bundle sets
/// only frames, title and date.
/// </summary>
public sealed class FlipbookManifest { public string format="talvovex-flipbook";public int version=1,frames,fps=8,width=900,height=600;public string title,date; }
static class Flipbook {
 internal const int FrameCount=48,Fps=8;
 /// <summary>
 /// The archive is opened with leaveOpen, so disposing it writes the zip directory into the stream
 /// before ToArray runs. Frames are stored uncompressed as Frames/001.jpg onward, numbered from 1.
 /// </summary>
 internal static byte[] Bundle(IList<byte[]> frames,BoothEvent ev){if(frames.Count<4||frames.Count>80)throw new InvalidDataException("A flipbook needs 4–80 frames.");using(var ms=new MemoryStream()){using(var zip=new ZipArchive(ms,ZipArchiveMode.Create,true)){var manifest=new FlipbookManifest{frames=frames.Count,title=ev.title,date=ev.date};using(var s=new StreamWriter(zip.CreateEntry("flipbook.json").Open(),new UTF8Encoding(false)))s.Write(NativeStore.Json().Serialize(manifest));for(int i=0;i<frames.Count;i++){using(var s=zip.CreateEntry("Frames/"+(i+1).ToString("000")+".jpg",CompressionLevel.NoCompression).Open())s.Write(frames[i],0,frames[i].Length);}}return ms.ToArray();}}
 internal static FlipbookManifest Manifest(ZipArchive archive){
  // These limits are checked before any entry is read: at most 100 entries, at most 120,000,000
  // declared uncompressed bytes, and no two names that differ only by case.
  if(archive.Entries.Count>100||archive.Entries.Sum(e=>e.Length)>120000000L||archive.Entries.GroupBy(e=>e.FullName,StringComparer.OrdinalIgnoreCase).Any(g=>g.Count()>1))throw new InvalidDataException("Invalid flipbook archive.");
  var entry=archive.GetEntry("flipbook.json");if(entry==null||entry.Length>10000)throw new InvalidDataException("This flipbook bundle is incomplete.");FlipbookManifest m;using(var s=new StreamReader(entry.Open()))m=NativeStore.Json().Deserialize<FlipbookManifest>(s.ReadToEnd());
  // Any manifest value other than the fixed defaults is rejected, as is a missing title or one
  // over 200 characters.
  if(m==null||m.format!="talvovex-flipbook"||m.version!=1||m.frames<4||m.frames>80||m.width!=900||m.height!=600||m.fps!=8||m.title==null||m.title.Length>200)throw new InvalidDataException("Unsupported flipbook bundle.");
  // Frames 1 through m.frames must each exist and hold 1 to 2,000,000 bytes. Sheet and Export rely
  // on this when they open entries without a null check.
  for(int i=1;i<=m.frames;i++){var f=archive.GetEntry("Frames/"+i.ToString("000")+".jpg");if(f==null||f.Length<1||f.Length>2000000L)throw new InvalidDataException("A flipbook frame is missing or too large.");}return m;}
 /// <summary>
 /// This is ceiling division. 48 frames give 12 pages, and 5 frames give 2 pages, the second with
 /// one card.
 /// </summary>
 internal static int Pages(FlipbookManifest manifest){return(manifest.frames+3)/4;}
 /// <summary>
 /// A 1800 x 1200 bitmap at 300 dpi is 6 x 4 inches. Card c sits at (c%2*900, c/2*600), so c=3
 /// lands at (900,600). The photo fills 760 x 510 to the right of a 110 px strip that holds the
 /// labels. The caller owns the returned bitmap, and it is disposed here if drawing throws.
 /// </summary>
 internal static Bitmap Sheet(ZipArchive archive,FlipbookManifest manifest,int page){if(page<0||page>=Pages(manifest))throw new ArgumentOutOfRangeException("page");var bmp=new Bitmap(1800,1200,PixelFormat.Format24bppRgb);bmp.SetResolution(300,300);try{using(var g=Graphics.FromImage(bmp)){g.Clear(Color.White);g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;g.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;for(int c=0;c<4;c++){int index=page*4+c;if(index>=manifest.frames)break;int x=c%2*900,y=c/2*600;using(var bg=new SolidBrush(Color.FromArgb(248,245,237)))g.FillRectangle(bg,x,y,900,600);using(var s=archive.GetEntry("Frames/"+(index+1).ToString("000")+".jpg").Open())using(var img=Image.FromStream(s)){if(img.Width!=manifest.width||img.Height!=manifest.height)throw new InvalidDataException("Flipbook frame dimensions are too large.");Composer.Fit(g,img,new RectangleF(x+110,y+45,760,510),null);}
// The dashed border is 899 x 599, so it stays inside its own 900 x 600 card.
using(var nb=new Font("Segoe UI",22,FontStyle.Bold,GraphicsUnit.Pixel))using(var cap=new Font("Segoe UI",15,FontStyle.Regular,GraphicsUnit.Pixel)){PaintKit.Text(g,(index+1).ToString("00")+" / "+manifest.frames,nb,Color.FromArgb(42,39,32),new Rectangle(x+12,y+24,94,45),ContentAlignment.MiddleLeft);PaintKit.Text(g,manifest.title,cap,Color.FromArgb(75,69,55),new Rectangle(x+110,y+7,755,31),ContentAlignment.MiddleLeft);PaintKit.Text(g,"BIND LEFT",cap,Color.FromArgb(100,96,86),new Rectangle(x+8,y+526,100,35),ContentAlignment.MiddleLeft);}using(var border=new Pen(Color.FromArgb(130,130,130),1){DashStyle=System.Drawing.Drawing2D.DashStyle.Dash})g.DrawRectangle(border,x,y,899,599);}}return bmp;}catch{bmp.Dispose();throw;}}
 /// <summary>
 /// The source is checked before copying, and the output is built fully in memory before
 /// AtomicWrite replaces the destination.
 /// </summary>
 internal static void Export(string bundle,string destination){if(string.Equals(Path.GetFullPath(bundle),Path.GetFullPath(destination),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Choose a separate export file.");using(var file=File.OpenRead(bundle))using(var r=new ZipArchive(file,ZipArchiveMode.Read,false)){var m=Manifest(r);using(var bytes=new MemoryStream()){using(var z=new ZipArchive(bytes,ZipArchiveMode.Create,true)){foreach(var name in new[]{"flipbook.json"}.Concat(Enumerable.Range(1,m.frames).Select(i=>"Frames/"+i.ToString("000")+".jpg"))){using(var s=r.GetEntry(name).Open())using(var o=z.CreateEntry(name,CompressionLevel.NoCompression).Open())s.CopyTo(o);}for(int p=0;p<Pages(m);p++){using(var sheet=Sheet(r,m,p))using(var s=z.CreateEntry("PrintSheets/"+(p+1).ToString("00")+".png").Open())sheet.Save(s,ImageFormat.Png);}using(var s=new StreamWriter(z.CreateEntry("PRINT-ME.txt").Open()))s.Write("Print the numbered sheets on 6 x 4 inch LANDSCAPE paper at 100% / actual size, preferably borderless. Each card is 3 x 2 inches. Cut along the dashed lines, stack frames 01 through "+m.frames+", then bind the left edge. Check your printer's paper and margin settings before printing the full set.");}  NativeStore.AtomicWrite(destination,bytes.ToArray());}}}}
}
