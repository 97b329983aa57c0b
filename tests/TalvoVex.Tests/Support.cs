using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TalvoVex.Native;

/// <summary>A licence service answer chosen by the test itself; the only way a test gets an active licence.</summary>
sealed class TestTransport : ILicenseTransport
{
    internal readonly List<string> Calls = new List<string>();
    internal bool Active = true;
    public Task<LicenseState> Send(string action, string key, string installationId)
    {
        Calls.Add(action);
        var now = Clock.UnixNow();
        return Task.FromResult(Active
            ? new LicenseState { active = true, code = "active", plan = "monthly", licenseId = "test-licence", serverNow = now, expiresAt = now + 86400000 }
            : new LicenseState { active = false, code = "invalid" });
    }
}

static class Studio
{
    internal const string Key = "SB2.abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQ";

    internal static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "talvovex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A store in a new folder with one selected event.</summary>
    internal static NativeStore StoreWithEvent(string title = "Test Event")
    {
        var store = new NativeStore(TempDir());
        var ev = new BoothEvent { title = title, countdown = 1, shots = 1 };
        store.State.events.Add(ev); store.State.activeEventId = ev.id; store.Save();
        return store;
    }

    /// <summary>An active licence through the test's own transport.</summary>
    internal static NativeLicense ActiveLicense(NativeStore store)
    {
        var license = new NativeLicense(store, new TestTransport());
        store.Auth.key = Key;
        license.Check().GetAwaiter().GetResult();
        return license;
    }

    /// <summary>The licence service as the program reaches it: the embedded configuration and the stand-in.</summary>
    internal static NativeLicense ServiceLicense(NativeStore store)
    {
        using (var resource = typeof(NativeStore).Assembly.GetManifestResourceStream("TalvoVex.license-config.json"))
        using (var reader = new StreamReader(resource))
            return new NativeLicense(store, new LicenseTransport(NativeStore.Json().Deserialize<PublicConfig>(reader.ReadToEnd())));
    }

    /// <summary>
    /// One UI thread with a message loop for every test: Mono's Windows Forms keeps to the first
    /// thread that runs a loop.
    /// </summary>
    static readonly Lazy<Control> ui = new Lazy<Control>(() =>
    {
        Control marshal = null; var ready = new ManualResetEvent(false);
        var thread = new Thread(() => { marshal = new Control(); marshal.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA); thread.Start(); ready.WaitOne();
        return marshal;
    });

    /// <summary>
    /// Opens a StudioForm on the UI thread as Program does, runs the body once the window is shown
    /// and closes it afterwards as a person would. Exceptions from the body are rethrown.
    /// </summary>
    internal static void Run(NativeStore store, NativeLicense license, Func<StudioForm, Task> body, IWebcam webcam = null, int timeoutSeconds = 120)
    {
        Exception failure = null; var done = new ManualResetEvent(false);
        ui.Value.BeginInvoke((Action)(() =>
        {
            var wake = new EventWaitHandle(false, EventResetMode.AutoReset);
            var form = webcam == null ? new StudioForm(store, license, new PublicConfig(), wake) : new StudioForm(store, license, new PublicConfig(), wake, webcam);
            form.Shown += async (s, e) =>
            {
                try { await body(form); }
                catch (Exception error) { failure = error; }
                finally { form.Close(); }
            };
            form.Disposed += (s, e) => { wake.Dispose(); done.Set(); };
            form.Show();
        }));
        if (!done.WaitOne(TimeSpan.FromSeconds(timeoutSeconds))) throw new TimeoutException("The studio window did not close.");
        if (failure != null) throw new Exception(failure.Message, failure);
    }

    /// <summary>An image file of one colour, as a camera or a guest would hand it in.</summary>
    internal static byte[] Picture(int width, int height, Color color, ImageFormat format)
    {
        using (var image = new Bitmap(width, height))
        using (var stream = new MemoryStream())
        {
            using (var g = Graphics.FromImage(image)) g.Clear(color);
            image.Save(stream, format);
            return stream.ToArray();
        }
    }

    internal static IEnumerable<Control> All(Control root)
    {
        foreach (Control child in root.Controls) { yield return child; foreach (var nested in All(child)) yield return nested; }
    }

    /// <summary>The workspace notice's message, or "" while it is hidden.</summary>
    internal static string Notice(StudioForm form)
    {
        var notice = Field<WorkflowNotice>(form, "workflowNotice");
        return notice.Visible ? All(notice).OfType<Label>().Single(l => l.AccessibleName == "Workspace message").Text : "";
    }

    internal static Button Button(Control root, string text) => All(root).OfType<Button>().First(b => b.Text == text && b.Visible);

    internal static T Call<T>(object target, string name, params object[] args) =>
        (T)target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);

    internal static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

    /// <summary>Lets the message loop run until the condition holds.</summary>
    internal static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition()) { if (DateTime.UtcNow > end) throw new TimeoutException("Condition not reached."); await Task.Delay(50); }
    }
}
