/*
 * Builds native Windows chrome and an about/trust dialog. NativeChrome hooks handle creation to
 * set a DWM window attribute on a form and to send a text message to a text box. TrustDialog lays
 * out one of three pages with the Ui helpers. On the default page, Shown runs ReleaseIdentity.Read
 * off the UI thread to hash the running executable and query WinVerifyTrust, then writes the
 * results into a label and a read-only box.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace TalvoVex.Native {
    internal static class NativeChrome {
        /// <summary>
        /// Only hooks HandleCreated, so it affects handles created after this call, including later
        /// re-creations, but not a handle that already exists.
        /// </summary>
        internal static void DarkTitle(Form form) {
            form.HandleCreated += (s,e)=>{
                // Tries attribute 20 with value 1 and retries with attribute 19 only when that
                // call returns nonzero; a missing dwmapi.dll or export is swallowed and the title
                // bar stays as it was.
                try{int dark=1;if(DwmSetWindowAttribute(form.Handle,20,ref dark,4)!=0)DwmSetWindowAttribute(form.Handle,19,ref dark,4);}
                catch(DllNotFoundException){}catch(EntryPointNotFoundException){}
            };
        }
        [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr hwnd,int attribute,ref int value,int size);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr parameter, string text);
        /// <summary>
        /// Sends the message on every future HandleCreated and also right away if a handle exists,
        /// so the text applies whether this runs before or after the box is shown.
        /// </summary>
        internal static void Cue(TextBox input, string text) {
            input.HandleCreated += (s, e) => SendMessage(input.Handle, 0x1501, new IntPtr(1), text);
            if (input.IsHandleCreated) SendMessage(input.Handle, 0x1501, new IntPtr(1), text);
        }
    }

    internal sealed class TrustDialog : Form {
        internal const string Website = "https://photobooth.example";
        /// <summary>
        /// Any topic other than "privacy" or "payments", including an unknown string, builds the
        /// default about page; the heading follows the same three-way choice.
        /// </summary>
        internal TrustDialog(string topic="about"){
            Ui.Style(this,"About TalvoVex",760,760);MinimumSize=new Size(660,620);var c=Ui.Column();Controls.Add(c);
            c.Controls.Add(Ui.Eyebrow("TALVOVEX"));c.Controls.Add(Ui.Label(topic=="privacy"?"Your photos & privacy":topic=="payments"?"Payments & activation":"About this app",23,true));
            if(topic=="privacy"){
                c.Controls.Add(Ui.Label("Photos and layouts stay on this PC",15,true));
                c.Controls.Add(Ui.Label("The native app saves events, captures and artwork in your Windows studio folder. Activation keys are encrypted for your Windows account.",10,false));
                c.Controls.Add(Ui.Label("Photoman reads new photos only from the transfer folder you choose while receiving is started. Originals stay there. Chroma backgrounds and Flipbook frames are stored locally and included in studio backups. Cloud QR uploads only when you explicitly choose to share.",10,false));
                c.Controls.Add(Ui.Label("What goes online",15,true));
                c.Controls.Add(Ui.Label("Activation sends your installation ID, key and requested action to the license service for trial and subscription checks. The service also receives connection information such as your IP address.",10,false));
                c.Controls.Add(Ui.Label("Sharing is your choice",15,true));
                c.Controls.Add(Ui.Label("The app sends a selected photo to the configured Cloud QR bridge only when you choose Share with QR and confirm. Get the guest's consent first. People with the guest link can access the shared file. Deleting a local copy does not remove an already shared cloud copy.",10,false));
                c.Controls.Add(Ui.Label("Telegram & backups",15,true));
                c.Controls.Add(Ui.Label("Opening a plan link includes your installation ID and selected plan. It does not send a message or make a payment automatically. Browser migration exports can contain activation keys; keep them private. Portable studio backups exclude activation credentials.",10,false));
                c.Controls.Add(Ui.Button("Read online privacy information",()=>Ui.Open("https://photobooth.example/privacy.html"),false));
            } else if(topic=="payments"){
                c.Controls.Add(Ui.Label("Owner & payment support: @boothsupport",14,true));
                c.Controls.Add(Ui.Label("The activation bot is @TalvoVexBot. Use the links inside this app or on the download page to reach these accounts.",10,false));
                c.Controls.Add(Ui.Label("PHP 100 / month · PHP 999 / year",17,true));
                c.Controls.Add(Ui.Label("The 7-day trial needs no payment. Paid access and renewal are handled manually. There is no automatic billing or card collection inside this app.",10,false));
                c.Controls.Add(Ui.Label("Before paying",15,true));
                c.Controls.Add(Ui.Label("Confirm the plan, payment recipient, refund/transfer terms and installation details with the owner. Keep your payment reference and request written payment confirmation. Opening Telegram is not a submitted or approved request.",10,false));
                c.Controls.Add(Ui.Label("After approval",15,true));
                c.Controls.Add(Ui.Label("The bot sends your activation key after the owner confirms payment. Paid access starts when the key is issued. Return to the app, choose I have a key, then Activate. Contact the owner with your payment reference if approval or activation is delayed.",10,false));
                c.Controls.Add(Ui.Button("Contact payment support",()=>Ui.Open("https://t.me/boothsupport"),false));
            } else {
            c.Controls.Add(Ui.Label("TalvoVex "+typeof(Program).Assembly.GetName().Version.ToString(3),20,true));
            c.Controls.Add(Ui.Label("A native Windows photo booth. Product and support contact: @boothsupport. Activation bot: @TalvoVexBot.",10,false));
            var signature=Ui.Label("Checking this file's digital signature…",11,true);signature.AccessibleName="Release signature";
            c.Controls.Add(signature);
            c.Controls.Add(Ui.Label("A digital signature identifies the signer and checks file integrity. It is separate from an antivirus scan. Windows may need an online check when certificate information is unavailable locally.",9,false));
            var hash=Ui.Text("");hash.ReadOnly=true;hash.Width=620;hash.AccessibleName="Executable SHA-256";Ui.Field(c,"This executable's SHA-256",hash);
            // Hashing and signature checking run on the thread pool so the dialog stays
            // responsive; the continuation resumes on the UI thread, and the IsDisposed checks
            // skip updates if the dialog closed meanwhile.
            Shown+=async(s,e)=>{
                // "Valid" shows the publisher, "NotSigned" the unsigned text, and any other status
                // the could-not-verify text; an exception from Read leaves the hash empty and
                // shows the unavailable message.
                try{var identity=await System.Threading.Tasks.Task.Run(()=>ReleaseIdentity.Read(Application.ExecutablePath));if(IsDisposed)return;signature.Text=identity.Status=="Valid"?"Windows signature: valid · "+identity.Publisher:identity.Status=="NotSigned"?"This release is not digitally signed.":"Windows could not verify this file's signature.";hash.Text=identity.Hash;}
                catch{if(!IsDisposed)signature.Text="Signature check unavailable. Check Windows file Properties.";}
            };
            var site=Ui.Row();site.Controls.Add(Ui.Button("Official download page",()=>Ui.Open(Website),false));site.Controls.Add(Ui.Button("Contact support",()=>Ui.Open("https://t.me/boothsupport"),false));c.Controls.Add(site);
            // Each button opens a new TrustDialog modal to this one and disposes it on close,
            // leaving the about page open underneath.
            var policies=Ui.Row();policies.Controls.Add(Ui.Button("Privacy",()=>{using(var d=new TrustDialog("privacy"))d.ShowDialog(this);},false));policies.Controls.Add(Ui.Button("Payments",()=>{using(var d=new TrustDialog("payments"))d.ShowDialog(this);},false));c.Controls.Add(policies);
            }
            c.Controls.Add(Ui.Button("Close",Close,false));
        }
    }

    /// <summary>
    /// Read returns a new instance holding the file's SHA-256 and a signature status, plus the
    /// signer's simple name when the status is "Valid".
    /// </summary>
    internal sealed class ReleaseIdentity {
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] private struct FileInfo {internal uint Size;[MarshalAs(UnmanagedType.LPWStr)]internal string Path;internal IntPtr File;internal IntPtr Subject;}
        private struct TrustData {internal uint Size;internal IntPtr Policy;internal IntPtr Sip;internal uint Ui;internal uint Revocation;internal uint Choice;internal IntPtr File;internal uint State;internal IntPtr StateData;internal IntPtr Url;internal uint Flags;internal uint Context;internal IntPtr SignatureSettings;}
        [DllImport("wintrust.dll", ExactSpelling=true)] private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
        internal string Status, Publisher, Hash;
        internal static ReleaseIdentity Read(string path){
            var identity=new ReleaseIdentity{Status="Not verified"};
            // A file that cannot be opened throws here, before unmanaged memory is allocated; each
            // digest byte becomes two hex digits, so bytes AB 01 give "AB-01" and then "ab01", 64
            // characters in all.
            using(var sha=SHA256.Create())using(var stream=File.OpenRead(path))identity.Hash=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
            var fileInfo=new FileInfo{Size=(uint)Marshal.SizeOf(typeof(FileInfo)),Path=path};
            // trust.File points at this unmanaged copy, so it must outlive both WinVerifyTrust
            // calls; only the finally block destroys and frees it.
            var filePointer=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileInfo)));Marshal.StructureToPtr(fileInfo,filePointer,false);
            // State is 1 for the verifying call and is changed to 2 for the second call made in
            // finally.
            var trust=new TrustData{Size=(uint)Marshal.SizeOf(typeof(TrustData)),Ui=2,Choice=1,File=filePointer,State=1,Flags=0x00001000};
            var action=new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            // The finally block runs even if the first call or the certificate read throws: it
            // repeats WinVerifyTrust with State 2 on the same structure, then releases the
            // marshalled path string and frees the block.
            try{
                int result=WinVerifyTrust(new IntPtr(-1),ref action,ref trust);
                // Status becomes "Valid" only after the signer certificate is read; if that read
                // throws, the exception leaves Read. The result code handled next is reported as
                // "NotSigned".
                if(result==0){using(var certificate=new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))identity.Publisher=certificate.GetNameInfo(X509NameType.SimpleName,false);identity.Status="Valid";}
                else if(result==unchecked((int)0x800B0100))identity.Status="NotSigned";
            }finally{trust.State=2;WinVerifyTrust(new IntPtr(-1),ref action,ref trust);Marshal.DestroyStructure(filePointer,typeof(FileInfo));Marshal.FreeHGlobal(filePointer);}
            // Any other nonzero result keeps "Not verified", which TrustDialog reports as a failed
            // verification.
            return identity;
        }
    }
}
