/*
 * Shows the licensing screens for the app: a home screen picked from the license and stored key
 * state, a key entry screen, a plan picker, a Telegram follow-up screen and an optional details
 * card. Every screen is rebuilt from scratch inside one scrolling column by Begin, which clears
 * the column and records the current Step. Asynchronous license calls go through RunButton and
 * Run, which set the working flag, disable the column, show progress in the feedback label, then
 * call the screen's success action followed by the host's updated callback. The host can call
 * RefreshStatus, which redraws home only when the view is idle on home and the license signature
 * has changed.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace TalvoVex.Native {
	internal sealed class SubscriptionView : UserControl {
		readonly NativeStore store;
		readonly NativeLicense license;
		readonly Action updated;
		readonly Action continueToBooth;
		readonly Action openGallery;
		readonly Action openHelp;
		readonly Action openCommunity;
		readonly Action backToEvents;
		readonly Action<string> requestPlan;
		readonly FlowLayoutPanel column;
		Label feedback;
		/// <summary>
		/// True while a Run task is in progress; it blocks new runs and status-driven redraws until
		/// the finally block clears it.
		/// </summary>
		bool working;
		/// <summary>
		/// Set while the details card is showing on home, so the details link toggles it away by
		/// rebuilding home.
		/// </summary>
		bool details;
		/// <summary>
		/// Snapshot from StatusSignature taken when home was last built, compared by RefreshStatus
		/// to detect license changes.
		/// </summary>
		string signature;
		/// <summary>
		/// Remembered plan, either "monthly" or "annual", reused when the plan list is reopened and
		/// by "Open Telegram again".
		/// </summary>
		string chosenPlan = "monthly";
		internal string Step { get; private set; }
		/// <summary>
		/// Latest task started by Run, kept so the running activation can be observed from outside
		/// the control.
		/// </summary>
		internal Task Operation { get; private set; }
		internal SubscriptionView(NativeStore store, NativeLicense license, Action updated, Action continueToBooth, Action openGallery, Action<string> requestPlan, Action openHelp, Action openCommunity, Action backToEvents) {
			this.store = store; this.license = license; this.updated = updated; this.continueToBooth = continueToBooth;
			this.openGallery = openGallery; this.requestPlan = requestPlan; this.openHelp = openHelp; this.openCommunity = openCommunity; this.backToEvents = backToEvents;
			Dock = DockStyle.Fill; BackColor = Ui.Background;
			column = Ui.Column(); Controls.Add(column);
			Resize += delegate { CenterColumn(); }; CenterColumn(); ShowHome();
		}
		/// <summary>
		/// Centres a 650 pixel wide content area with integer division: at width 1000 each side
		/// gets (1000 - 650) / 2 = 175; at width 600 the result is -25, so the 26 pixel minimum is
		/// used.
		/// </summary>
		void CenterColumn() { int side = Math.Max(26, (ClientSize.Width - 650) / 2); column.Padding = new Padding(side, 32, side, 28); }
		/// <summary>
		/// Joins every value that decides which home branch and text is shown, so any change to one
		/// of them makes the string differ.
		/// </summary>
		string StatusSignature() {
			return license.Active + "|" + license.State.code + "|" + license.State.plan + "|" + license.State.expiresAt + "|" + !String.IsNullOrEmpty(store.Auth.trialKey);
		}
		internal void RefreshStatus() {
			// Never replace or enable proceed controls while activation is running in the background.
			if (!working && Step == "home" && signature != StatusSignature()) ShowHome();
		}
		/// <summary>
		/// Home's back link leaves for the events list; every other step goes back to home. Setting
		/// feedback to null makes Message do nothing until Feedback adds the new screen's label.
		/// </summary>
		void Begin(string step, string title, string description) {
			Step = step; Ui.Clear(column); feedback = null;
			var back = Link(step == "home" ? "← Back to events" : "← Back", step == "home" ? backToEvents : new Action(ShowHome));
			back.Margin = new Padding(0, 0, 0, 20); column.Controls.Add(back);
			column.Controls.Add(Ui.Label(title, 25, true));
			var text = Ui.Label(description, 10, false); text.Margin = new Padding(0, 0, 0, 23); column.Controls.Add(text);
		}
		/// <summary>
		/// Returns the inner padded column, not the card, so callers add content inside it; the
		/// card itself is appended to the main column right away.
		/// </summary>
		FlowLayoutPanel Card(int height) {
			var card = new StudioCard { Height = height, Tag = "stretch", Padding = new Padding(1), Margin = new Padding(0, 0, 0, 16), AccessibleName = "Activation step" };
			var inner = Ui.Column(); inner.Padding = new Padding(26, 23, 26, 18); inner.AutoScroll = false; inner.BackColor = Ui.Panel;
			card.Controls.Add(inner); column.Controls.Add(card); return inner;
		}
		Button Link(string label, Action action) { var button = (StudioButton)Ui.Button(label, action, false); button.Ghost = true; button.BackColor = Ui.Background; button.ForeColor = Ui.Muted; button.Font = new Font("Segoe UI", 9); button.Padding = Padding.Empty; button.Margin = new Padding(0, 0, 8, 4); return button; }
		/// <summary>
		/// The label starts hidden and is added after the screen's links, so messages appear at the
		/// bottom of the column.
		/// </summary>
		void Feedback() { feedback = Ui.Label("", 10, false); feedback.Visible = false; feedback.ForeColor = Color.FromArgb(241, 181, 126); feedback.AccessibleName = "Activation message"; column.Controls.Add(feedback); }
		void Message(string text, bool error) {
			// Quietly ignores messages when the current screen has no feedback label yet or the
			// control has been disposed.
			if (feedback == null || feedback.IsDisposed) return;
			feedback.Text = text; feedback.ForeColor = error ? Color.FromArgb(241, 181, 126) : Ui.Gold; feedback.Visible = true;
			if (error) column.ScrollControlIntoView(feedback);
		}
		Button RunButton(string caption, Func<Task> work, string progress, Action success) {
			// Clicks are ignored while another operation runs; each accepted click starts Run and
			// stores its task in Operation.
			return Ui.Button(caption, delegate { if (!working) Operation = Run(work, progress, success); }, true);
		}
		async Task Run(Func<Task> work, string progress, Action success) {
			working = true; column.Enabled = false; Message(progress, false);
			// If the control was disposed during the await, it returns without calling success or
			// updated, because neither should touch a dead view.
			try { await work(); if (IsDisposed) return; success(); if (updated != null) updated(); }
			catch (Exception exception) { if (IsDisposed) return; if (Step == "home") ShowHome(); Message(exception.Message, true); }
			finally { working = false; if (!IsDisposed) column.Enabled = true; }
		}
		internal void ShowHome() {
			// Branches are tested in order: active, offline, no key at all or an unfinished trial,
			// then everything else. For example, an empty key with a saved trial key and code
			// "missing" gives trialStart, so the button reads "Continue free trial".
			signature = StatusSignature(); details = false;
			bool active = license.Active, reconnect = license.State.code == "offline";
			bool noKey = String.IsNullOrEmpty(store.Auth.key) && String.IsNullOrEmpty(store.Auth.trialKey);
			bool trialStart = String.IsNullOrEmpty(store.Auth.key) && !noKey && license.State.code == "missing";
			if (active) {
				Begin("home", "You're ready!", "Your access is active. You can start taking photos.");
				var card = Card(210);
				card.Controls.Add(Ui.Eyebrow(license.State.plan == "trial" ? "FREE TRIAL ACTIVE" : "SUBSCRIPTION ACTIVE"));
				card.Controls.Add(Ui.Label("TalvoVex is ready to use", 19, true));
				card.Controls.Add(Ui.Label("Expires " + Clock.Date(license.State.expiresAt).ToString("MMMM d, yyyy"), 10, false));
				card.Controls.Add(Ui.Button(store.Selected == null ? "Create your first event" : "Open photo booth", continueToBooth, true));
				column.Controls.Add(Link("Renew or use a new key", ShowPlans));
			} else if (reconnect) {
				Begin("home", "Let's reconnect", "Connect to the internet to check your subscription.");
				var card = Card(230);
				card.Controls.Add(Ui.Eyebrow("CONNECTION NEEDED"));
				card.Controls.Add(Ui.Label("Your saved photos are safe", 19, true));
				card.Controls.Add(Ui.Label("Try again when you're connected. You can still open your gallery.", 10, false));
				// Throws when the check still reports offline, so Run shows the error instead of
				// treating the retry as success; any other outcome rebuilds home into its matching
				// branch.
				card.Controls.Add(RunButton("Try again", async delegate { await license.Check(); if (!license.Active && license.State.code == "offline") throw new InvalidOperationException("Still unable to connect. Check your internet and try again."); }, "Checking your subscription…", ShowHome));
				column.Controls.Add(Link("Open saved photos", openGallery));
			} else if (noKey || trialStart) {
				Begin("home", "Start using TalvoVex", "Try it free, or use the activation key you already have.");
				var card = Card(220);
				card.Controls.Add(Ui.Eyebrow("7 DAYS FREE"));
				card.Controls.Add(Ui.Label(trialStart ? "Finish starting your free trial" : "Try TalvoVex for free", 21, true));
				card.Controls.Add(Ui.Label("No payment needed. No automatic charge.", 10, false));
				card.Controls.Add(RunButton(trialStart ? "Continue free trial" : "Start free trial", license.StartTrial, "Starting your free trial…", ShowHome));
				var row = Ui.Row(); row.Controls.Add(Link("I have a key", ShowKey)); row.Controls.Add(Link("View paid plans", ShowPlans)); column.Controls.Add(row);
			} else {
				Begin("home", "Continue using TalvoVex", "Choose a plan or enter the key you received.");
				var card = Card(235); card.Controls.Add(Ui.Eyebrow("ACTIVATION NEEDED"));
				// An "expired" code reads as ended access, "trial_used" or "trial_unavailable" as
				// a used trial, and any other code gets the generic activation title.
				string title = license.State.code == "expired" ? "Your access has ended" : (license.State.code == "trial_used" || license.State.code == "trial_unavailable" ? "Your free trial has been used" : "Let's activate your app");
				card.Controls.Add(Ui.Label(title, 20, true)); card.Controls.Add(Ui.Label("Your events, layouts and saved photos are still here.", 10, false));
				card.Controls.Add(Ui.Button("Choose a plan", ShowPlans, true));
				column.Controls.Add(Link("I have an activation key", ShowKey));
			}
			// Feedback is added last, after the details link, so ToggleDetails later appends its
			// card below the message label.
			column.Controls.Add(Link("Help & app details", ToggleDetails)); Feedback();
		}
		internal void ShowKey() {
			Begin("key", "Enter your activation key", "Copy the key from Telegram and paste it below.");
			// The key box is masked by default and limited to 100 characters; "stretch" in Tag
			// matches the tag the cards and other full-width fields use.
			var card = Card(270); var key = Ui.Text(""); key.Tag = "stretch"; key.MaxLength = 100; key.UseSystemPasswordChar = true; key.AccessibleName = "Activation key"; NativeChrome.Cue(key, "Paste your activation key"); Ui.Field(card, "Activation key", key);
			var keyTools = Ui.Row();
			keyTools.Controls.Add(Ui.Button("Paste key", delegate {
				try {
					// Clipboard access can throw, so any exception here is caught below and turned
					// into a message rather than crashing the handler.
					string pasted = Clipboard.ContainsText() ? Clipboard.GetText() : "";
					if (String.IsNullOrWhiteSpace(pasted)) Message("Copy your key from Telegram first, then choose Paste key.", true);
					else { key.Text = pasted.Trim(); key.Focus(); }
				} catch { Message("Unable to read the clipboard. Paste your key into the box.", true); }
			}, false));
			var show = new CheckBox { Text = "Show key", AutoSize = true, ForeColor = Ui.Muted, Margin = new Padding(8, 12, 0, 0) };
			show.CheckedChanged += delegate { key.UseSystemPasswordChar = !show.Checked; };
			keyTools.Controls.Add(show); card.Controls.Add(keyTools);
			// The key text is read when the button is clicked, so edits made after the screen is
			// built are used.
			var activate = RunButton("Activate", delegate { return license.Activate(key.Text); }, "Checking your key…", ShowHome); card.Controls.Add(activate);
			// Enter goes through the same button, so the working guard still applies; Handled and
			// SuppressKeyPress keep the keystroke from reaching the text box.
			key.KeyDown += delegate(object sender, KeyEventArgs arguments) { if (arguments.KeyCode == Keys.Return) { activate.PerformClick(); arguments.Handled = true; arguments.SuppressKeyPress = true; } };
			card.Controls.Add(Ui.Label("Activation needs an internet connection.", 9, false));
			column.Controls.Add(Link("Need an activation key? View plans", ShowPlans)); Feedback(); key.Focus();
		}
		internal void ShowPlans() {
			Begin("plans", "Choose your plan", "After approval, the Telegram bot sends your activation key.");
			// Index 1 is the annual entry, so a remembered "annual" preselects it and any other
			// value falls back to monthly.
			var card = Card(263); var plans = Ui.Choices(new string[] { "Monthly · PHP 100", "Annual · PHP 999" }); plans.Tag = "stretch"; plans.SelectedIndex = chosenPlan == "annual" ? 1 : 0; plans.AccessibleName = "Subscription plan"; Ui.Field(card, "Plan", plans);
			// The choice is saved before requestPlan so the Telegram screen's reopen link asks for
			// the same plan.
			card.Controls.Add(Ui.Button("Continue on Telegram", delegate { chosenPlan = plans.SelectedIndex == 1 ? "annual" : "monthly"; requestPlan(chosenPlan); ShowTelegram(); }, true));
			card.Controls.Add(Ui.Label("No automatic billing. Payment is confirmed by the owner.", 9, false));
			column.Controls.Add(Link("I already have a key", ShowKey)); column.Controls.Add(Link("Payment details & support", delegate { ShowInformation("payments"); })); Feedback();
		}
		void ShowTelegram() {
			Begin("telegram", "Finish your request in Telegram", "Your app details are included in the Telegram link.");
			var card = Card(330);
			card.Controls.Add(Ui.Label("1. Tap Start in Telegram", 13, true)); card.Controls.Add(Ui.Label("Follow the bot's instructions to request your plan.", 10, false));
			card.Controls.Add(Ui.Label("2. Wait for the owner's approval", 13, true)); card.Controls.Add(Ui.Label("The bot sends your key after payment is confirmed.", 10, false));
			card.Controls.Add(Ui.Button("I received my key", ShowKey, true));
			column.Controls.Add(Link("Open Telegram again", delegate { requestPlan(chosenPlan); })); Feedback();
		}
		void ShowInformation(string topic) {
			// The dialog is modal, owned by the form that hosts this control, and disposed once it
			// closes.
			using (var dialog = new TrustDialog(topic)) dialog.ShowDialog(FindForm());
		}
		void ToggleDetails() {
			// A second call rebuilds home, which clears the card and resets details to false.
			if (details) { ShowHome(); return; } details = true;
			var card = Card(310); card.AccessibleName = "App details"; card.Controls.Add(Ui.Label("App details", 13, true));
			var installation = Ui.Text(store.Auth.installationId); installation.ReadOnly = true; installation.Tag = "stretch"; installation.AccessibleName = "Installation ID"; Ui.Field(card, "Installation ID · for support", installation);
			var actions = Ui.Row(); actions.Controls.Add(Ui.Button("Copy ID", delegate { Clipboard.SetText(store.Auth.installationId); }, false));
			actions.Controls.Add(Ui.Button("Get help", openHelp, false));
			// Calls Run directly instead of RunButton, with the same working guard, and rebuilds
			// home when the check succeeds.
			actions.Controls.Add(Ui.Button("Refresh status", delegate { if (!working) Operation = Run(async delegate { await license.Check(); }, "Checking your subscription…", ShowHome); }, false));
			// The community button depends on license state when the card is built and is not
			// updated afterwards.
			if (license.Active) actions.Controls.Add(Ui.Button("Community access", openCommunity, false));
			card.Controls.Add(actions);
			var information = Ui.Row(); information.Controls.Add(Ui.Button("About this app", delegate { ShowInformation("about"); }, false)); information.Controls.Add(Ui.Button("Privacy", delegate { ShowInformation("privacy"); }, false)); information.Controls.Add(Ui.Button("Payment details", delegate { ShowInformation("payments"); }, false));
			card.Controls.Add(information);
			// The card's parent is the outer StudioCard, so the whole framed card is scrolled into
			// view.
			column.ScrollControlIntoView(card.Parent);
		}
	}
}
