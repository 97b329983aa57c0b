/*
 * Main studio window of a photo booth. Every screen is rebuilt from scratch in the shared content
 * panel by NavigateApproved, keyed by the page string. The busy and cameraTransition flags gate
 * navigation, event changes, chroma editing and license checks while a capture or camera change
 * runs. Event edits change store.State first, then save, and put the old values back if the save
 * throws. Two timers work alongside: one pushes keyed webcam frames to the booth preview, and one
 * polls the Photoman transfer folder until StopPhotoman stops it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace TalvoVex.Native {
 internal sealed partial class StudioForm:Form{
  /// <summary>
  /// chromaPreview keys only the live preview frames. The Photoman timer fires every 600 ms, and
  /// its handler is attached in SetupFeatures.
  /// </summary>
  readonly ChromaProcessor chromaPreview=new ChromaProcessor();readonly ChromaProcessor captureChroma=new ChromaProcessor();readonly System.Windows.Forms.Timer photomanTimer=new System.Windows.Forms.Timer{Interval=600};
  PhotomanInbox photomanInbox;PhotomanView photomanView;
  /// <summary>
  /// Each StopPhotoman call increments photomanGeneration, so a generation value read before a stop
  /// no longer matches afterwards.
  /// </summary>
  string photomanEventId;string photomanMessage="Choose the folder used by your camera transfer software.";bool photomanImporting,photomanStarting;int photomanGeneration,photomanImported,photomanSkipped;
  CaptureRecord photomanLatest;
  readonly NativeStore store;readonly NativeLicense license;readonly PublicConfig config;
  readonly Panel content=new Panel{Dock=DockStyle.Fill};readonly Label subscription=new Label{AutoSize=false,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(20,0,0,0)};readonly Label status=new Label{Dock=DockStyle.Bottom,Height=30,Padding=new Padding(18,5,0,0),ForeColor=Ui.Muted};
  readonly ComboBox eventChoice=new StudioCombo{DropDownStyle=ComboBoxStyle.DropDownList,Width=300,Dock=DockStyle.Right};readonly System.Windows.Forms.Timer previewTimer=new System.Windows.Forms.Timer{Interval=120};readonly System.Windows.Forms.Timer licenseTimer=new System.Windows.Forms.Timer{Interval=30000};
  /// <summary>
  /// busy is set only inside Run. The page field holds the current page key, and Navigate(page)
  /// uses it to rebuild the current screen after changes.
  /// </summary>
  readonly IWebcam webcam;CameraHardware hardware;bool busy,updatingEvents,closing,cameraTransition;string page="events",mode="photo",cloudToken="";PreviewSurface preview;CancellationTokenSource cancellation;Task captureTask;bool hardwareTested,activationRequested;
  readonly EventWaitHandle wake;readonly System.Windows.Forms.Timer wakeTimer=new System.Windows.Forms.Timer{Interval=500};readonly Dictionary<string,StudioButton> navigation=new Dictionary<string,StudioButton>();
  Label breadcrumb;StudioButton startCaptureButton,cancelCaptureButton;readonly WorkflowNotice workflowNotice=new WorkflowNotice();Func<string,DialogResult> confirmUnsaved;StudioButton cameraPowerButton,cameraIndicator;Label boothReadiness;int galleryPage;bool galleryAll;CancellationTokenSource connectionCancellation;
  /// <summary>
  /// The new token goes into store.Auth before saving; if SaveAuth throws, the previous token is
  /// restored and the error is rethrown. The cloudToken field changes only after a successful save,
  /// and a cancelled dialog returns false with nothing changed.
  /// </summary>
  bool ConfigureQr(){using(QrSetupDialog d=new QrSetupDialog(cloudToken,new LocalQrConnection())){if(d.ShowDialog(this)!=DialogResult.OK)return false;var token=store.Auth.cloudToken;store.Auth.cloudToken=d.Token;try{store.SaveAuth();}catch{store.Auth.cloudToken=token;throw;}cloudToken=d.Token;return true;}}
  /// <summary>
  /// The archive stays open until printing ends, because PrintPage draws each sheet from it on
  /// demand. The paper search matches 400 x 600 in hundredths of an inch, which is 4 x 6 inches,
  /// within 12 either way. BeginPrint resets the sheet index, so a preview followed by printing
  /// starts again at the first sheet. The chosen printer is saved only after the print dialog is
  /// confirmed.
  /// </summary>
  void PrintFlipbook(CaptureRecord record,bool previewOnly){using(var file=File.OpenRead(store.Resolve(record.bundleFile)))using(var archive=new ZipArchive(file,ZipArchiveMode.Read))using(var document=new PrintDocument()){var frames=Flipbook.Manifest(archive);document.DocumentName="TalvoVex Flipbook - "+frames.title;if(!string.IsNullOrEmpty(store.State.printer)&&PrinterSettings.InstalledPrinters.Cast<string>().Contains(store.State.printer))document.PrinterSettings.PrinterName=store.State.printer;if(!document.PrinterSettings.IsValid)throw new InvalidOperationException("No Windows printer is available. Export the print kit or install your printer first.");document.DefaultPageSettings.Landscape=true;document.DefaultPageSettings.Margins=new Margins(0,0,0,0);var paper=document.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p=>Math.Abs(p.Width-400)<12&&Math.Abs(p.Height-600)<12);if(paper!=null)document.DefaultPageSettings.PaperSize=paper;using(var setup=new PageSetupDialog{Document=document,AllowMargins=true,AllowPrinter=true})if(setup.ShowDialog(this)!=DialogResult.OK)return;int i=0;document.BeginPrint+=(s,e)=>i=0;document.PrintPage+=(s,e)=>{using(var bitmap=Flipbook.Sheet(archive,frames,i)){e.Graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;e.Graphics.DrawImage(bitmap,e.PageBounds);}i++;e.HasMorePages=i<Flipbook.Pages(frames);};if(previewOnly){using(var preview=new PrintPreviewDialog{Document=document,Width=1000,Height=750})preview.ShowDialog(this);}else using(var print=new PrintDialog{Document=document,UseEXDialog=true,AllowSomePages=false})if(print.ShowDialog(this)==DialogResult.OK){store.State.printer=document.PrinterSettings.PrinterName;store.Save();document.Print();}}}
  /// <summary>
  /// When no processor is passed, a temporary one is created, the method calls itself with it, and
  /// the processor is disposed afterwards. The keyed intermediate bitmap is disposed as soon as the
  /// filter has produced the result.
  /// </summary>
  Bitmap ProcessPhoto(Image source,BoothEvent ev,ChromaProcessor processor=null){if(processor==null){using(processor=new ChromaProcessor())return ProcessPhoto(source,ev,processor);}using(var chroma=processor.Apply(source,ev.chroma,store,0))return Composer.Filter(chroma,ev.filter);}
  /// <summary>
  /// A Photoman photo after chroma key and filter; with the event print layout it is placed in the
  /// event's print, otherwise kept at its own size. The source is disposed when ownSource is set.
  /// </summary>
  Bitmap SourceCanvas(BoothEvent ev,Image source,bool ownSource,bool useLayout){try{var photo=ProcessPhoto(source,ev);if(!useLayout)return photo;using(photo)return Composer.Render(ev,new[]{photo},store,false);}finally{if(ownSource)source.Dispose();}}
  /// <summary>
  /// Takes ownership of canvas and disposes it once the PNG bytes have been produced.
  /// </summary>
  byte[] SavePhotomanPainting(Bitmap canvas,string eventId,bool useLayout,string fingerprint){using(canvas)return Composer.Png(canvas);}
  /// <summary>
  /// The preview timer tick: the newest webcam frame, chroma keyed at preview size, goes to the
  /// booth's preview surface, which owns it from then on, also while a capture runs. The first
  /// live frame after connecting clears the "Enable your camera" prompt and marks the booth ready.
  /// </summary>
  void Preview(object sender,EventArgs e){if(page!="booth"||preview==null||preview.IsDisposed||store.Selected==null)return;using(var frame=webcam.Preview()){if(frame==null)return;if(cameraPowerButton!=null&&cameraPowerButton.Text=="Enable camera"){preview.Overlay="";preview.SmallText=store.Selected.title;RefreshBoothReadiness();}preview.SetFrame(chromaPreview.Apply(frame,store.Selected.chroma,store,960));}}
  /// <summary>
  /// Every Photoman timer tick runs one import pass (ImportPhotomanAsync), which skips a tick while
  /// the previous pass is still importing.
  /// </summary>
  void SetupFeatures(){photomanTimer.Tick+=(s,ev)=>RunPhotomanPoll();}
  /// <summary>
  /// The preview timer stops while the dialog is open, because the dialog pulls its own frames
  /// through webcam.Preview. The timer restarts only if the booth page is still showing. The chroma
  /// settings are saved only when the dialog returns OK.
  /// </summary>
  void EditChroma(){if(busy||cameraTransition||store.Selected==null)return;previewTimer.Stop();try{using(var preview=new ChromaDialog(store.Selected.chroma,store,()=>webcam.Preview())){if(preview.ShowDialog(this)==DialogResult.OK){store.Selected.chroma=preview.Value;store.Save();}}}finally{if(page=="booth")previewTimer.Start();}}
  /// <summary>
  /// Clearing photomanInbox is what RefreshPhotoman reads as "not receiving", so the status line
  /// switches back to the saved message.
  /// </summary>
  void StopPhotoman(){photomanGeneration++;photomanTimer.Stop();photomanInbox=null;photomanEventId=null;photomanMessage="Stopped. Your imported photos are in the gallery.";RefreshPhotoman();}
  /// <summary>
  /// The status line is updated even when no Photoman view exists. The view is refreshed only while
  /// it is alive, so calls after navigating away are harmless.
  /// </summary>
  void RefreshPhotoman(){if(!IsDisposed&&!status.IsDisposed)status.Text=photomanInbox==null?"Your studio is saved on this PC.":"Photoman is receiving photos · "+photomanImported+" imported";if(photomanView==null||photomanView.IsDisposed)return;photomanView.RefreshState(photomanInbox!=null,photomanStarting,store.State.photomanFolder,photomanMessage,photomanImported,photomanSkipped,photomanLatest,store);}
  /// <summary>
  /// With no selected event, the page shows only a create button and no view is built. Choosing a
  /// new folder stops any running import before the path is saved. Printing goes through Try, so a
  /// printer error is shown instead of thrown.
  /// </summary>
  void ShowPhotoman(){var ev=store.Selected;if(ev==null){var empty=Page("Photoman","Create an event to receive photos from your roaming photographer.");empty.Controls.Add(IconButton("Create event","plus",CreateEvent,true));return;}photomanView=new PhotomanView(store.State.photomanLayout);photomanView.Choose=()=>{using(var dialog=new FolderBrowserDialog{Description="Select the camera / Wi-Fi transfer folder",SelectedPath=store.State.photomanFolder}){if(dialog.ShowDialog(this)==DialogResult.OK){StopPhotoman();store.State.photomanFolder=dialog.SelectedPath;store.Save();RefreshPhotoman();}}};photomanView.Start=()=>StartPhotoman(photomanView.IncludeExisting);photomanView.Stop=StopPhotoman;photomanView.LayoutChanged=value=>{store.State.photomanLayout=value;store.Save();};photomanView.Chroma=EditChroma;photomanView.Review=()=>{if(photomanLatest!=null)ShowReview(photomanLatest);};photomanView.Gallery=()=>Navigate("gallery");photomanView.Print=()=>{if(photomanLatest!=null)Try(()=>PrintPhoto(photomanLatest,false));};content.Controls.Add(photomanView);RefreshPhotoman();}
  async Task PollPhotoman(){await ImportPhotomanAsync();}
  /// <summary>
  /// Convenience constructor that supplies the real Webcam; the other overload accepts any IWebcam.
  /// </summary>
  internal StudioForm(NativeStore store,NativeLicense license,PublicConfig config,EventWaitHandle wake):this(store,license,config,wake,new Webcam()){}
  /// <summary>
  /// A failure to extract the executable's icon is ignored, and the form keeps its default icon.
  /// </summary>
  internal StudioForm(NativeStore store,NativeLicense license,PublicConfig config,EventWaitHandle wake,IWebcam webcam){this.webcam=webcam;this.store=store;cloudToken=store.Auth.cloudToken??"";this.license=license;this.config=config;this.wake=wake;Ui.Style(this,"TalvoVex — Windows",1320,880);KeyPreview=true;MinimumSize=new Size(980,680);try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}
   // Camera originals are written under the store root in an Originals folder, alongside the
   // configured watch folder.
   hardware=new CameraHardware(new DccTransport(),Path.Combine(store.Root,"Originals"),store.State.watchFolder,85000);
   // The license timer skips ticks while a capture or camera transition is running. When a check
   // turns an active subscription into a refusal (failed, expired, revoked or suspended), it stops
   // the camera and sends the user to activation. Being offline alone never locks the booth.
   BuildShell();SetupFeatures();eventChoice.SelectedIndexChanged+=(s,e)=>{if(updatingEvents||busy)return;var selected=eventChoice.SelectedItem as BoothEvent;if(selected==null)return;SelectEvent(selected);};previewTimer.Tick+=Preview;licenseTimer.Tick+=async(s,e)=>{if(busy||cameraTransition)return;var wasActive=license.Active;await license.Check();UpdateSubscription();var code=license.State.code;if(wasActive&&!license.Active&&code!="offline"&&code!="missing"){await webcam.Stop();hardwareTested=false;Navigate("subscription");}};wakeTimer.Tick+=(s,e)=>{if(!wake.WaitOne(0))return;if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;Activate();};wakeTimer.Start();Shown+=(s,e)=>Shown_(e);FormClosing+=(s,e)=>Closing_(e);RefreshEvents();Navigate(store.State.events.Count==0 && string.IsNullOrEmpty(store.Auth.key)?"subscription":"events");UpdateSubscription();}
  /// <summary>
  /// Runs a synchronous UI action and shows any exception in an error dialog instead of letting it
  /// reach the message loop.
  /// </summary>
  void Try(Action action){try{action();}catch(Exception error){Ui.Error(this,error);}}
  /// <summary>
  /// A second call while busy returns at once without running anything. Only a successful operation
  /// re-shows the current page. Cancellation only changes the status text. Other errors are
  /// reported after busy has been cleared. Disposed or invalid-state errors from the readiness
  /// refresh are swallowed so a closing form does not fault.
  /// </summary>
  async Task Run(Func<Task> operation){if(busy)return;busy=true;RefreshBoothReadiness();cancellation=new CancellationTokenSource();status.Text="Working…";bool navigated=false;Exception error=null;try{await operation().ConfigureAwait(true);navigated=true;}catch(OperationCanceledException){status.Text="Operation canceled.";}catch(Exception failure){error=failure;}finally{busy=false;try{RefreshBoothReadiness();}catch(ObjectDisposedException){}catch(InvalidOperationException){}}if(navigated){try{Navigate(page);}catch(ObjectDisposedException){}}if(error!=null)ReportError(error);}
  /// <summary>
  /// updatingEvents makes the combo's SelectedIndexChanged handler ignore the changes made here.
  /// The combo's container is hidden when there are no events.
  /// </summary>
  void RefreshEvents(){updatingEvents=true;eventChoice.Items.Clear();foreach(var e in store.State.events)eventChoice.Items.Add(e);if(store.Selected!=null)eventChoice.SelectedItem=store.Selected;if(eventChoice.Parent!=null)eventChoice.Parent.Visible=store.State.events.Count>0;updatingEvents=false;}
  /// <summary>
  /// While busy, the user gets a notice and stays put. If CanLeaveEditor returns false, the current
  /// page stays as well.
  /// </summary>
  void Navigate(string target){if(busy||cameraTransition){workflowNotice.ShowMessage("Finish or cancel the current camera operation first.");return;}if(!CanLeaveEditor())return;NavigateApproved(target);}

  /// <summary>
  /// Nulling preview and stopping the timer make any pending Preview tick return early. Unknown
  /// targets fall through to the events page.
  /// </summary>
  void NavigateApproved(string target){previewTimer.Stop();preview=null;page=target;Ui.Clear(content);status.Text="Your studio is saved on this PC.";UpdateNavigation();switch(target){case "photoman":ShowPhotoman();break;case "booth":ShowBooth();break;case "gallery":ShowGallery(0,false);break;case "layout":ShowLayout();break;case "subscription":ShowSubscription();break;case "storage":ShowStorage();break;case "overview":ShowOverview();break;case "settings":ShowEventSettings();break;default:ShowEvents();break;}RefreshBoothReadiness();}
  /// <summary>
  /// If the editor refuses to be left, RefreshEvents resets the combo to the stored selection.
  /// Photoman is stopped only when the active event actually changes. The current page is then
  /// rebuilt for the new event without asking CanLeaveEditor again.
  /// </summary>
  bool SelectEvent(BoothEvent e){if(busy||cameraTransition)return false;if(!CanLeaveEditor()){RefreshEvents();return false;}var previous=store.State.activeEventId;store.State.activeEventId=e.id;try{store.Save();}catch(Exception error){store.State.activeEventId=previous;RefreshEvents();ReportError(error);return false;}if(previous!=e.id){StopPhotoman();photomanLatest=null;}RefreshEvents();NavigateApproved(page);return true;}
  void CreateEvent(){using(var dialog=new EventDialog(null))if(dialog.ShowDialog(this)==DialogResult.OK)CreateSavedEvent(dialog.Value);}
  /// <summary>
  /// Both the added event and the previous active id are rolled back if saving fails. On success
  /// the new event becomes active, capture mode resets to photo, and the booth page opens.
  /// </summary>
  bool CreateSavedEvent(BoothEvent value){if(!CanLeaveEditor())return false;var previousEvent=store.State.activeEventId;store.State.events.Add(value);store.State.activeEventId=value.id;try{store.Save();}catch(Exception error){store.State.events.Remove(value);store.State.activeEventId=previousEvent;ReportError(error);return false;}StopPhotoman();photomanLatest=null;RefreshEvents();mode="photo";NavigateApproved("booth");workflowNotice.ShowMessage("Event created. Enable your camera to begin, or choose Print Layout to customize your print.");return true;}
  /// <summary>
  /// The edited value replaces the original at the same list position, and the original is put back
  /// if saving fails.
  /// </summary>
  void EditEvent(BoothEvent original){using(var dialog=new EventDialog(original))if(dialog.ShowDialog(this)==DialogResult.OK){var index=store.State.events.IndexOf(original);store.State.events[index]=dialog.Value;try{store.Save();}catch(Exception error){store.State.events[index]=original;ReportError(error);return;}RefreshEvents();Navigate(page);}}
  /// <summary>
  /// The rollback is a deep copy made by a JSON round trip, so a failed save restores the whole
  /// state, including the removed captures. Only gallery records are removed; picture files stay on
  /// disk.
  /// </summary>
  void DeleteEvent(BoothEvent e){var count=store.State.captures.Count(c=>c.eventId==e.id);if(MessageBox.Show(this,"Remove “"+e.title+"” and its "+count+" captures from the gallery? Picture files will remain in Photos.","Remove event",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;var rollback=NativeStore.Json().Deserialize<NativeState>(NativeStore.Json().Serialize(store.State));store.State.events.Remove(e);store.State.captures.RemoveAll(c=>c.eventId==e.id);try{store.Save();}catch(Exception error){store.State=rollback;RefreshEvents();ReportError(error);return;}StopPhotoman();photomanLatest=null;RefreshEvents();Navigate("events");}
  void EditLayout(){if(store.Selected!=null)Navigate("layout");}
  /// <summary>
  /// Space starts a capture on the booth page unless the focused control needs the key. A new
  /// capture starts only when no earlier capture task is still running. Escape cancels a running
  /// operation first; otherwise it leaves borderless mode by restoring a sizable normal window.
  /// </summary>
  protected override void OnKeyDown(KeyEventArgs e){base.OnKeyDown(e);if(e.KeyCode==Keys.Space&&page=="booth"&&!FocusConsumesSpace()){if(captureTask==null||captureTask.IsCompleted)captureTask=RunSafely(BeginCaptureAsync);e.Handled=true;e.SuppressKeyPress=true;}if(e.KeyCode==Keys.Escape){if(busy&&cancellation!=null){cancellation.Cancel();hardware.Cancel();}else if(FormBorderStyle==FormBorderStyle.None){FormBorderStyle=FormBorderStyle.Sizable;WindowState=FormWindowState.Normal;}}}

  /// <summary>
  /// Only the text after the first comma is Base64-decoded. Images are scaled down so the longest
  /// side is at most 4000 pixels and are never enlarged: 8000x6000 gives scale 0.5 and 4000x3000,
  /// while 3000x2000 keeps scale 1. Copying into a new Bitmap lets the stream and the decoded image
  /// be disposed here.
  /// </summary>
  static Bitmap DecodePhoto(string data){var comma=data.IndexOf(',');if(comma<0)throw new InvalidDataException("The camera did not return a valid photo.");using(var input=new MemoryStream(Convert.FromBase64String(data.Substring(comma+1))))using(var image=Image.FromStream(input)){var scale=Math.Min(1.0,4000.0/Math.Max(image.Width,image.Height));return new Bitmap(image,new Size(Math.Max(1,(int)(image.Width*scale)),Math.Max(1,(int)(image.Height*scale))));}}
 }}
