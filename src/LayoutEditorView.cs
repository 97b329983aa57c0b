/*
 * Edits a JSON deep copy of a BoothEvent's print design. The controls on the left write straight
 * into Value, and the LayoutCanvas, which shares that same object, previews it. Most edits go
 * through MarkChanged, which refreshes the preview and shows "Unsaved changes". Photo-frame
 * sliders edit the frame selected in Canvas through ChangeFrame, and SyncFrame copies that frame's
 * values back into the sliders while the syncing flag keeps their handlers from writing back. Save
 * state comes from comparing the serialized Value with a JSON snapshot taken by AcceptSaved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalvoVex.Native
{
    internal sealed class LayoutEditorView : UserControl, IDraftEditor
    {
        /// <summary>
        /// Working copy that every control and the canvas mutate; the caller's BoothEvent is
        /// untouched until the Saved hook copies it out.
        /// </summary>
        internal readonly BoothEvent Value;
        internal readonly LayoutCanvas Canvas;
        /// <summary>
        /// Called by TrySaveChanges before the snapshot is taken; when it is null the view still
        /// records the current design as saved.
        /// </summary>
        internal Action Saved;
        readonly NativeStore store;
        /// <summary>
        /// Async gate checked before a sample PNG is rendered; a false result cancels the export
        /// silently.
        /// </summary>
        readonly Func<Task<bool>> verify;
        readonly ComboBox selected;
        readonly DesignSlider x,y,w,h,zoom,panX,panY;
        /// <summary>
        /// True while code is setting control values, so the combo and slider handlers ignore the
        /// change events this causes.
        /// </summary>
        readonly Label saved; bool syncing;
        /// <summary>
        /// JSON of Value at the last accept; null only until the constructor's final AcceptSaved
        /// call.
        /// </summary>
        string savedDesign;

        public string DraftName { get { return "print layout"; } }
        public bool HasUnsavedChanges
        {
            // Compares the whole serialized design, so any field counts, and editing a value back
            // to its snapshot state clears the flag even though the status label still says
            // unsaved.
            get { return savedDesign != null && savedDesign != NativeStore.Json().Serialize(Value); }
        }
        internal void AcceptSaved()
        {
            savedDesign = NativeStore.Json().Serialize(Value);
            if (saved != null) { saved.Text = "All changes saved"; saved.ForeColor = Ui.Muted; }
        }
        public bool TrySaveChanges()
        {
            // The preview is flushed before PreviewError is read; a non-null error blocks the
            // save, leaves Saved uncalled and keeps the old snapshot.
            Canvas.FlushPreview();
            if (Canvas.PreviewError != null)
            {
                saved.Text = "Fix the preview before saving: " + Canvas.PreviewError;
                saved.ForeColor = Ui.Gold;
                return false;
            }
            // Saved runs before AcceptSaved, so if the hook throws, no new snapshot is taken and
            // the changes stay unsaved.
            if (Saved != null) Saved();
            AcceptSaved();
            return true;
        }

        internal LayoutEditorView(BoothEvent original, NativeStore store, Func<Task<bool>> verify)
        {
            this.store = store; this.verify = verify;
            // Keep the saved editor canvas independent until the operator chooses Save.
            Value = NativeStore.Json().Deserialize<BoothEvent>(NativeStore.Json().Serialize(original));
            Dock = DockStyle.Fill; BackColor = Ui.Background;
            var header = new Panel { Dock = DockStyle.Top, Height = 102, Padding = new Padding(26,16,26,0) };
            header.Controls.Add(new WorkspaceHeader("Print layout", "Choose a layout, then drag photo frames in the preview.") { Dock = DockStyle.Fill });
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28,0,28,0) };
            var left = new Panel { Dock = DockStyle.Left, Padding = new Padding(0,0,16,0) }; var column = Ui.Column(); column.Padding = new Padding(0);
            left.Controls.Add(column);
            var preview = new StudioCard { Dock = DockStyle.Fill, Padding = new Padding(14), BackColor=Ui.Panel };
            var previewHeader = new Panel { Dock=DockStyle.Top, Height=66 }; var previewTitle = Ui.Label("Print preview", 14, true); previewTitle.Location=new Point(0,0); previewHeader.Controls.Add(previewTitle); var previewHint = Ui.Label("Drag to move · Pull a corner to resize",8,false); previewHint.Location=new Point(0,32); previewHeader.Controls.Add(previewHint);
            // Canvas gets the same Value instance, so drags on the preview edit the design the
            // sliders show.
            Canvas = new LayoutCanvas { Event=Value, Store=store, Dock=DockStyle.None };
            // Preview zoom is viewport chrome, not printable event data, and therefore is never saved.
            var viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Ui.Stage }; viewport.Controls.Add(Canvas);
            float previewZoom=1f;
            // Width fills the viewport, less the vertical scrollbar once zoomed past 1, and height
            // is viewport height times zoom, both floored at 100; a 600x400 viewport at 1.5 gives
            // a height of 600 and a width of 600 minus the scrollbar width.
            Action resizePreview=delegate(){ viewport.SuspendLayout(); Canvas.Size = new Size(Math.Max(100, viewport.ClientSize.Width-(previewZoom>1f?SystemInformation.VerticalScrollBarWidth:0)), Math.Max(100,(int)(viewport.ClientSize.Height*previewZoom))); viewport.ResumeLayout(); };
            viewport.Resize += delegate { resizePreview(); };
            var previewActions = new Panel { Dock = DockStyle.Bottom, Height = 40 };
            var export = Ui.AsyncButton("Sample PNG", Export, false); export.Dock=DockStyle.Fill; export.AutoSize=false;
            // Zoom cycles 1 → 1.5 → 2 → 1, the button text names the next step, and scrolling
            // returns to the origin before resizing; exact float comparisons hold because only
            // these three values are ever assigned.
            var zoomPreview = Ui.Button("Zoom 150%", delegate{}, false); zoomPreview.Dock=DockStyle.Right; zoomPreview.Width=112; zoomPreview.AutoSize=false; zoomPreview.Click += (p,ee)=>{ previewZoom=previewZoom==1?1.5f:previewZoom==1.5f?2:1; zoomPreview.Text=previewZoom==1?"Zoom 150%":previewZoom==1.5f?"Zoom 200%":"Fit preview"; viewport.AutoScrollPosition=Point.Empty; resizePreview(); };
            previewActions.Controls.Add(export);previewActions.Controls.Add(zoomPreview); preview.Controls.Add(viewport); preview.Controls.Add(previewHeader);preview.Controls.Add(previewActions);
            body.Controls.Add(preview); body.Controls.Add(left);
            // The left column takes 42% of the body's inner width, clamped to 320..410 with
            // integer math; a 1056-wide body with 56 of padding gives 420, which clamps to 410.
            body.Resize += delegate { left.Width=Math.Min(410,Math.Max(320,(body.ClientSize.Width-body.Padding.Horizontal)*42/100)); };
            var layoutSection = Section(column, "01", "Choose your layout", 305);
            var choices = new TableLayoutPanel { Height = 125, ColumnCount=3, Tag="stretch", Margin=new Padding(0,0,0,13) };
            for (int i=0;i<3;i++) choices.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.333F));
            var choiceButtons=new LayoutChoice[3]; var layouts=new[]{"strip","grid","classic"};
            for (int i=0;i<3;i++) { int local=i;
                choiceButtons[i]=new LayoutChoice(layouts[i]){ Dock=DockStyle.Fill, Selected=Value.layout==layouts[i], Margin=new Padding(0,0,i<2?7:0,0)};
                // Picking a layout re-marks all three choice buttons, then RefreshFrames rebuilds
                // the photo list and resets the selection to the first photo.
                choiceButtons[i].Click += delegate { Value.layout=layouts[local]; foreach(var button in choiceButtons){ button.Selected=button.LayoutName==Value.layout; button.Invalidate(); } RefreshFrames(); MarkChanged(); };
                choices.Controls.Add(choiceButtons[i],i,0);
            }
            layoutSection.Controls.Add(choices);
            // The index is set before the handler is attached, so loading the saved orientation
            // does not mark the design changed.
            var orientation=Ui.Choices("Portrait","Landscape"); orientation.SelectedIndex=Value.design.orientation=="landscape"?1:0; orientation.SelectedIndexChanged += delegate { Value.design.orientation=orientation.SelectedIndex==1?"landscape":"portrait"; RefreshFrames(); MarkChanged(); };
            // Flipping the index between 0 and 1 fires the orientation handler, which does the
            // actual update.
            var rotate = Ui.Button("Rotate", delegate { orientation.SelectedIndex = 1 - orientation.SelectedIndex; }, false);
            layoutSection.Controls.Add(Pair(Field("Paper orientation", orientation), Field("", rotate), 72));
            var arrangement = Section(column, "02", "Photo arrangement", 172);
            // Combo index 0..3 maps to 1..4 photos, so the loaded value is expected to be in that
            // range; a count change rebuilds the frame list.
            var shots=Ui.Choices("1 photo","2 photos","3 photos","4 photos");shots.SelectedIndex=Value.shots-1;shots.SelectedIndexChanged+=delegate{Value.shots=shots.SelectedIndex+1;RefreshFrames();MarkChanged();};
            // An unknown theme name gives IndexOf -1, which falls back to Ivory; picking a theme
            // also overwrites the background color from the parallel color array, replacing any
            // custom background.
            var themes=Ui.Choices("Ivory","Noir","Rose","Ocean","Sage");string[] themeNames={"ivory","noir","rose","ocean","sage"};themes.SelectedIndex=Math.Max(0,Array.IndexOf(themeNames,Value.theme));themes.SelectedIndexChanged+=delegate{Value.theme=themeNames[themes.SelectedIndex];Value.design.background=new[]{"#f4ece2","#1b1b1b","#f3dedf","#dae9ed","#e3e9dc"}[themes.SelectedIndex];MarkChanged();};
            arrangement.Controls.Add(Pair(Field("Photos per session",shots), Field("Print theme",themes), 75));
            var editor = Section(column, "03", "Personalize your print", 396);
            var caption=Ui.Text(Value.footer); caption.Width=400; caption.Tag = "stretch"; caption.TextChanged += delegate { Value.footer=caption.Text; MarkChanged(); };
            Ui.Field(editor,"Caption",caption);
            var typeface=Ui.Choices("Classic serif","Modern sans"); typeface.SelectedIndex=Value.design.font=="serif"?0:1; typeface.SelectedIndexChanged+=delegate { Value.design.font=typeface.SelectedIndex==0?"serif":"sans"; MarkChanged(); };
            // A stored size outside 16..64 is clamped for display only and is not written back
            // until the user changes it.
            var size=Ui.Number((decimal)Composer.Bound(Value.design.size,16,64),16,64,0);size.ValueChanged+=delegate{Value.design.size=(double)size.Value;MarkChanged();};
            editor.Controls.Add(Pair(Field("Typeface", typeface), Field("Font size", size), 75));
            DesignSlider textX=new DesignSlider("Caption X %",Value.design.x,5,95), textY=new DesignSlider("Caption Y %",Value.design.y,5,95);textX.ValueChanged=delegate(double v){Value.design.x=v;MarkChanged();};textY.ValueChanged=delegate(double v){Value.design.y=v;MarkChanged();};
            editor.Controls.Add(Pair(ColorButton("Text color",delegate{return Value.design.color;},delegate(string c){Value.design.color=c;}),ColorButton("Background",delegate{return Value.design.background;},delegate(string c){Value.design.background=c;}),46));editor.Controls.Add(Pair(textX,textY,66));
            var frames = Section(column, "04", "Frame border", 166);
            var frameWidth=new DesignSlider("Border width",Value.design.frameWidth,0,15);
            frameWidth.ValueChanged=delegate(double v){Value.design.frameWidth=v;MarkChanged();};
            frames.Controls.Add(Pair(frameWidth,ColorButton("Border color",delegate{return Value.design.frameColor;},delegate(string c){Value.design.frameColor=c;}),66));
            var adjust = Section(column, "05", "Move & resize photos", 475);
            // Lists one entry per photo frame; a user pick moves the canvas selection, but picks
            // made while syncing are ignored.
            selected = Ui.Choices(); selected.Tag = "stretch";
            selected.SelectedIndexChanged += delegate { if (!syncing && selected.SelectedIndex >= 0) { Canvas.Selected = selected.SelectedIndex; SyncFrame(); Canvas.Invalidate(); } };
            adjust.Controls.Add(selected);
            // Move and Adjust image act as a radio pair that switches Canvas.PanMode.
            var move = (StudioButton)Ui.Button("Move / resize", delegate{},false); var pan=(StudioButton)Ui.Button("Adjust image", delegate{},false); move.Selected=true;
            move.Click += delegate { Canvas.PanMode = false; move.Selected = true; pan.Selected=false; move.Invalidate(); pan.Invalidate(); };
            pan.Click += delegate { Canvas.PanMode = true; pan.Selected=true; move.Selected=false; move.Invalidate(); pan.Invalidate(); };
            adjust.Controls.Add(Pair(move, pan, 45));
            x = new DesignSlider("Position X %",0,0,100); y = new DesignSlider("Position Y %",0,0,100);
            // Minimums of 10% width and 7% height match the lower bounds used in the width and
            // height handlers below.
            w = new DesignSlider("Width %",10,10,100); h = new DesignSlider("Height %",7,7,100);
            zoom = new DesignSlider("Photo zoom %",100,100,300); panX = new DesignSlider("Photo pan X",0,-100,100); panY = new DesignSlider("Photo pan Y",0,-100,100);
            adjust.Controls.Add(Pair(x, y, 66)); adjust.Controls.Add(Pair(w, h, 66));
            // Removes the stored frame layout under the current FrameKey, then rebuilds the frame
            // list from whatever Composer.Frames returns afterward.
            adjust.Controls.Add(Pair(zoom, panX, 66)); adjust.Controls.Add(Pair(panY, Ui.Button("Reset frames", delegate { Value.design.frameLayouts.Remove(Composer.FrameKey(Value)); RefreshFrames(); MarkChanged(); }, false), 66));
            // Each bound keeps the frame inside the 0..100 page: with w=30, a slider value of 90
            // stores x=70, and SyncFrame then moves the slider back to 70.
            x.ValueChanged = delegate (double v) { ChangeFrame(delegate(PhotoFrame f){ f.x=Composer.Bound(v,0,100-f.w); }); };
            y.ValueChanged = delegate (double v) { ChangeFrame(delegate(PhotoFrame f){ f.y=Composer.Bound(v,0,100-f.h); }); };
            w.ValueChanged = delegate (double v) { ChangeFrame(delegate(PhotoFrame f){ f.w=Composer.Bound(v,10,100-f.x); }); };
            h.ValueChanged = delegate (double v) { ChangeFrame(delegate(PhotoFrame f){ f.h=Composer.Bound(v,7,100-f.y); }); };
            // Zoom is stored as a factor, so 150 on the slider becomes 1.5; SyncFrame multiplies
            // by 100 on the way back.
            zoom.ValueChanged = delegate (double v) { ChangeFrame(delegate(PhotoFrame f){ f.zoom=v/100; }); };
            panX.ValueChanged = delegate (double v) { ChangeFrame(delegate(PhotoFrame f){ f.panX=v; }); };
            panY.ValueChanged = delegate (double v) { ChangeFrame(delegate(PhotoFrame f){ f.panY=v; }); };
            var artwork = Section(column, "06", "Custom artwork", 273);
            artwork.Controls.Add(Ui.Label("Add your own PNG or JPG template.", 9, false));
            // The picked file is passed to store.ImportTemplate and its return value becomes
            // templateFile; a cancelled dialog changes nothing.
            var upload = Ui.Button("+  Upload artwork", delegate {
                using (var file = new OpenFileDialog { Filter = "Artwork|*.png;*.jpg;*.jpeg" })
                    if (file.ShowDialog(FindForm()) == DialogResult.OK) { Value.design.templateFile = store.ImportTemplate(file.FileName); Value.design.customTemplateEnabled = true; MarkChanged(); }
            }, false);
            artwork.Controls.Add(Pair(upload, Ui.Button("Remove", delegate { Value.design.customTemplateEnabled=false; Value.design.templateFile=""; MarkChanged(); }, false),46));
            var layer = Ui.Choices("Overlay · above photos","Background · behind photos"); layer.SelectedIndex=Value.design.customTemplateMode=="background"?1:0; layer.Tag="stretch"; layer.SelectedIndexChanged+=delegate{Value.design.customTemplateMode=layer.SelectedIndex==1?"background":"overlay";MarkChanged();};
            artwork.Controls.Add(layer);
            var text=new CheckBox{Text="Show event title and caption",Checked=Value.design.customTemplateShowText,AutoSize=true,ForeColor=Ui.Muted};text.CheckedChanged+=delegate{Value.design.customTemplateShowText=text.Checked;MarkChanged();};artwork.Controls.Add(text);
            var actionBar = new Panel { Dock=DockStyle.Bottom, Height=65, Padding=new Padding(28,9,28,9), BackColor=Ui.Background };
            var savePrint = Ui.Button("Save print design", delegate { TrySaveChanges(); }, true); savePrint.Dock=DockStyle.Right;savePrint.AutoSize=false;savePrint.Width=175;
            saved = Ui.Label("All changes saved",9,false); saved.Dock=DockStyle.Fill; saved.AutoSize=false; saved.TextAlign=ContentAlignment.MiddleLeft;
            actionBar.Controls.Add(saved); actionBar.Controls.Add(savePrint);
            Controls.Add(body); Controls.Add(actionBar); Controls.Add(header);
            // Canvas drags call Changed, which re-syncs the sliders and flags unsaved but, unlike
            // MarkChanged, does not call RefreshPreview.
            Canvas.SelectionChanged = SyncFrame;
            Canvas.Changed = delegate { SyncFrame(); saved.Text = "Unsaved changes"; saved.ForeColor = Ui.Gold; };
            // RefreshFrames must run after the sliders exist; AcceptSaved then takes the baseline,
            // so the freshly loaded design counts as saved.
            RefreshFrames(); AcceptSaved();
        }
        /// <summary>
        /// Builds a collapsible card and returns its inner column for content; only sections "01"
        /// and "02" start expanded, and a collapsed card is 46 high, just enough for the 44-high
        /// heading.
        /// </summary>
        FlowLayoutPanel Section(FlowLayoutPanel parent, string number, string title, int height) {
            var card = new StudioCard { Height = height, Tag = "stretch", Padding = new Padding(1), Margin = new Padding(0, 0, 0, 12) };
            var inner = Ui.Column(); inner.AutoScroll=false; inner.BackColor=Ui.Panel;
            inner.Padding = new Padding(18, 4, 18, 8);
            bool expanded = number == "01" || number == "02";
            // heading is declared before the closure that uses it and assigned before update first
            // runs; ResumeLayout in finally keeps parent layout from staying suspended if update
            // throws.
            StudioButton heading = null; Action update = delegate { parent.SuspendLayout(); try {
                card.MinimumSize = Size.Empty; card.MaximumSize = Size.Empty;
                card.Height = expanded ? height : 46;
                inner.Visible = expanded; heading.IconName = expanded ? "collapse" : "expand"; heading.AccessibleDescription = expanded ? "Expanded" : "Collapsed"; heading.Invalidate(); } finally { parent.ResumeLayout(true); } };
            heading = (StudioButton)Ui.Button(title, delegate { expanded = !expanded; update(); }, false);
            heading.Navigation=true;
            heading.BackColor = Ui.Panel; heading.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            heading.Dock = DockStyle.Top; heading.AutoSize = false; heading.Height = 44;
            card.Controls.Add((Control)inner); card.Controls.Add((Control)heading);
            parent.Controls.Add(card); update(); return inner;
        }
        /// <summary>
        /// The input is added before the label, so with both docked Top the label docks first and
        /// sits above the input; buttons get a fixed 36 height.
        /// </summary>
        Control Field(string title, Control input) { var panel = new Panel { Height = 72 }; var label = Ui.Label(title, 8, false); label.Dock = DockStyle.Top; label.AutoSize = false; label.Height = 25; input.Dock = DockStyle.Top; input.AutoSize = false; if (input is Button) input.Height = 36; panel.Controls.Add(input); panel.Controls.Add(label); return panel; }
        /// <summary>
        /// Two equal 50% columns, with a 12-pixel gap to the right of the first control only.
        /// </summary>
        Control Pair(Control a, Control b, int height) { var row = new TableLayoutPanel { ColumnCount = 2, Height = height, Tag = "stretch", Margin=new Padding(0,0,0,9) }; row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); a.Dock = DockStyle.Fill; b.Dock = DockStyle.Fill; a.Margin=new Padding(0,0,12,0);b.Margin=Padding.Empty; row.Controls.Add(a, 0, 0); row.Controls.Add(b, 1, 0); return row; }
        /// <summary>
        /// The current color string is parsed with white as the fallback, and the chosen color is
        /// stored back as an HTML color string.
        /// </summary>
        Button ColorButton(string title, Func<string> current, Action<string> change) { return Ui.Button(title, delegate { using (var dialog=new ColorDialog{Color=Composer.ColorOf(current(),Color.White),FullOpen=true}) if(dialog.ShowDialog(FindForm())==DialogResult.OK){ change(ColorTranslator.ToHtml(dialog.Color));MarkChanged(); } }, false); }
        /// <summary>
        /// Applies the change to the frame at Canvas.Selected, then SyncFrame shows the clamped
        /// result on the sliders.
        /// </summary>
        void ChangeFrame(Action<PhotoFrame> change) { if (syncing) return; change(Composer.Frames(Value)[Canvas.Selected]); SyncFrame(); MarkChanged(); }
        void MarkChanged() { Canvas.RefreshPreview(); saved.Text = "Unsaved changes"; saved.ForeColor = Ui.Gold; }
        /// <summary>
        /// Rebuilds one entry per shot and selects photo 1 under syncing, so the combo handler does
        /// not fire, then syncs the sliders and refreshes the preview.
        /// </summary>
        void RefreshFrames() { if (selected==null) return;syncing=true;selected.Items.Clear();for(int i=0;i<Value.shots;i++)selected.Items.Add("Photo "+(i+1));Canvas.Selected=0;selected.SelectedIndex=0;syncing=false;SyncFrame();Canvas.RefreshPreview(); }
        /// <summary>
        /// The flag is cleared in finally, so an exception while reading the frame cannot leave
        /// every handler muted.
        /// </summary>
        void SyncFrame() { if (selected==null) return;syncing=true;try{ if(selected.SelectedIndex!=Canvas.Selected)selected.SelectedIndex=Canvas.Selected; PhotoFrame f=Composer.Frames(Value)[Canvas.Selected];x.SetValue(f.x);y.SetValue(f.y);w.SetValue(f.w);h.SetValue(f.h);zoom.SetValue(f.zoom*100);panX.SetValue(f.panX);panY.SetValue(f.panY);}finally{syncing=false;} }
        async Task Export()
        {
            if (!await verify()) return;
            // The bitmap is disposed once saved; a cancelled dialog renders nothing.
            using (var dialog=new SaveFileDialog{Filter="PNG image|*.png",FileName="TalvoVex-layout.png"}) if(dialog.ShowDialog(FindForm())==DialogResult.OK)using(Bitmap bitmap=Composer.Render(Value,null,store,true))bitmap.Save(dialog.FileName,System.Drawing.Imaging.ImageFormat.Png);
        }
    }
}
