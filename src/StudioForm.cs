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
  readonly ChromaProcessor chromaPreview=new ChromaProcessor();readonly ChromaProcessor captureChroma=new ChromaProcessor();readonly System.Windows.Forms.Timer photomanTimer=new System.Windows.Forms.Timer{Interval=600};
  PhotomanInbox photomanInbox;PhotomanView photomanView;
  string photomanEventId;string photomanMessage="Choose the folder used by your camera transfer software.";bool photomanImporting,photomanStarting;int photomanGeneration,photomanImported,photomanSkipped;
  CaptureRecord photomanLatest;
  readonly NativeStore store;readonly NativeLicense license;readonly PublicConfig config;
  readonly Panel content=new Panel{Dock=DockStyle.Fill};readonly Label subscription=new Label{AutoSize=false,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(20,0,0,0)};readonly Label status=new Label{Dock=DockStyle.Bottom,Height=30,Padding=new Padding(18,5,0,0),ForeColor=Ui.Muted};
  readonly ComboBox eventChoice=new StudioCombo{DropDownStyle=ComboBoxStyle.DropDownList,Width=300,Dock=DockStyle.Right};readonly System.Windows.Forms.Timer previewTimer=new System.Windows.Forms.Timer{Interval=120};readonly System.Windows.Forms.Timer licenseTimer=new System.Windows.Forms.Timer{Interval=30000};
  readonly IWebcam webcam;CameraHardware hardware;bool busy,updatingEvents,closing,cameraTransition;string page="events",mode="photo",cloudToken="";PreviewSurface preview;CancellationTokenSource cancellation;Task captureTask;bool hardwareTested,activationRequested;
  readonly EventWaitHandle wake;readonly System.Windows.Forms.Timer wakeTimer=new System.Windows.Forms.Timer{Interval=500};readonly Dictionary<string,StudioButton> navigation=new Dictionary<string,StudioButton>();
  Label breadcrumb;StudioButton startCaptureButton,cancelCaptureButton;readonly WorkflowNotice workflowNotice=new WorkflowNotice();Func<string,DialogResult> confirmUnsaved;StudioButton cameraPowerButton,cameraIndicator;Label boothReadiness;int galleryPage;bool galleryAll;CancellationTokenSource connectionCancellation;
  /// <summary>
  /// The earlier cloud token is restored in the store if saving it fails. The form's copy changes
  /// only after the save succeeds.
  /// </summary>
  bool ConfigureQr(){using(QrSetupDialog d=new QrSetupDialog(cloudToken,new LocalQrConnection())){if(d.ShowDialog(this)!=DialogResult.OK)return false;var token=store.Auth.cloudToken;store.Auth.cloudToken=d.Token;try{store.SaveAuth();}catch{store.Auth.cloudToken=token;throw;}cloudToken=d.Token;return true;}}
  /// <summary>
  /// A token returned by the login that differs from the current one is persisted at once, so later
  /// shares reuse it.
  /// </summary>
  async Task ShareCapture(CaptureRecord record){if(busy||!File.Exists(store.Resolve(record.shareJpeg))){ReportError(new InvalidOperationException("The photo file cannot be found."));return;}try{var secure=new SecureClient(Conf.ServerUrl);var auth=await secure.Login();if(auth.Token!=cloudToken){cloudToken=auth.Token;store.Auth.cloudToken=auth.Token;store.SaveAuth();}dynamic picture=await secure.Photo(store.Resolve(record.shareJpeg),record.title+", "+record.eventTitle);record.qrToken=picture.token;if(!RecordUpdated(record))throw new InvalidOperationException("The capture could not be updated.");HandleAction(e=>e.QrUrl=picture.url);ShowReview(record);}catch(Exception error){ReportError(error);}}
  /// <summary>
  /// The countdown shows 3 to 1 by rounding the remaining seconds up and capping at 3. Progress is
  /// (i+1)*100/frameCount, so with 12 frames, index 5 shows 50. last keeps a clone of the final
  /// processed frame, which becomes the print image.
  /// </summary>
  async Task<CaptureRecord> CaptureFlipbook(BoothEvent ev,CancellationToken token){var movie=Flipbook.Encode(5,s=>{mode="flipbook";RunOnUi(()=>{countdown.Text=Math.Min(3,(int)Math.Ceiling(3-s.TotalSeconds)).ToString();actionResult.Visible=false;workflowNotice.Hide();RefreshBoothReadiness();});},b=>{RunOnUi(()=>capturePreview.SetPhoto(b));return Task.CompletedTask;},token);await RunOnUi(()=>{countdown.Text="";capturePreview.SetLoading("Creating your animated flipbook…");captureProgress.Value=0;captureProgress.Visible=captureStage.Visible=true;captureStage.Text="Processing effects and encoding your flipbook…";});Bitmap last=null;var eventName=Filesystem.Safe(ev.title);var frames=await ProcessFrames(movie.Frames,async(bmp,i)=>{last=(Bitmap)bmp.Clone();await RunOnUi(()=>captureProgress.Value=Math.Min(100,(int)((i+1)*100.0/movie.Frames.Length)));return FilePath(Path.Combine(movie.Directory,$"frame-{i:D2}.jpg"));});return store.AddCapture(new CaptureRecord{id=Guid.NewGuid().ToString("N"),eventId=ev.id,eventTitle=ev.title,createdAt=NativeStore.Iso(),photoFile=$"Originals/{eventName}/flipbook-{DateTime.Now:yyyyMMdd}-{DateTime.Now:HHmmss}.jpg",shareJpeg=frames[0],composedJpeg=frames[0],printImage=Nativef.Encode(last,86),filter=ev.filter,private_=ev.privateByDefault,chromaApplied=true,mode="flipbook",videoFile=movie.Path,bundleFile=$"Events/{eventName}/{movie.Path}",frames=frames,captureIndex=store.State.captures.Count+1});}
  async Task ExportFlipbook(CaptureRecord record){mode="flipbook";busy=true;try{await RunOnUi(()=>Flipbook.Preview(record,store));}finally{mode="photo";busy=false;}}
  /// <summary>
  /// The archive stays open until printing ends, because PrintPage reads each frame from it on
  /// demand. The paper search matches 400 x 600 in hundredths of an inch, which is 4 x 6 inches,
  /// within 12 either way. BeginPrint resets the frame index, so a preview followed by printing
  /// starts again at the first frame. The chosen printer is saved only after the print dialog is
  /// confirmed.
  /// </summary>
  void PrintFlipbook(CaptureRecord record,bool previewOnly){using(var file=File.OpenRead(store.Resolve(record.bundleFile)))using(var archive=new ZipArchive(file,ZipArchiveMode.Read))using(var document=new PrintDocument()){var frames=Flipbook.Manifest(archive);document.DocumentName="TalvoVex Flipbook - "+frames.title;if(!string.IsNullOrEmpty(store.State.printer))document.PrinterSettings.PrinterName=store.State.printer;if(!document.PrinterSettings.IsValid)throw new InvalidOperationException("No Windows printer is available. Export the print kit or install your printer first.");document.DefaultPageSettings.Landscape=true;document.DefaultPageSettings.Margins=new Margins(0,0,0,0);var paper=document.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p=>Math.Abs(p.Width-400)<12&&Math.Abs(p.Height-600)<12);if(paper!=null)document.DefaultPageSettings.PaperSize=paper;using(var setup=new PageSetupDialog{Document=document,AllowMargins=true,AllowPrinter=true})if(setup.ShowDialog(this)!=DialogResult.OK)return;int i=0;document.BeginPrint+=(s,e)=>i=0;document.PrintPage+=(s,e)=>{using(var bitmap=(Bitmap)Image.FromStream(archive.GetEntry(string.Format("frame-{0:D2}.jpg",frames.order[i])).Open())){e.Graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;e.Graphics.DrawImage(bitmap,e.PageBounds);}i++;e.HasMorePages=i<frames.order.Length;};if(previewOnly){using(var preview=new PrintPreviewDialog{Document=document,Width=1000,Height=750})preview.ShowDialog(this);}else using(var print=new PrintDialog{Document=document,UseEXDialog=true,AllowSomePages=false})if(print.ShowDialog(this)==DialogResult.OK){store.State.printer=document.PrinterSettings.PrinterName;store.Save();document.Print();}}}
  /// <summary>
  /// With no processor given, a temporary one is created and disposed within the call.
  /// </summary>
  Bitmap ProcessPhoto(Image source,BoothEvent ev,ChromaProcessor processor=null){if(processor==null){using(processor=new ChromaProcessor())return ProcessPhoto(source,ev,processor);}using(var chroma=processor.Apply(source,ev.chroma,store,0))return Composer.Filter(chroma,ev.filter);}
  /// <summary>
  /// Runs on every Photoman timer tick. photomanImporting stops a slow import from overlapping the
  /// next tick. The generation captured here lets the finally block tell whether a stop or restart
  /// happened during the await. If the event being imported into was deleted, the selected event
  /// takes over and its id is remembered for later ticks. Any failure stops Photoman, so a broken
  /// folder is not retried every 600 ms.
  /// </summary>
  void SetupFeatures(){photomanTimer.Tick+=async(s,e)=>{if(photomanInbox==null||photomanImporting||photomanStarting)return;photomanImporting=true;var generation=photomanGeneration;try{var existingEvent=store.State.events.FirstOrDefault(item=>item.id==photomanEventId);var ev=existingEvent??store.Selected;if(ev==null)throw new InvalidOperationException("The event is no longer available.");if(existingEvent==null)photomanEventId=ev.id;var result=await photomanInbox.ImportReady(item=>Task.FromResult(ProcessPhoto(item,ev)),item=>item,store,photomanImported,Locale.T("imported"),Locale.T("skipped"),ev.id);photomanImported+=result.imported;photomanSkipped+=result.skipped;if(result.latest!=null)photomanLatest=result.latest;photomanMessage=photomanLatest==null?Locale.T("Photoman is watching for new photos."):Locale.F("Photoman imported {0} photos from “{1}”",result.imported,result.name);}catch(Exception error){if(photomanInbox!=null){StopPhotoman();photomanMessage=Locale.F("Photoman stopped: {0}",System.IO.Path.GetFileName(store.State.photomanFolder));}ReportError(error);}finally{photomanImporting=false;if(photomanInbox==null||generation==photomanGeneration)RefreshPhotoman();}};}
  /// <summary>
  /// The preview timer is paused so the dialog gets the webcam frames. It restarts only when the
  /// booth page is still showing.
  /// </summary>
  void EditChroma(){if(busy||cameraTransition||store.Selected==null)return;previewTimer.Stop();try{using(var preview=new ChromaDialog(store.Selected.chroma,store,()=>webcam.Preview())){if(preview.ShowDialog(this)==DialogResult.OK){store.Selected.chroma=preview.Value;store.Save();}}}finally{if(page=="booth")previewTimer.Start();}}
  /// <summary>
  /// Bumping photomanGeneration marks any import tick still awaiting as belonging to an earlier
  /// session, so its finally block skips the refresh.
  /// </summary>
  void StopPhotoman(){photomanGeneration++;photomanTimer.Stop();photomanInbox=null;photomanEventId=null;photomanMessage="Stopped. Your imported photos are in the gallery.";RefreshPhotoman();}
  void RefreshPhotoman(){if(!IsDisposed&&!status.IsDisposed)status.Text=photomanInbox==null?"Your studio is saved on this PC.":"Photoman is receiving photos · "+photomanImported+" imported";if(photomanView==null||photomanView.IsDisposed)return;photomanView.RefreshState(photomanInbox!=null,photomanStarting,store.State.photomanFolder,photomanMessage,photomanImported,photomanSkipped,photomanLatest,store);}
  /// <summary>
  /// Choosing a new folder stops the current session first, so the new inbox never starts with
  /// counts from the old folder.
  /// </summary>
  void ShowPhotoman(){var ev=store.Selected;if(ev==null){var empty=Page("Photoman","Create an event to receive photos from your roaming photographer.");empty.Controls.Add(IconButton("Create event","plus",CreateEvent,true));return;}photomanView=new PhotomanView(store.State.photomanLayout);photomanView.Choose=()=>{using(var dialog=new FolderBrowserDialog{Description="Select the camera / Wi-Fi transfer folder",SelectedPath=store.State.photomanFolder}){if(dialog.ShowDialog(this)==DialogResult.OK){StopPhotoman();store.State.photomanFolder=dialog.SelectedPath;store.Save();RefreshPhotoman();}}};photomanView.Start=()=>Run(()=>StartPhotoman(photomanView.IncludeExisting));photomanView.Stop=StopPhotoman;photomanView.LayoutChanged=value=>{store.State.photomanLayout=value;store.Save();};photomanView.Chroma=EditChroma;photomanView.Review=()=>{if(photomanLatest!=null)ShowReview(photomanLatest);};photomanView.Gallery=()=>Navigate("gallery");photomanView.Print=()=>{if(photomanLatest!=null)Try(()=>PrintPhoto(photomanLatest,false));};content.Controls.Add(photomanView);RefreshPhotoman();}
  /// <summary>
  /// Resets all counters and the latest capture, and bumps the generation before the inbox is
  /// created, so ticks from a previous inbox cannot add to this session's totals. photomanStarting
  /// keeps the timer tick away until the new inbox is assigned. If the old-file tracking list
  /// cannot be deleted, listening still goes on and only the message changes.
  /// </summary>
  async Task StartPhotoman(bool includeExisting){var ev=store.Selected;if(ev==null){ReportError(new InvalidOperationException("Create an event first."));return;}photomanStarting=true;RefreshPhotoman();try{photomanInbox?.Dispose();photomanInbox=null;photomanGeneration++;photomanEventId=ev.id;photomanImported=0;photomanSkipped=0;photomanLatest=null;photomanMessage="Preparing “"+System.IO.Path.GetFileName(store.State.photomanFolder)+"”…";RefreshPhotoman();photomanInbox=await PhotomanInbox.Create(store.State.photomanFolder,!includeExisting,store);var ready=true;try{if(File.Exists(photomanInbox.ExistingFiles))File.Delete(photomanInbox.ExistingFiles);}catch{ready=false;}photomanMessage=ready?"Listening for photos from your roaming photographer…":"Listening now. Old-file tracking could not be written; check the Photoman folder.";}catch(Exception error){photomanInbox?.Dispose();photomanInbox=null;ReportError(error);}finally{photomanStarting=false;RefreshPhotoman();}}
  async Task PollPhotoman(){await Task.CompletedTask;}
  /// <summary>
  /// The older "gif" mode is handled as a flipbook. The file wait looks back 5 seconds, so a file
  /// written just before the wait started is still picked up.
  /// </summary>
  async Task CaptureSession(){if(!webcam.Connected)throw new InvalidOperationException("Enable your camera first to take photos.");if(string.IsNullOrEmpty(store.State.captureFolder))throw new InvalidOperationException("Review this event's camera settings before capturing.");var ev=store.Selected;if(mode=="gif"){mode="flipbook";await CaptureFlipbook(ev,cancellation.Token);return;}if(captureStage!=null)await RunOnUi(()=>captureStage.Visible=false);for(int i=3;i>0;i--)await Countdown(1,i.ToString(),cancellation.Token);await RunOnUi(()=>countdown.Text="");if(hardware.Available)await hardware.Trigger(cancellation.Token);else await webcam.Trigger(cancellation.Token).ConfigureAwait(true);await hardware.WaitForFile(DateTime.Now.AddSeconds(-5),cancellation.Token);}
  internal StudioForm(NativeStore store,NativeLicense license,PublicConfig config,EventWaitHandle wake):this(store,license,config,wake,new Webcam()){}
  internal StudioForm(NativeStore store,NativeLicense license,PublicConfig config,EventWaitHandle wake,IWebcam webcam){this.webcam=webcam;this.store=store;cloudToken=store.Auth.cloudToken??"";this.license=license;this.config=config;this.wake=wake;Ui.Style(this,"TalvoVex — Windows",1320,880);KeyPreview=true;MinimumSize=new Size(980,680);try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}
   hardware=new CameraHardware(new DccTransport(),Path.Combine(store.Root,"Originals"),store.State.watchFolder,85000);
   // FormClosing always cancels the first close. It then sets closing, cancels any capture and
   // connection, awaits the running capture task and stops the webcam, and finally calls Close
   // again. The second pass returns early on the closing flag and lets the window go. The license
   // timer skips ticks while a capture or camera transition is running. When a check reports a
   // failed, expired, revoked or suspended subscription, it stops the camera and sends the user to
   // activation. A thrown check is ignored, so being offline alone never locks the booth.
   BuildShell();SetupFeatures();eventChoice.SelectedIndexChanged+=(s,e)=>{if(updatingEvents||busy)return;var selected=eventChoice.SelectedItem as BoothEvent;if(selected==null)return;SelectEvent(selected);};previewTimer.Tick+=Preview;licenseTimer.Tick+=async(s,e)=>{if(busy||cameraTransition)return;LicenseResult r=null;try{r=await license.Activate(store);}catch{}if(r!=null&&(!r.Ok||r.Expired||r.Revoked||r.Suspended)){await webcam.Stop();preview=null;await RunOnUi(()=>capturePreview.SetPhoto(null));setupRequired=true;RefreshCameraState("license",false);RequireActivation();}};wakeTimer.Tick+=(s,e)=>{if(!wake.WaitOne(0))return;if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;Activate();};wakeTimer.Start();Shown+=async(s,e)=>{await Task.Delay(250);BeginOptionalCameraSetup();};FormClosing+=async(s,e)=>{if(closing)return;if(!CanLeaveEditor(false)){e.Cancel=true;return;}var wasConnected=webcam.Connected;e.Cancel=true;closing=true;cancellation?.Cancel();webcam.Cancel();connectionCancellation=null;try{var capture=captureTask;if(capture!=null)await capture;if(wasConnected)await webcam.Stop();}catch{}hardware.Dispose();hardware=null;Close();};RefreshEvents();Navigate(store.State.events.Count==0 && string.IsNullOrEmpty(store.Auth.key)?"subscription":"events");UpdateSubscription();}
  void Try(Action action){try{action();}catch(Exception error){Ui.Error(this,error);}}
  /// <summary>
  /// Only one operation runs at a time, and a second call while busy is dropped. The page is
  /// rebuilt only after success. Refresh errors from a form already disposed during the await are
  /// swallowed.
  /// </summary>
  async Task Run(Func<Task> operation){if(busy)return;busy=true;RefreshCameraState(null,false);cancellation=new CancellationTokenSource();status.Text="Working…";bool navigated=false;Exception error=null;try{await operation().ConfigureAwait(true);navigated=true;}catch(OperationCanceledException){status.Text="Operation canceled.";}catch(Exception failure){error=failure;}finally{busy=false;try{RefreshCameraState(null,false);}catch(ObjectDisposedException){}catch(InvalidOperationException){}}if(navigated){try{Navigate(page);}catch(ObjectDisposedException){}}if(error!=null)ReportError(error);}
  /// <summary>
  /// updatingEvents suppresses the selection handler while the list is rebuilt, so refilling the
  /// list does not reselect and navigate.
  /// </summary>
  void RefreshEvents(){updatingEvents=true;eventChoice.Items.Clear();foreach(var e in store.State.events)eventChoice.Items.Add(e);if(store.Selected!=null)eventChoice.SelectedItem=store.Selected;if(eventChoice.Parent!=null)eventChoice.Parent.Visible=store.State.events.Count>0;updatingEvents=false;}
  void Navigate(string target){if(busy||cameraTransition){workflowNotice.ShowMessage("Finish or cancel the current camera operation first.");return;}if(!CanLeaveEditor())return;NavigateApproved(target);}

  void NavigateApproved(string target){previewTimer.Stop();preview=null;page=target;Ui.Clear(content);status.Text="Your studio is saved on this PC.";UpdateNavigation();switch(target){case "photoman":ShowPhotoman();break;case "booth":ShowBooth();break;case "gallery":ShowGallery(0,false);break;case "layout":ShowLayout();break;case "subscription":ShowSubscription();break;case "storage":ShowStorage();break;case "overview":ShowOverview();break;case "settings":ShowEventSettings();break;default:ShowEvents();break;}RefreshBoothReadiness();}
  /// <summary>
  /// activeEventId is restored if the save fails, so memory and disk stay in step. Photoman is
  /// stopped only when the event really changes, because it imports into a single event.
  /// </summary>
  bool SelectEvent(BoothEvent e){if(busy||cameraTransition)return false;if(!CanLeaveEditor()){RefreshEvents();return false;}var previous=store.State.activeEventId;store.State.activeEventId=e.id;try{store.Save();}catch(Exception error){store.State.activeEventId=previous;RefreshEvents();ReportError(error);return false;}if(previous!=e.id){StopPhotoman();photomanLatest=null;}RefreshEvents();NavigateApproved(page);return true;}
  void CreateEvent(){using(var dialog=new EventDialog(null))if(dialog.ShowDialog(this)==DialogResult.OK)CreateSavedEvent(dialog.Value);}
  /// <summary>
  /// The new event is added and selected before the save and removed again if the save throws.
  /// </summary>
  bool CreateSavedEvent(BoothEvent value){if(!CanLeaveEditor())return false;var previousEvent=store.State.activeEventId;store.State.events.Add(value);store.State.activeEventId=value.id;try{store.Save();}catch(Exception error){store.State.events.Remove(value);store.State.activeEventId=previousEvent;ReportError(error);return false;}StopPhotoman();photomanLatest=null;RefreshEvents();mode="photo";NavigateApproved("booth");workflowNotice.ShowMessage("Event created. Enable your camera to begin, or choose Print Layout to customize your print.");return true;}
  void EditEvent(BoothEvent original){using(var dialog=new EventDialog(original))if(dialog.ShowDialog(this)==DialogResult.OK){var index=store.State.events.IndexOf(original);store.State.events[index]=dialog.Value;try{store.Save();}catch(Exception error){store.State.events[index]=original;ReportError(error);return;}RefreshEvents();Navigate(page);}}
  /// <summary>
  /// The state is deep-copied through a JSON round trip before the removal. If the save fails, the
  /// whole earlier state, with the event and all its captures, is put back.
  /// </summary>
  void DeleteEvent(BoothEvent e){var count=store.State.captures.Count(c=>c.eventId==e.id);if(MessageBox.Show(this,"Remove “"+e.title+"” and its "+count+" captures from the gallery? Picture files will remain in Photos.","Remove event",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;var rollback=NativeStore.Json().Deserialize<NativeState>(NativeStore.Json().Serialize(store.State));store.State.events.Remove(e);store.State.captures.RemoveAll(c=>c.eventId==e.id);try{store.Save();}catch(Exception error){store.State=rollback;RefreshEvents();ReportError(error);return;}StopPhotoman();photomanLatest=null;RefreshEvents();Navigate("events");}
  void EditLayout(){if(store.Selected!=null)Navigate("layout");}
  /// <summary>
  /// Space starts a capture only when none is running. Escape cancels a running operation first,
  /// and only leaves full screen when nothing is busy.
  /// </summary>
  protected override void OnKeyDown(KeyEventArgs e){base.OnKeyDown(e);if(e.KeyCode==Keys.Space&&page=="booth"&&!FocusConsumesSpace()){if(captureTask==null||captureTask.IsCompleted)captureTask=Run(CaptureSession);e.Handled=true;e.SuppressKeyPress=true;}if(e.KeyCode==Keys.Escape){if(busy&&cancellation!=null){cancellation.Cancel();hardware.Cancel();}else if(FormBorderStyle==FormBorderStyle.None){FormBorderStyle=FormBorderStyle.Sizable;WindowState=FormWindowState.Normal;}}}
  async Task ConfigureCamera(){if(busy||cameraTransition||webcam.Connected)return;if(connectionCancellation!=null){connectionCancellation.Cancel();await webcam.ReleaseConnectionResources();return;}using(var dialog=new CameraSetupDialog(webcam)){if(dialog.ShowDialog(this)!=DialogResult.OK)return;connectionCancellation=new CancellationTokenSource();try{await ConnectCamera();}catch(OperationCanceledException){}catch(Exception error){ReportError(error);}finally{connectionCancellation=null;}}}

  /// <summary>
  /// cameraTransition and the disabled buttons block navigation and other camera actions while
  /// connecting. After starting, about twenty frames are read 100 ms apart, roughly two seconds,
  /// before the camera is reported ready. A cancelled connection always disconnects. Any other
  /// failure sends the user back to the booth page with the message.
  /// </summary>
  async Task ConnectCamera(){if(IsDisposed||closing||busy||cameraTransition||webcam.Connected){RefreshCameraState();return;}var cancel=connectionCancellation?.Token??CancellationToken.None;cameraTransition=true;cameraPowerButton.Enabled=false;if(cameraIndicator!=null)cameraIndicator.Enabled=false;RefreshCameraState("connecting",false);bool connected=false;bool returnToSetup=false;string message="";string title="";try{if(store.Selected==null)throw new InvalidOperationException("Create or choose an event first.");if(string.IsNullOrEmpty(store.State.captureFolder))throw new InvalidOperationException("Choose a capture folder first.");await webcam.Disconnect(cancel).ConfigureAwait(true);preview=null;await RunOnUi(()=>capturePreview.SetPhoto(null)).ConfigureAwait(true);await webcam.Connect(store.State.videoDevice,store.State.videoFormat,cancel).ConfigureAwait(true);connected=true;cancel.ThrowIfCancellationRequested();await webcam.Stop().ConfigureAwait(true);await Task.Delay(50).ConfigureAwait(true);await webcam.Start(cancel).ConfigureAwait(true);cancel.ThrowIfCancellationRequested();for(int i=0;i<20;i++){await webcam.ReadCurrentFrame().ConfigureAwait(true);await Task.Delay(100,cancel).ConfigureAwait(true);}}catch(OperationCanceledException){await webcam.Disconnect().ConfigureAwait(true);await RunOnUi(()=>RefreshCameraState()).ConfigureAwait(true);return;}catch(Exception failure){message=failure.Message;title="Camera not ready";returnToSetup=true;}finally{if(connectionCancellation?.IsCancellationRequested==true)connected=false;else try{cameraTransition=false;}catch(ObjectDisposedException){connected=false;}catch(InvalidOperationException){connected=false;}}try{if(IsDisposed||closing){RefreshCameraState();return;}if(!connected)await webcam.Disconnect().ConfigureAwait(true);RefreshCameraState();if(returnToSetup){mode="photo";Navigate("booth");MessageBox.Show(this,message,title,MessageBoxButtons.OK,MessageBoxIcon.Information);return;}Navigate("booth");await RunOnUi(()=>{RefreshBoothReadiness();if(!IsDisposed)RefreshCameraState();var shortcut=starterShortcut;if(shortcut!=null)shortcut.Enabled=true;var apply=workflowNotice.Action;SetupForActions(false);if(apply!=null){apply.Enabled=true;apply.Text="Add Photoman chroma key";}workflowNotice.ShowMessage("Your camera is ready. You can capture now or improve this event to Pro.");if(shortcut!=null)shortcut.Focus();});}catch(Exception error){if(connected)try{await webcam.Disconnect().ConfigureAwait(true);}catch{}ReportError(error);}}
  /// <summary>
  /// Offline use is allowed within license.OfflineGrace of the last successful check. A missing key
  /// gives the welcome text instead. The camera is stopped and the subscription page is shown
  /// whenever validation does not succeed.
  /// </summary>
  async Task<bool> RequireActivation(){if(license.Configured&&license.Valid){setupRequired=false;return true;}LicenseResult r=null;string message="Your subscription could not be verified.";string action="Open subscription";notice="";var activationTransition=activationRequested;activationRequested=false;if(license.Configured){try{r=await license.Activate(store);}catch(Exception error){message=error.Message;}if(r!=null){if(r.Valid)return true;message=r.Expired?"Your subscription has ended. Renew to keep using TalvoVex today.":r.Revoked||r.Suspended?r.Message:r.Message;}else if(string.IsNullOrWhiteSpace(store.Auth.key)){message="Welcome to TalvoVex. Enter the subscription key from your welcome email to start using your photo booth.";action="Activate now";}else if(!activationTransition&&license.LastValidUtc!=DateTimeOffset.MinValue&&DateTimeOffset.UtcNow-license.LastValidUtc<=license.OfflineGrace)message="TalvoVex needs an internet check to confirm your subscription. You can continue today and stay signed in offline for up to 30 days.";}wake.Set();notice=message;setupBusy=false;RefreshCameraState("license",false);HandleTemplates.Clear();webcam.InvalidateDevices();await webcam.Stop();RefreshBoothReadiness();if(page!="subscription")Navigate("subscription");else NavigateApproved("subscription");if(!string.IsNullOrEmpty(message))workflowNotice.ShowMessage(message);return false;}
  /// <summary>
  /// The input is a data URL, and only the text after the first comma is decoded. The longer side
  /// is capped at 4000 px and the result is never smaller than 1 px. For example, 6000x4000 scales
  /// by 0.667 to 4000x2666.
  /// </summary>
  static Bitmap DecodePhoto(string data){var comma=data.IndexOf(',');if(comma<0)throw new InvalidDataException("The camera did not return a valid photo.");using(var input=new MemoryStream(Convert.FromBase64String(data.Substring(comma+1))))using(var image=Image.FromStream(input)){var scale=Math.Min(1.0,4000.0/Math.Max(image.Width,image.Height));return new Bitmap(image,new Size(Math.Max(1,(int)(image.Width*scale)),Math.Max(1,(int)(image.Height*scale))));}}
  /// <summary>
  /// The shown number is the remaining time rounded up, never below 1. With one second and 0.3 s
  /// elapsed, it shows 1. The UI refreshes every 100 ms, and cancellation is checked on each pass.
  /// </summary>
  async Task Countdown(int seconds,string label,CancellationToken token){var start=DateTime.UtcNow;while((DateTime.UtcNow-start).TotalSeconds<seconds){token.ThrowIfCancellationRequested();await RunOnUi(()=>countdown.Text=Math.Max(1,(int)Math.Ceiling(seconds-(DateTime.UtcNow-start).TotalSeconds)).ToString());await Task.Delay(100,token);}}
 }}
