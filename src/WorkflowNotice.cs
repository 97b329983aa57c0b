/*
 * A hidden, top-docked panel shows one message with a Dismiss button. ShowMessage sets the text,
 * makes the panel visible and moves it to the last child index, so WinForms docks it before its
 * top-docked siblings and it sits topmost.
 */
namespace TalvoVex.Native;

using System.Windows.Forms;
using System.Drawing;

/// <summary>Dismissible message row docked at the top of a workspace.</summary>
internal sealed class WorkflowNotice : Panel
{
    private readonly Label message = Ui.Label(string.Empty, 9);

    internal WorkflowNotice()
    {
        Dock = DockStyle.Top;
        Height = 64;
        BackColor = Ui.GoldSurface;
        Padding = new Padding(14, 9, 10, 9);
        Visible = false;
        message.AutoSize = false;
        message.Dock = DockStyle.Fill;
        message.TextAlign = ContentAlignment.MiddleLeft;
        message.AccessibleName = "Workspace message";
        // Dismissing only hides the panel; the text stays until the next ShowMessage.
        var close = Ui.Button("Dismiss", () => Visible = false);
        close.AutoSize = false;
        close.Width = 86;
        close.Dock = DockStyle.Right;
        Controls.Add(message);
        Controls.Add(close);
    }

    internal void ShowMessage(string text)
    {
        this.message.Text = text;
        this.message.AutoEllipsis = true;
        this.Visible = true;
        this.Parent?.Controls.SetChildIndex(this, this.Parent.Controls.Count - 1);
        this.Parent?.PerformLayout();
    }
}
