/*
 * Imports photos from an inbox folder into the current event, records a 48-frame webcam flipbook,
 * and exports or prints that flipbook's sheets. Each import call takes up to 8 ready files, skips
 * any whose fingerprint already exists in the event, renders the rest on a worker thread from
 * snapshots of the booth and layout, then saves the capture and completes the file. A generation
 * counter is rechecked after each await, so a stop or restart during an import drops the rest of
 * the batch. The recorder saves a GIF preview plus a frame bundle, which export and printing read
 * back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FlashCap;

namespace TalvoVex.Native {
internal sealed partial class StudioForm : Form {
    /// <summary>
    /// Reentry guard; the flag is cleared in finally, so a failed batch does not block later calls.
    /// </summary>
    async Task ImportPhotomanAsync(){
        if(photomanImporting||photomanInbox==null||busy||cameraTransition||closing)return;photomanImporting=true;var inbox=photomanInbox;var generation=photomanGeneration;
        try{var files=(await Task.Run(()=>inbox.Ready())).Take(8).ToList();foreach(var path in files){
            if(generation!=photomanGeneration||closing||IsDisposed)break;
            // An IOException leaves the file in the inbox to retry later; permission or data
            // errors complete it and count it skipped, so it is not retried again.
            byte[] original;try{original=await Task.Run(()=>PhotomanInbox.Read(path));}catch(IOException){continue;}catch(UnauthorizedAccessException){inbox.Complete(path);photomanSkipped++;photomanMessage="Cannot read "+Path.GetFileName(path)+". Check folder permissions.";continue;}catch(InvalidDataException ex){inbox.Complete(path);photomanSkipped++;photomanMessage=ex.Message;continue;}
            var fingerprint=PhotomanInbox.Fingerprint(original);var eventId=photomanEventId;
            if(generation!=photomanGeneration)break;
            // A file already imported into this event is completed without rendering.
            if(store.State.captures.Any(c=>c.eventId==eventId&&c.sourceFingerprint==fingerprint)){inbox.Complete(path);photomanSkipped++;continue;}
            if(!await license.Check()){UpdateSubscription();StopPhotoman();photomanMessage="Activation is needed to continue importing. Open Activation to renew.";break;}if(generation!=photomanGeneration||closing||IsDisposed)break;
            var booth=store.State.events.Find(e=>e.id==eventId);
            if(booth==null){StopPhotoman();break;}
            // The JSON round trip gives the worker a deep copy, so edits to the event during
            // rendering cannot affect this import.
            var boothSnapshot=NativeStore.Json().Deserialize<BoothEvent>(NativeStore.Json().Serialize(booth));
            var layoutSnapshot=store.State.photomanLayout;
            byte[] output;
            try{output=await Task.Run(()=>SavePhotomanPainting(SourceCanvas(boothSnapshot,Image.FromStream(new MemoryStream(original)),true,layoutSnapshot),eventId,layoutSnapshot,fingerprint));}
            catch(Exception ex){if(generation!=photomanGeneration)break;inbox.Complete(path);photomanSkipped++;photomanMessage="Skipped "+Path.GetFileName(path)+": "+ex.Message;continue;}
            // If importing was stopped or restarted during rendering, the output is dropped and
            // the file stays in the inbox.
            if(generation!=photomanGeneration||closing||IsDisposed)break;
            photomanLatest=store.SaveCapture(output,eventId,"photoman","png",null,fingerprint);inbox.Complete(path);photomanImported++;photomanMessage="Imported "+Path.GetFileName(path)+". Ready to print.";RefreshPhotoman();
        }}catch(Exception ex){StopPhotoman();photomanMessage="Import stopped: "+ex.Message;}finally{photomanImporting=false;RefreshPhotoman();}
    }

    async Task<CaptureRecord> RecordFlipbook(BoothEvent ev, CancellationToken token){
        await WaitCountdown(ev.countdown,"Move slowly for your flipbook.",token);var jpeg=new List<byte[]>();var previews=new List<Bitmap>();
        try{var watch=Stopwatch.StartNew();
        // Frame i is due at (i+1)*125 ms from the start, so frame 47 lands at 6000 ms; slow
        // processing shortens the next wait instead of delaying later frames. JPEGs keep the
        // 900x600 card, while previews are 480x320 copies for the GIF.
        for(int i=0;i<48;i++){token.ThrowIfCancellationRequested();using(var raw=webcam.Snapshot())using(var next=await Task.Run(()=>{using(var processed=ProcessPhoto(raw,ev,captureChroma))return PhotoImages.Card(processed,900,600);})){token.ThrowIfCancellationRequested();jpeg.Add(await Task.Run(()=>PhotoImages.Jpeg(next)));previews.Add(PhotoImages.Card(next,480,320));}if(preview!=null){preview.SmallText="Flipbook frame "+(i+1)+" / 48";preview.Invalidate();}var wait=(int)((i+1)*1000/8-watch.ElapsedMilliseconds);if(wait>0)await Task.Delay(wait,token);}
        byte[][] output=await Task.Run(()=>new[]{GifWriter.Encode(previews,480,320,125),Flipbook.Bundle(jpeg,ev)});
        // The finally block disposes the preview bitmaps on success or cancellation.
        token.ThrowIfCancellationRequested();var record=store.SaveCapture(output[0],ev.id,"flipbook","gif",output[1],"");return record;}finally{foreach(var p in previews)p.Dispose();}
    }
    async Task ExportFlipbook(CaptureRecord record){
        using(var save=new SaveFileDialog{Filter="Flipbook print kit|*.zip",FileName="TalvoVex-Flipbook-"+Clock.Date(record.createdAt).ToString("yyyyMMdd-HHmmss")+".zip"}){
            if(save.ShowDialog(this)!=DialogResult.OK)return;var bundle=store.Resolve(record.bundleFile);var destination=save.FileName;
            status.Text="Preparing flipbook print sheets…";await Task.Run(()=>Flipbook.Export(bundle,destination));
            // The form may have closed while the export ran.
            if(!IsDisposed)MessageBox.Show(this,"Saved numbered 6 x 4 inch print sheets and original frames. Read PRINT-ME.txt inside the ZIP before printing.","Flipbook saved");
        }
    }
    void PrintFlipbookFrames(CaptureRecord record){
        // Falls back to the main file when the record has no bundle file.
        using(var archive=ZipFile.OpenRead(store.Resolve(record.bundleFile??record.file)))using(var doc=new PrintDocument()){
            var manifest=Flipbook.Manifest(archive);int pageIndex=0;doc.DocumentName="TalvoVex flipbook frames";
            // Resets the counter so a second print of this document starts again at sheet 0.
            doc.BeginPrint+=(s,e)=>pageIndex=0;
            // The smaller ratio fits the sheet inside the margins and centers it; for example, a
            // 1800x1200 sheet in 650x1000 margins scales by 0.361, so it draws at 650x433 about
            // 283 units down.
            doc.PrintPage+=(s,e)=>{using(var sheet=Flipbook.Sheet(archive,manifest,pageIndex++)){double scale=Math.Min(e.MarginBounds.Width/(double)sheet.Width,e.MarginBounds.Height/(double)sheet.Height);e.Graphics.DrawImage(sheet,e.MarginBounds.X+(float)(e.MarginBounds.Width-sheet.Width*scale)/2f,e.MarginBounds.Y+(float)(e.MarginBounds.Height-sheet.Height*scale)/2f,(float)(sheet.Width*scale),(float)(sheet.Height*scale));}e.HasMorePages=pageIndex<Flipbook.Pages(manifest);};
            using(var dialog=new PrintDialog{Document=doc,UseEXDialog=true})if(dialog.ShowDialog(this)==DialogResult.OK)doc.Print();
        }
    }
}
}
