/*
 * Checks and stores a subscription licence against a remote activation endpoint. LicenseTransport
 * posts the action, key and installation ID as JSON and reads the reply into a LicenseState.
 * NativeLicense runs Check, Activate and StartTrial one at a time behind a semaphore, validates
 * each reply, and saves accepted keys through store.SaveAuth, restoring the old key if saving
 * fails. A stopwatch from the last exchange makes Active hold only for 60 seconds and before the
 * server-reported expiry, so Check has to run again to stay active.
 */
using System;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace TalvoVex.Native
{
    public sealed class PublicConfig { public string endpoint; public string publishableKey; public string telegramBot; }
    public sealed class LicenseState
    {
        /// <summary>
        /// The default code "missing" matches no case in Message, so a fresh state shows the
        /// generic activation prompt.
        /// </summary>
        public bool active; public string code = "missing"; public string plan; public string licenseId; public string message; public long serverNow, expiresAt, issuedAt; public int pricePHP;
    }
    internal sealed class LicenseTransport : ILicenseTransport
    {
        private readonly PublicConfig config;
        internal LicenseTransport(PublicConfig config) { this.config = config; }
        public async Task<LicenseState> Send(string action, string key, string installationId)
        {
            // Only these two actions reach the network; anything else throws before a request is
            // created.
            if (action != "verify" && action != "trial") throw new InvalidOperationException("Invalid activation operation.");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(config.endpoint);
            request.Method = "POST"; request.ContentType = "application/json"; request.Headers["apikey"] = config.publishableKey;
            request.Timeout = 12000; request.ReadWriteTimeout = 12000;
            // Registering Abort on a 12-second token bounds the whole exchange, including the
            // awaited writes and reads.
            using (CancellationTokenSource cancel = new CancellationTokenSource(12000))
            using (cancel.Token.Register(request.Abort))
            {
                byte[] body = Encoding.UTF8.GetBytes(NativeStore.Json().Serialize(new { action = action, key = key, installationId = installationId }));
                using (Stream requestStream = await request.GetRequestStreamAsync()) await requestStream.WriteAsync(body, 0, body.Length);
                // A WebException, which covers error statuses and an aborted request, is replaced
                // by one generic message after its response is disposed.
                try { using (WebResponse response = await request.GetResponseAsync()) using (StreamReader reader = new StreamReader(response.GetResponseStream())) return NativeStore.Json().Deserialize<LicenseState>(await reader.ReadToEndAsync()); }
                catch (WebException error) { if (error.Response != null) error.Response.Dispose(); throw new InvalidOperationException("Activation could not be checked. Connect to the internet and try again."); }
            }
        }
    }
    internal sealed class NativeLicense
    {
        /// <summary>
        /// The one-slot semaphore serialises every state change. since measures time from the start
        /// of the request that produced state.
        /// </summary>
        private readonly NativeStore store; private readonly ILicenseTransport transport; private readonly SemaphoreSlim gate = new SemaphoreSlim(1); private Stopwatch since = Stopwatch.StartNew(); private LicenseState state = new LicenseState();
        internal NativeLicense(NativeStore store, ILicenseTransport transport) { this.store = store; this.transport = transport; }
        internal LicenseState State { get { return state; } }
        /// <summary>
        /// Example: serverNow 1,000,000, expiresAt 1,030,000, elapsed 20,000 gives 1,020,000, which
        /// is active. At 30,000 elapsed it turns false, and past 60,000 it is false regardless.
        /// </summary>
        internal bool Active { get { return state.active && since.ElapsedMilliseconds < 60000 && since.ElapsedMilliseconds >= 0 && state.serverNow + since.ElapsedMilliseconds < state.expiresAt; } }
        private static void Validate(LicenseState next)
        {
            // Inactive replies only need a non-empty code. Active ones also need a positive
            // serverNow, an expiry after it and a licence ID.
            if (next == null || string.IsNullOrEmpty(next.code) || (next.active && (next.serverNow <= 0 || next.expiresAt <= next.serverNow || string.IsNullOrEmpty(next.licenseId)))) throw new InvalidDataException("The activation service returned invalid subscription details.");
        }
        internal async Task<bool> Check()
        {
            await gate.WaitAsync();
            try
            {
                // With no saved key the state is reset and no request is sent.
                if (String.IsNullOrEmpty(store.Auth.key)) { state = new LicenseState(); return false; }
                // Timing starts before the request, so the round trip counts against the window
                // and expiry is reached early rather than late.
                Stopwatch started = Stopwatch.StartNew();
                try { LicenseState next = await transport.Send("verify", store.Auth.key, store.Auth.installationId); Validate(next); state = next; since = started; return Active; }
                catch { state = new LicenseState { code = "offline", message = "Connect to the internet to verify your subscription. Saved pictures remain available." }; return false; }
            }
            finally { gate.Release(); }
        }
        internal async Task Activate(string supplied)
        {
            // All whitespace is stripped, so a key pasted across lines still matches. A null input
            // is treated as empty.
            string key = Regex.Replace(supplied ?? "", @"\s", "");
            // 43 URL-safe characters is what 32 random bytes give once Base64 padding is trimmed,
            // matching the trial keys generated below.
            if (!Regex.IsMatch(key, "^SB2\\.[A-Za-z0-9_-]{43}$")) throw new InvalidOperationException("Paste the complete activation key starting with SB2.");
            await gate.WaitAsync();
            try
            {
                Stopwatch started = Stopwatch.StartNew(); LicenseState next = await transport.Send("verify", key, store.Auth.installationId); Validate(next);
                if (!next.active) throw new InvalidOperationException(Message(next));
                // A key with an earlier expiry is refused while the current subscription is still
                // active.
                if (Active && next.expiresAt < state.expiresAt) throw new InvalidOperationException("This key expires earlier than your current subscription.");
                // The key is saved before state changes. If SaveAuth throws, the previous key is
                // restored and state is left as it was.
                string old = store.Auth.key; store.Auth.key = key; try { store.SaveAuth(); } catch { store.Auth.key = old; throw; } state = next; since = started;
            }
            finally { gate.Release(); }
        }
        internal async Task StartTrial()
        {
            await gate.WaitAsync();
            try
            {
                if (Active) throw new InvalidOperationException("Your subscription is already active.");
                // The trial key is created once and saved before sending, so repeat attempts reuse
                // the same key.
                if (String.IsNullOrEmpty(store.Auth.trialKey)) { byte[] b = new byte[32]; using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b); store.Auth.trialKey = "SB2." + Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); store.SaveAuth(); }
                Stopwatch started = Stopwatch.StartNew(); LicenseState next = await transport.Send("trial", store.Auth.trialKey, store.Auth.installationId); Validate(next);
                // Unlike Activate, a refused trial reply is kept as state so its code and message
                // stay visible, then thrown.
                if (!next.active) { state = next; since = started; throw new InvalidOperationException(Message(next)); }
                string old = store.Auth.key; store.Auth.key = store.Auth.trialKey; try { store.SaveAuth(); } catch { store.Auth.key = old; throw; } state = next; since = started;
            }
            finally { gate.Release(); }
        }
        internal static string Message(LicenseState state)
        {
            // A message from the server takes precedence over the text chosen by code.
            if (!string.IsNullOrEmpty(state.message)) return state.message;
            switch (state.code)
            {
                case "expired": return "Your subscription has expired. Renew with @booth_support.";
                case "revoked": return "This activation key has been revoked. Contact @booth_support.";
                case "device": return "This key belongs to another installation. Import your browser activation or send this installation ID to @booth_support.";
                case "trial_used": case "trial_unavailable": return "This installation cannot start another free trial. Choose a paid plan.";
                case "invalid": return "The activation key was not accepted.";
                default: return "Activate TalvoVex or start the free 7-day trial. Internet is required for new captures.";
            }
        }
    }
}
