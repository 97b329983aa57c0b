/*
 * Builds the event-library tile, a page header and the event-settings editor from WinForms
 * controls and shared UI helpers. NewEventTile paints a dashed card that calls a create action.
 * WorkspaceHeader places a title, a description and right-aligned buttons. EventSettingsView edits
 * a private copy of an event and tracks unsaved edits by comparing a serialized snapshot of its
 * inputs with the one taken at the last save.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace TalvoVex.Native {
    internal sealed class NewEventTile : StudioCard {
        /// <summary>
        /// A click, Enter or Space all call create, and TabStop lets the tile be reached by
        /// keyboard.
        /// </summary>
        internal NewEventTile(Action create) { Height = 290; Cursor = Cursors.Hand; TabStop = true; AccessibleName = "Create a new event"; Click += delegate { create(); }; KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) create(); }; }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e); var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The 46-pixel badge is centred on Width/2, with the 22-pixel plus icon inset 12
            // pixels inside it.
            PaintKit.Fill(g, new RectangleF(Width/2 - 23, 92, 46, 46), Ui.GoldSurface, 12); PaintKit.Icon(g, "plus", new RectangleF(Width/2 - 11, 104, 22, 22), Ui.Gold);
            using (var font=new Font("Segoe UI", 12, FontStyle.Bold)) PaintKit.Text(g, "Create a new event", font, Ui.Ink, new Rectangle(12, 152, Width - 24, 28), System.Drawing.ContentAlignment.MiddleCenter);
            using (var font=new Font("Segoe UI", 8.5f)) PaintKit.Text(g, "Set a name, date and photo layout.", font, Ui.Muted, new Rectangle(12, 190, Width - 24, 23), System.Drawing.ContentAlignment.MiddleCenter);
            // The dashed outline follows a rectangle inset 5 pixels from each edge; the pen is
            // disposed in finally even if drawing throws.
            using (var path=PaintKit.Round(new RectangleF(5,5,Width-11,Height-11),9)) { var pen=new Pen(Ui.Border){DashStyle=System.Drawing.Drawing2D.DashStyle.Dash}; try{g.DrawPath(pen,path);}finally{pen.Dispose();} }
        }
    }
    internal sealed class WorkspaceHeader : Panel {
        private readonly Label heading, description;
        private readonly FlowLayoutPanel actions;
        internal WorkspaceHeader(string title, string detail, params Control[] buttons) {
            Height = 86; Margin = new Padding(0,0,0,12); Tag = "stretch"; BackColor = Ui.Background;
            heading = Ui.Label(title, 23, true); heading.AutoSize = false; heading.AutoEllipsis = true;
            description = Ui.Label(detail, 9, false); description.AutoSize = false; description.AutoEllipsis = true;
            actions = new FlowLayoutPanel { AutoSize = false, WrapContents=false, BackColor=Ui.Background, Height=44 }; foreach (Control button in buttons) { button.Margin=new Padding(8,0,0,0); actions.Controls.Add(button); }
            Controls.Add(heading); Controls.Add(description); Controls.Add(actions);
        }
        /// <summary>
        /// Layout can run while the constructor is still setting Height, before the children exist,
        /// hence the null check. Each button counts its width plus its 8-pixel left margin: with
        /// two 120-pixel buttons and Width 900, actions spans 256 pixels from x 644 and the heading
        /// gets 630.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e) { base.OnLayout(e); if (heading == null) return; var preferred = actions.Controls.Cast<Control>().Sum(c => c.AutoSize ? c.PreferredSize.Width + 8 : c.Width + 8); actions.SetBounds(Math.Max(0, Width - preferred), 4, preferred, 44); heading.SetBounds(0, 0, Math.Max(80, Width - preferred - 14), 40); description.SetBounds(0, 49, Width, 25); }
    }
    internal sealed class EventSettingsView : UserControl, IDraftEditor { internal readonly BoothEvent Value; internal Action Saved; private readonly Label feedback=Ui.Label("Changes apply to new captures.",9,false);
        private Func<string> snapshot; private Func<bool> saveDraft; private string savedSnapshot; public string DraftName {get{return "event settings";}} public bool HasUnsavedChanges {get{return snapshot!=null&&snapshot()!=savedSnapshot;}} public bool TrySaveChanges() { return saveDraft!=null&&saveDraft(); }
        internal EventSettingsView(BoothEvent original) {
            // Value is a JSON round-trip copy, so edits never touch the event passed in; the Saved
            // callback is where the caller sees the changes.
            Value = NativeStore.Json().Deserialize<BoothEvent>(NativeStore.Json().Serialize(original)); Dock=DockStyle.Fill; Padding=new Padding(26,20,26,0); BackColor=Ui.Background;
            var main=Ui.Column(); main.Padding=Padding.Empty; Controls.Add(main);
            main.Controls.Add(new WorkspaceHeader("Event settings", "Name, caption and capture preferences for this event."));
            var card=new StudioCard{Height=330,Tag="stretch",Padding=new Padding(22)}; var grid=new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=2, RowCount=3 }; grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50)); for(int i=0;i<3;i++) grid.RowStyles.Add(new RowStyle(SizeType.Percent,33.333f)); card.Controls.Add(grid); main.Controls.Add(card);
            // Event shot counts 1 to 4 map onto list indexes 0 to 3.
            var title=Ui.Text(Value.title); title.AccessibleName="Event name"; title.MaxLength=80; var date=new DateTimePicker{ Format=DateTimePickerFormat.Short }; DateTime parsed; if(DateTime.TryParse(Value.date,out parsed)) date.Value=parsed; var caption=Ui.Text(Value.footer); caption.MaxLength=160; caption.AccessibleName="Print caption"; var shots=Ui.Choices("1 photo","2 photos","3 photos","4 photos"); shots.SelectedIndex=Value.shots-1;
            // A filter key not in filters gives -1 from IndexOf, which Math.Max turns into
            // Original.
            var countdown=Ui.Number(Value.countdown,1,10,0); var filter=Ui.Choices("Original","B&W Glam","Warm Film","Cool Tone","Vivid"); var filters=new[]{"original","mono","warm","cool","vivid"}; filter.SelectedIndex=Math.Max(0,Array.IndexOf(filters,Value.filter));
            grid.Controls.Add(Field("Event name",title),0,0); grid.Controls.Add(Field("Event date",date),1,0); grid.Controls.Add(Field("Print caption",caption),0,1); grid.Controls.Add(Field("Photo filter",filter),1,1);
            grid.Controls.Add(Field("Photos per session",shots),0,2); grid.Controls.Add(Field("Countdown (seconds)",countdown),1,2);
            // The six input values are serialized as one JSON array and compared with
            // savedSnapshot, so changing a field back to its saved value clears the unsaved state.
            snapshot=()=>NativeStore.Json().Serialize(new string[] { title.Text, date.Value.ToString("yyyy-MM-dd"), caption.Text, shots.SelectedIndex.ToString(), countdown.Value.ToString(), filter.SelectedIndex.ToString() }); savedSnapshot=snapshot();
            Action changed=delegate{ feedback.Text=HasUnsavedChanges?"Unsaved changes":"Changes apply to new captures."; feedback.ForeColor=HasUnsavedChanges?Ui.Gold:Ui.Muted; }; title.TextChanged+=delegate{changed();}; caption.TextChanged+=delegate{changed();}; date.ValueChanged+=delegate{changed();}; shots.SelectedIndexChanged+=delegate{changed();}; countdown.ValueChanged+=delegate{changed();}; filter.SelectedIndexChanged+=delegate{changed();};
            // A blank name stops the save and focuses the field. Otherwise the inputs go into
            // Value, Saved runs, and only then is savedSnapshot refreshed, so the view reads as
            // clean afterwards.
            saveDraft=delegate{ if(string.IsNullOrWhiteSpace(title.Text)) { feedback.Text="Enter an event name before saving."; feedback.ForeColor=Ui.Gold; title.Focus(); return false; } Value.title=title.Text.Trim(); Value.date=date.Value.ToString("yyyy-MM-dd"); Value.footer=caption.Text; Value.shots=shots.SelectedIndex+1; Value.countdown=(int)countdown.Value; Value.filter=filters[filter.SelectedIndex]; if(Saved!=null)Saved(); savedSnapshot=snapshot(); feedback.Text="Event settings saved."; feedback.ForeColor=Ui.Success; return true; };
            // save is added after feedback so it docks first, keeping its 142 pixels on the right
            // while feedback fills the rest.
            var footer=new Panel { Dock=DockStyle.Bottom, Height=70, Padding=new Padding(0,9,0,9)}; feedback.Dock=DockStyle.Fill; feedback.AutoSize=false; feedback.TextAlign=System.Drawing.ContentAlignment.MiddleLeft; var save=Ui.Button("Save event",delegate{TrySaveChanges();},true); save.Dock=DockStyle.Right; save.AutoSize=false; save.Width=142; footer.Controls.Add(feedback); footer.Controls.Add(save); Controls.Add(footer);
        }
        /// <summary>
        /// The label is added after the input so that, both docked to the top, it sits above the
        /// input.
        /// </summary>
        private static Control Field(string name,Control input){ var p=new Panel{Dock=DockStyle.Fill,Margin=new Padding(0,0,20,10)}; var label=Ui.Label(name,9,true); label.AutoSize=false; label.Dock=DockStyle.Top; label.Height=28; input.AutoSize=false; input.Dock=DockStyle.Top; input.Height=32; input.AccessibleName=name; p.Controls.Add(input); p.Controls.Add(label); return p; }
    }
}
