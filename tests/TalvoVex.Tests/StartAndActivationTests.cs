/*
 * Tests the studio's start-up and licence activation: opening on the events page, command-line
 * argument checks, refusing unreadable data, and how activation keys are accepted or rejected.
 * Each test builds its store in a fresh temporary folder, so no test shares saved state with
 * another. UI tests run their body inside Studio.Run once the form is shown. Clicks that start
 * licence work are awaited through view.Operation before the labels are checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using TalvoVex.Native;
using Xunit;

public class StartAndActivationTests
{
    [Fact]
    public void StudioFolderOpensOnTheEventsPage()
    {
        var store = Studio.StoreWithEvent("Garden Party");
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            // Returns control to the UI message loop once before the form's labels are checked.
            await Task.Yield();
            Assert.Contains(Studio.All(form).OfType<Label>(), l => l.Text == "All events  ·  1");
            Assert.Equal("Garden Party", Studio.Field<ComboBox>(form, "eventChoice").Text);
        });
    }

    [Fact]
    public void AnyOtherArgumentGivesTheSupportedOption()
    {
        var run = typeof(StudioForm).Assembly.GetType("TalvoVex.Native.Program").GetMethod("Run", BindingFlags.Static | BindingFlags.NonPublic);
        // "--data-dir" is given without its PATH. Invoke wraps whatever Run throws in a
        // TargetInvocationException, so the message is read from InnerException.
        var error = Assert.Throws<TargetInvocationException>(() => run.Invoke(null, new object[] { new[] { "--data-dir" } }));
        Assert.StartsWith("Supported option: --data-dir PATH.", error.InnerException.Message);
    }

    [Fact]
    public void UnreadableStudioFileIsRefusedAndKept()
    {
        var dir = Studio.TempDir();
        File.WriteAllText(Path.Combine(dir, "studio.json"), "{ not json");
        var error = Assert.Throws<InvalidDataException>(() => new NativeStore(dir));
        Assert.StartsWith("Your studio data could not be read.", error.Message);
        // Shows that the unreadable file is left as it was, not overwritten.
        Assert.Equal("{ not json", File.ReadAllText(Path.Combine(dir, "studio.json")));
    }

    [Fact]
    public async Task MalformedKeyIsRefusedBeforeAnyRequest()
    {
        var transport = new TestTransport();
        var license = new NativeLicense(new NativeStore(Studio.TempDir()), transport);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => license.Activate("SB2.too-short"));
        Assert.Equal("Paste the complete activation key starting with SB2.", error.Message);
        // Calls records every Send, so an empty list proves the key was rejected before the
        // transport was used.
        Assert.Empty(transport.Calls);
    }

    [Fact]
    public async Task ActiveAnswerFromTheTestTransportActivates()
    {
        var store = new NativeStore(Studio.TempDir());
        var license = new NativeLicense(store, new TestTransport());
        await license.Activate(" " + Studio.Key.Insert(10, "\n"));
        Assert.True(license.Active);
        Assert.Equal(Studio.Key, new NativeStore(store.Root).Auth.key);
    }

    [Fact]
    public void LicenceServiceRefusalReachesTheActivationScreen()
    {
        var store = new NativeStore(Studio.TempDir());
        Studio.Run(store, Studio.ServiceLicense(store), async form =>
        {
            var view = Studio.All(form).OfType<SubscriptionView>().Single();
            Studio.Button(view, "Start free trial").PerformClick();
            await view.Operation;
            Assert.Equal("This installation cannot start another free trial. Choose a paid plan.", Message(view));

            Studio.Button(view, "I have an activation key").PerformClick();
            Studio.All(view).OfType<TextBox>().Single(t => t.AccessibleName == "Activation key").Text = Studio.Key;
            Studio.Button(view, "Activate").PerformClick();
            await view.Operation;
            Assert.Equal("The activation key was not accepted.", Message(view));
            // After the refusal, no key is kept in the store's auth data.
            Assert.Equal("", store.Auth.key);
        });
    }

    static string Message(Control view) => Studio.All(view).OfType<Label>().Single(l => l.AccessibleName == "Activation message").Text;
}
