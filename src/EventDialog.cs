/*
 * Modal form that edits a BoothEvent. It works on a JSON round-trip copy held in Value, so the
 * event passed in is left unchanged on Cancel. Save writes the controls back into Value and closes
 * with OK, but only when the name is not blank.
 */
using System;
using System.Windows.Forms;
namespace TalvoVex.Native {
sealed class EventDialog : Form {
  internal BoothEvent Value;
  /// <summary>
  /// Shots 1 to 4 map to indexes 0 to 3. An unknown filter gives IndexOf -1, which Math.Max turns
  /// into Original. If the date does not parse, the picker keeps its default value.
  /// </summary>
  internal EventDialog(BoothEvent original){Ui.Style(this,original==null?"Create event":"Event settings",560,690);Value=original==null?new BoothEvent():NativeStore.Json().Deserialize<BoothEvent>(NativeStore.Json().Serialize(original));var p=Ui.Column();Controls.Add(p);p.Controls.Add(Ui.Label("Make it your event",22,true));var title=Ui.Text(Value.title);title.MaxLength=80;var date=new DateTimePicker(){Format=DateTimePickerFormat.Short,Width=300};DateTime d;if(DateTime.TryParse(Value.date,out d))date.Value=d;var note=Ui.Text(Value.footer);note.MaxLength=160;var shots=Ui.Choices("1","2","3","4");shots.SelectedIndex=Value.shots-1;var timer=Ui.Number(Value.countdown,1,10,0);var filter=Ui.Choices("Original","B&W Glam","Warm Film","Cool Tone","Vivid");string[] filters={"original","mono","warm","cool","vivid"};filter.SelectedIndex=Math.Max(0,Array.IndexOf(filters,Value.filter));
Ui.Field(p,"Event name",title);Ui.Field(p,"Date",date);Ui.Field(p,"Print caption",note);Ui.Field(p,"Photos per session",shots);Ui.Field(p,"Countdown in seconds",timer);Ui.Field(p,"Photo filter",filter);var b=Ui.Row();b.Controls.Add(Ui.Button("Save event",()=>{
if(string.IsNullOrWhiteSpace(title.Text)){MessageBox.Show(this,"Enter an event name.");return;}
// The filters array matches the choice labels by index. Setting DialogResult closes the form.
Value.title=title.Text.Trim();Value.date=date.Value.ToString("yyyy-MM-dd");Value.footer=note.Text;Value.shots=shots.SelectedIndex+1;Value.countdown=(int)timer.Value;Value.filter=filters[filter.SelectedIndex];DialogResult=DialogResult.OK;},true));b.Controls.Add(Ui.Button("Cancel",()=>DialogResult=DialogResult.Cancel,false));p.Controls.Add(b);}}
}
