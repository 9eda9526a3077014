/*
 * Tests the desktop shell's services: gesture parsing and hotkey registration on a real X display,
 * a single-instance lock keyed by a path, language switching through a static event, meeting
 * detection from successive process lists, and the update flow from check to install. The update
 * test builds a zip, signs a manifest for it with a fresh Ed25519 key, serves both from memory
 * through `Served`, and then checks the files the view model leaves in its update root. The hotkey
 * test needs an X server, which `XServer` reuses or starts before it injects key events through
 * XTest.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dallavel.App.Platform;
using Dallavel.App.ViewModels;
using Dallavel.Application;
using Dallavel.Application.Licensing;
using Dallavel.Application.Updates;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Dallavel.Tests.App;

public class ShellJobTests
{
    [Fact]
    public void GesturesParseToWin32ModifiersAndKeys()
    {
        // Modifiers come back as Win32 flags: Ctrl is 2 and Shift is 4, so "Ctrl+Shift+S" gives 6,
        // and the key is the character code of 'S'.
        Assert.True(HotkeyService.TryParse("Ctrl+Shift+S", out var mods, out var key));
        Assert.Equal((6u, (uint)'S'), (mods, key));
        // Surrounding spaces and lower case are accepted: "alt" maps to the Alt flag 1, and F9
        // maps to the virtual key 0x78.
        Assert.True(HotkeyService.TryParse(" alt + F9 ", out mods, out key));
        Assert.Equal((1u, 0x78u), (mods, key));
        // A key alone, two keys, or an unknown name are no shortcut.
        Assert.False(HotkeyService.TryParse("S", out _, out _));
        Assert.False(HotkeyService.TryParse("Ctrl+S+T", out _, out _));
        Assert.False(HotkeyService.TryParse("Ctrl+Enterr", out _, out _));
    }

    [Fact]
    public void ARegisteredShortcutFiresOnTheKeyPressAndNotAfterUnregister()
    {
        // The registration below needs an X display, so one is found or started first.
        XServer.Ensure();
        using var hotkeys = new HotkeyService();
        using var fired = new SemaphoreSlim(0);
        // A null handle would mean the shortcut could not be registered.
        var handle = hotkeys.Register("Ctrl+Shift+F7", () => fired.Release());
        Assert.NotNull(handle);
        XServer.Press(0xFFE3, 0xFFE1, 0xFFC4); // Control_L, Shift_L, F7
        // The Wait takes the one release, so the count is back to zero before the second press.
        Assert.True(fired.Wait(5000));
        hotkeys.Unregister(handle!.Value);
        XServer.Press(0xFFE3, 0xFFE1, 0xFFC4);
        // After unregistering, a whole second with no release shows that the callback no longer
        // runs.
        Assert.False(fired.Wait(1000));
    }

    [Fact]
    public void ASecondLaunchSignalsTheFirstAndGetsNoInstance()
    {
        // Each run uses a unique temp path, so leftover locks from other runs cannot collide with
        // this one.
        var key = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        using var first = SingleInstanceService.TryAcquire(key);
        Assert.NotNull(first);
        using var asked = new SemaphoreSlim(0);
        first!.ActivationRequested += () => asked.Release();
        // The refused second acquire is what raises ActivationRequested on the holder, which the
        // wait below observes.
        Assert.Null(SingleInstanceService.TryAcquire(key));
        Assert.True(asked.Wait(5000));
        // Another profile is another instance.
        using var other = SingleInstanceService.TryAcquire(key + "-other");
        Assert.NotNull(other);
    }

    [Fact]
    public void SwitchingLanguageRaisesTheEventOnceAndCoreFollows()
    {
        int changes = 0;
        Action count = () => changes++;
        // Starting from "zh" makes the first "en" a real change, and subscribing afterwards keeps
        // this setup call out of the count.
        LocalizationService.Apply("zh");
        LocalizationService.LanguageChanged += count;
        try
        {
            LocalizationService.Apply("en");
            // Applying the current language again raises no event, so the count stays at 1.
            LocalizationService.Apply("en");
            Assert.Equal(1, changes);
            // T takes the Chinese text first and the English text second, and returns the one for
            // the active language.
            Assert.Equal("Saved", LocalizationService.T("已保存", "Saved"));
            Assert.True(Dallavel.Core.Logic.Bilingual.English);
            LocalizationService.Apply("zh");
            Assert.Equal(2, changes);
            Assert.False(Dallavel.Core.Logic.Bilingual.English);
        }
        finally
        {
            // The event is static, so the handler is removed to keep it from counting changes made
            // by other tests.
            LocalizationService.LanguageChanged -= count;
        }
    }

    [Fact]
    public void AMeetingAppIsReportedOncePerStartOnlyWhileReporting()
    {
        bool report = true;
        // The predicate is read on each Observe, so flipping `report` takes effect on the next
        // call.
        using var detector = new MeetingDetector(() => report);
        var seen = new List<(int, string)>();
        detector.MeetingStarted += (pid, app) => seen.Add((pid, app));
        // Running already when watching begins: taken as seen.
        detector.Observe([(10, "bash"), (11, "zoom")]);
        // Only pid 12 is reported even though two Teams process names appear, and the display name
        // is "Teams" rather than the process name.
        detector.Observe([(10, "bash"), (11, "zoom"), (12, "teams-for-linux"), (13, "ms-teams")]);
        Assert.Equal([(12, "Teams")], seen);
        // Started while reporting is off: not reported later either.
        report = false;
        detector.Observe([(10, "bash"), (14, "slack")]);
        report = true;
        // Slack is still running from the muted observation, so switching reporting back on does
        // not report it.
        detector.Observe([(10, "bash"), (14, "slack")]);
        Assert.Single(seen);
        // Quit and started again: reported again.
        detector.Observe([(10, "bash"), (14, "slack"), (15, "zoom")]);
        // Zoom's earlier pid 11 was missing from the observation at 101, so pid 15 counts as a new
        // start.
        Assert.Equal((15, "Zoom"), seen[^1]);
    }

    [Fact]
    public async Task InstallDownloadsTheSignedReleaseAndWritesTheHelpersPlan()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var zip = new MemoryStream();
        // The archive holds a single empty entry, and its bytes are what the manifest's hash and
        // size describe.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            archive.CreateEntry("Veldalio.exe");
        var bytes = zip.ToArray();
        var privateKey = new Ed25519PrivateKeyParameters(new Org.BouncyCastle.Security.SecureRandom());
        var payload = JsonSerializer.Serialize(new
        {
            productId = "dallavel", platform = "win-x64", edition = BuildEdition.Current, version = "99.0.0.1",
            displayVersion = "99.0", url = "https://updates.invalid/veldalio.zip",
            sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), size = bytes.Length,
        });
        // The signature covers the canonical JSON form of the payload rather than its raw text, so
        // it verifies only if the checker canonicalizes the same way.
        var canonical = Encoding.UTF8.GetBytes(LicenseService.CanonicalJson(JsonDocument.Parse(payload).RootElement));
        var signer = new Ed25519Signer();
        signer.Init(true, privateKey);
        signer.BlockUpdate(canonical, 0, canonical.Length);
        // The manifest wraps the payload with a Base64 signature next to it.
        var manifest = $"{{\"payload\":{payload},\"signature\":\"{Convert.ToBase64String(signer.GenerateSignature())}\"}}";
        var http = new HttpClient(new Served(manifest, bytes));
        // The service is given the public half of the test key, so it accepts this manifest.
        var service = new UpdateService(new PrivacyPolicy(() => false), http,
            Convert.ToBase64String(privateKey.GeneratePublicKey().GetEncoded()));
        bool exited = false;
        // The last delegate sets `exited`, which records whether the model asked the app to close.
        var vm = new UpdateViewModel(service, () => true, () => Task.FromResult(true), () => exited = true,
            updateRoot: root, storeManaged: false);

        // The check has to run first: it is what sets HasUpdate and the release that the install
        // command downloads.
        await vm.CheckCommand.ExecuteAsync(null);
        Assert.True(vm.HasUpdate);
        await vm.InstallCommand.ExecuteAsync(null);

        // The install creates exactly one working folder under the root; Single fails if there are
        // none or several.
        var work = Directory.GetDirectories(root).Single();
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(work, "update.zip")));
        var plan = JsonSerializer.Deserialize<UpdatePlan>(File.ReadAllText(Path.Combine(work, "plan.json")))!;
        Assert.Equal(Path.Combine(work, "update.zip"), plan.ArchivePath);
        // The plan targets the test's own base directory and names this process as the parent the
        // helper waits on.
        Assert.Equal(AppContext.BaseDirectory, plan.TargetDirectory);
        Assert.Equal(Environment.ProcessId, plan.ParentProcessId);
        Assert.True(File.Exists(Path.Combine(root, "pending.json")));
        // The helper refuses a plan outside the profile's updates folder: the install stops with the app kept.
        Assert.False(exited);
        // Busy is cleared again after the install stops.
        Assert.False(vm.Busy);
    }

    // Serves the manifest for the feed and the archive for its URL, from memory.
    sealed class Served(string manifest, byte[] archive) : HttpMessageHandler
    {
        /// <summary>
        /// Any path ending in ".zip" gets the archive and every other request gets the manifest,
        /// always with status 200.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = request.RequestUri!.AbsolutePath.EndsWith(".zip")
                    ? new ByteArrayContent(archive)
                    : new StringContent(manifest),
            });
    }

    /// <summary>An X display for the shortcut test: the one set, else an Xvfb of its own; keys pressed through XTest.</summary>
    static class XServer
    {
        /// <summary>Starts an Xvfb when no display is set; it ends itself when this process's connections close.</summary>
        public static void Ensure()
        {
            // A display that is already set is reused as it is.
            if (Environment.GetEnvironmentVariable("DISPLAY") is { Length: > 0 }) return;
            // The "-terminate" flag lets the server end once its last client disconnects, so no
            // cleanup step is needed here.
            Process.Start(new ProcessStartInfo("Xvfb", ":93 -nolisten tcp -terminate") { UseShellExecute = false });
            // The socket file is polled up to 100 times with 100 ms between tries, about 10 s in
            // all; if it never appears, the code carries on anyway.
            for (int i = 0; i < 100 && !File.Exists("/tmp/.X11-unix/X93"); i++) Thread.Sleep(100);
            Environment.SetEnvironmentVariable("DISPLAY", ":93");
        }

        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string? name);
        [DllImport("libX11.so.6")] static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);
        [DllImport("libX11.so.6")] static extern int XFlush(IntPtr display);
        [DllImport("libXtst.so.6")] static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, bool press, ulong delay);

        /// <summary>
        /// Every key is pressed in order and then released in reverse, so the modifiers are held
        /// while F7 goes down; XFlush sends the queued events.
        /// </summary>
        public static void Press(params int[] keysyms)
        {
            var display = XOpenDisplay(Environment.GetEnvironmentVariable("DISPLAY"));
            foreach (var k in keysyms) XTestFakeKeyEvent(display, XKeysymToKeycode(display, k), true, 0);
            foreach (var k in keysyms.Reverse()) XTestFakeKeyEvent(display, XKeysymToKeycode(display, k), false, 0);
            XFlush(display);
        }
    }
}
