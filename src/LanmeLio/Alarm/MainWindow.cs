/*
 * Runs the app's single window for the battery alarm. It binds to one AlarmCore at a time, either
 * the agent's real core or a demo session's core, and subscribes to its events. Each event refills
 * only the cards it affects. Render does a full refill and rebuilds the card list. UpdateCardSet
 * rebuilds only when the set of visible cards has changed, and otherwise just relays out. The
 * window switches between the card view and a no-battery message view, tracked by noBatteryShown.
 * When a capture directory is set, it signals readiness once, or draws a screenshot with the alert
 * popup and then closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Alarm
{
	/* The one window: subtitle under the header, then, top to bottom, cards that show up as needed:
	 * notice, alert, hint, then Battery Now, alert settings, chart, stats, health, charge limit and
	 * tools. The half-width cards go to one column when the content is narrower than 1000 DIP. */
	internal sealed class MainWindow : AppWindow
	{
		/// <summary>
		/// Handed to AddStandardButtons in the constructor.
		/// </summary>
		public const string SitePath = "/apps/battery-charge-alarm";
		/// <summary>
		/// Turned into a store link by AppInfo.StoreUrl when the health card's analyzer action
		/// runs.
		/// </summary>
		public const string BatteryAnalyzerStoreId = "STORE_PRODUCT_ID";

		private readonly Agent agent;
		private readonly Options opt;
		/// <summary>
		/// Either agent.Core or demo.Core, switched only through Bind; Unbind sets it to null,
		/// which is why the card actions check it before use.
		/// </summary>
		private AlarmCore core;
		/// <summary>
		/// Owns the demo core; it is disposed in StopDemo and when the window closes.
		/// </summary>
		private DemoSession demo;                 // null: showing the real battery
		/// <summary>
		/// Runs only while a thanks message is pending, and checks once a second whether it has
		/// expired.
		/// </summary>
		private readonly System.Windows.Forms.Timer uiTimer = new System.Windows.Forms.Timer();

		private readonly FlatButton pauseButton, demoButton;
		private readonly NoticeCard notice, hint;
		private readonly AlertCard alertCard;
		private readonly BatteryNowCard battery;
		private readonly AlertSettingsCard settingsCard;
		private readonly ChargeChartCard chart;
		private readonly StatsCard stats;
		private readonly HealthCard health;
		private readonly ChargeLimitCard limit;
		private readonly ToolsCard tools;
		private readonly MessageCard noBattery;

		/// <summary>
		/// Last layout mode; ApplySpans compares against it so spans are reassigned only when the
		/// mode flips.
		/// </summary>
		private bool wide = true;
		/// <summary>
		/// The card list last passed to ShowCards; UpdateCardSet compares a fresh list against it.
		/// </summary>
		private List<CardBase> current = new List<CardBase>();
		/// <summary>
		/// Last startup state returned by Startup.Query or Startup.SetEnabled; Bind shows it again
		/// when returning from the demo.
		/// </summary>
		private StartupInfo startup;
		/// <summary>
		/// Reason for the last alert clear that Thanks.IsThanks accepted; the alert card shows it
		/// until thanksUntil.
		/// </summary>
		private ClearReason? thanks;
		private DateTime thanksUntil;

		/// <summary>
		/// alertShown is set by FillAlert and read by CardList; captureDone makes the capture step
		/// run once; spansApplied forces the first ApplySpans to assign spans; noBatteryShown is
		/// true while the message view is on screen.
		/// </summary>
		private bool alertShown, captureDone, spansApplied, noBatteryShown;
		/// <summary>
		/// MinValue makes sure the first history event always passes the two-second check in
		/// OnHistoryChanged.
		/// </summary>
		private DateTime lastHistoryFill = DateTime.MinValue;
		/// <summary>
		/// Filled by FillHistory and read by FillBattery for the "Above 80% today" line.
		/// </summary>
		private PeriodStats todayStats;

		public MainWindow(Agent agent, bool startDemo) : base(MarkStyle.Alarm)
		{
			this.agent = agent;
			this.opt = agent.Opt;
			InitialSize = new Size(1240, 880);
			MinimumWindowSize = new Size(820, 600);
			PrivacyText = "Battery Charge Alarm reads the battery level and charging state from Windows and keeps a small history (one value per minute, 30 days) in %LOCALAPPDATA%\\LanmeLio\\BatteryChargeAlarm on this PC. Nothing is uploaded and there is no telemetry. Links open lanmelio.com in your browser with your laptop model and, for battery links, the battery's part number and capacity. Serial numbers, user and computer names are never read or sent.";

			pauseButton = AddHeaderButton("Pause 1 h", Glyphs.Clock, ButtonKind.Secondary, "Pause alerts for 1 hour", TogglePause);
			demoButton = AddHeaderButton("Demo", Glyphs.Play, ButtonKind.Secondary, "Show a simulated laptop battery", ToggleDemo);
			AddStandardButtons(SitePath);

			notice = new NoticeCard(T);
			hint = new NoticeCard(T);
			alertCard = new AlertCard(T);
			battery = new BatteryNowCard(T);
			settingsCard = new AlertSettingsCard(T);
			chart = new ChargeChartCard(T);
			stats = new StatsCard(T);
			health = new HealthCard(T);
			limit = new ChargeLimitCard(T);
			tools = new ToolsCard(T, this);
			noBattery = new MessageCard(T);

			// Card actions reach the core only through the current field, so after a switch to or
			// from the demo they act on whichever core is bound.
			alertCard.DismissAction = () => { if (core != null) core.Dismiss(); };
			alertCard.SnoozeAction = () => { if (core != null) core.Snooze(); };
			battery.PlugAction = () => { if (demo != null) demo.TogglePlug(); };
			settingsCard.Changed += OnSettingsEdited;
			settingsCard.StartupToggled += OnStartupToggled;
			// The second argument is true only while an active alert is a low-level one.
			settingsCard.TestSound = () => agent.Notifier.TestSound(core.Settings.SoundName, core.Engine.Current != null && core.Engine.Current.Level.Dir == AlertDir.Low);
			settingsCard.LearnMore = () => Links.Open(this, SiteLinks.Go("guide", SiteLinks.Query("topic", "battery-life")));
			settingsCard.OpenStartupSettings = OpenStartupSettings;
			stats.ClearAction = ClearHistory;
			health.AnalyzerAction = () => Links.Open(this, AppInfo.StoreUrl(BatteryAnalyzerStoreId));
			health.ReplaceAction = OpenBatteryLink;
			health.PartsAction = () => Links.Open(this, SiteLinks.Go("laptop", SiteLinks.Machine(core.Machine)));
			limit.GuideAction = () => Links.Open(this, SiteLinks.Go("guide", SiteLinks.Query("topic", "charge-limit")));

			// Since expiry is checked once a second, a thanks message can stay up to about a
			// second past thanksUntil.
			uiTimer.Interval = 1000;
			uiTimer.Tick += (s, e) => OnUiTimer();

			// No render here: OnShown renders once the window has a handle.
			if (startDemo) StartDemo(false); else Bind(agent.Core);
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			// spansApplied is still false, so this first call always assigns spans; Render lays
			// the cards out, so no relayout is requested.
			ApplySpans(false);
			Render(true);
			// During the demo the startup query is deferred; StopDemo runs it.
			if (demo == null)
				QueryStartup();
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			// Resize can fire before the handle exists, and no layout happens then.
			if (IsHandleCreated) ApplySpans(true);
		}

		protected override void OnThemeChanged()
		{
			base.OnThemeChanged();
			// Clearing the flag makes ApplySpans reassign spans and relayout even when the
			// wide/narrow mode is unchanged.
			spansApplied = false;
			if (IsHandleCreated) ApplySpans(true);
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			// The timer is stopped and the handlers are removed before the demo is disposed, so no
			// callback reaches a closed window.
			uiTimer.Stop();
			Unbind();
			if (demo != null) { demo.Dispose(); demo = null; }
			base.OnFormClosed(e);
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (keyData == Keys.F5)
			{
				// F5 rereads the real battery; in the demo it only re-renders.
				if (demo == null) agent.ReadNow();
				Render(false);
				return true;
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}

		// ---------------------------------------------------------- core binding

		private void Bind(AlarmCore c)
		{
			// Unbinding first keeps handlers from ever sitting on both the real core and the demo
			// core.
			Unbind();
			core = c;
			core.Changed += OnCoreChanged;
			core.AlertRaised += OnAlertRaised;
			core.AlertCleared += OnAlertCleared;
			core.AlertSnoozed += OnAlertSnoozed;
			// A pause change only needs the same live refill as a general change.
			core.PauseChanged += OnCoreChanged;
			core.HistoryChanged += OnHistoryChanged;
			core.HealthChanged += OnHealthChanged;
			// A pending thanks message belongs to the previous core's alert.
			thanks = null;
			settingsCard.Bind(core.Settings, core.IsDemo);
			// The startup option is hidden in the demo; before QueryStartup returns, startup may
			// still be null.
			if (!core.IsDemo) settingsCard.SetStartup(startup);
		}

		private void Unbind()
		{
			if (core == null) return;
			core.Changed -= OnCoreChanged;
			core.AlertRaised -= OnAlertRaised;
			core.AlertCleared -= OnAlertCleared;
			core.AlertSnoozed -= OnAlertSnoozed;
			core.PauseChanged -= OnCoreChanged;
			core.HistoryChanged -= OnHistoryChanged;
			core.HealthChanged -= OnHealthChanged;
			core = null;
		}

		private void ToggleDemo()
		{
			if (demo == null)
				StartDemo(true);
			else
				StopDemo();
		}

		private void StartDemo(bool render)
		{
			// The demo starts from a clone of the real core's settings, plus the capture and
			// demo-alert options.
			demo = new DemoSession(agent.Core.Settings.Clone(), opt.Capture, opt.DemoAlert);
			demoButton.Glyph = Glyphs.Battery;
			// While the demo runs, the header button leads back to the real battery.
			Header.Relabel(demoButton, "My battery");
			Bind(demo.Core);
			if (render)
				Render(true);
		}

		private void StopDemo()
		{
			// Binding the real core first removes this window's handlers from the demo core before
			// the demo is disposed.
			Bind(agent.Core);
			if (demo != null) demo.Dispose();
			demo = null;
			demoButton.Glyph = Glyphs.Play;
			Header.Relabel(demoButton, "Demo");
			QueryStartup();  // startup state can have changed while the demo hid the real settings
			Render(true);
		}

		// --------------------------------------------------------------- events

		private void OnCoreChanged()
		{
			if (IsDisposed || !IsHandleCreated) return;
			// cardView is true when the card view applies: a battery is present, the demo runs, or
			// no reading has come in yet. When it equals noBatteryShown, the view on screen is the
			// wrong one, so a full Render switches between the card view and the no-battery view.
			bool cardView = core.Reading.HasBattery || core.IsDemo || !core.HasReading;
			if (noBatteryShown == cardView) { Render(false); return; }
			if (noBatteryShown) return;
			FillLive();
			// Live changes can add or remove the notice, alert and hint cards, so the card set is
			// checked after the refill.
			UpdateCardSet(false);
		}

		private void OnAlertRaised(ActiveAlert a, bool reminder)
		{
			// Cleared before the guard so the state is right even when nothing is drawn.
			thanks = null;
			if (IsDisposed || !IsHandleCreated) return;
			FillLive();
			// A new alert scrolls to the top so it is visible; a reminder keeps the scroll
			// position.
			UpdateCardSet(!reminder);
		}

		private void OnAlertCleared(ActiveAlert a, ClearReason reason)
		{
			if (reason == ClearReason.Replaced) return; // a follow-up alert is coming right away
			// A thanks message stays 4 seconds in the demo and 8 seconds otherwise; OnUiTimer
			// removes it.
			if (Thanks.IsThanks(reason))
			{
				thanks = reason;
				thanksUntil = DateTime.Now.AddSeconds(core != null && core.IsDemo ? 4 : 8);
				uiTimer.Start();
			}
			else
				thanks = null;
			if (IsDisposed || !IsHandleCreated) return;
			FillLive();
			UpdateCardSet(false);
		}

		private void OnAlertSnoozed(ActiveAlert a)
		{
			if (IsDisposed || !IsHandleCreated) return;
			FillLive();
			UpdateCardSet(false);
		}

		private void OnHistoryChanged()
		{
			if (IsDisposed || !IsHandleCreated || noBatteryShown) return;
			// For example, if Render filled the history at 10:00:00.5 and this event arrives at
			// 10:00:01.8, 1.3 seconds have passed and the refill is skipped.
			if ((DateTime.Now - lastHistoryFill).TotalSeconds < 2) return;  // just filled
			FillHistory();
		}

		private void OnHealthChanged()
		{
			if (IsDisposed || !IsHandleCreated) return;
			// In the message view the only change a health reading can make is the UPS wording.
			if (noBatteryShown)
			{
				// Once the health reading reports a UPS, show the matching text.
				if (core.Health != null && core.Health.IsUps)
					ShowNoBattery();
				return;
			}
			// Health data feeds the limit advice, the subtitle's model name and the battery detail
			// rows, so all of them are refilled here.
			FillHealth();
			FillLimit();
			FillSubtitle();
			FillBattery();
			Relayout();
			// ReadyForCapture waits for health loading to finish on the real battery, so this is
			// where it can go ahead.
			ReadyForCapture();
		}

		private void OnUiTimer()
		{
			// Only an expired thanks message is acted on; an alert raised in the meantime has
			// already cleared thanks.
			if (thanks != null && DateTime.Now >= thanksUntil)
			{
				thanks = null;
				uiTimer.Stop();
				FillAlert();
				UpdateCardSet(false);
			}
		}

		// ------------------------------------------------------------ filling UI

		/// <summary>Brings everything up to date and shows the full card list.</summary>
		private void Render(bool scrollTop)
		{
			// There is no core to show before Bind or after the window has closed.
			if (core == null) return;
			// The message view needs a real reading that reports no battery; the demo, and the
			// time before the first reading, always get the card view.
			if (!core.IsDemo && core.HasReading && !core.Reading.HasBattery)
			{
				ShowNoBattery();
				return;
			}
			noBatteryShown = false;
			FillLive();
			FillHistory();
			FillHealth();
			FillLimit();
			// Unlike UpdateCardSet, this always rebuilds, even when the card set is unchanged.
			current = CardList();
			ShowCards(scrollTop, current.ToArray());
			ReadyForCapture();
		}

		/// <summary>Builds the card order fresh, from what applies now.</summary>
		private List<CardBase> CardList()
		{
			// The order is fixed; only the first three cards are optional.
			var list = new List<CardBase>();
			if (notice.HasContent) list.Add(notice);
			if (alertShown) list.Add(alertCard);
			if (hint.HasContent) list.Add(hint);
			list.Add(battery);
			list.Add(settingsCard);
			list.Add(chart);
			list.Add(stats);
			list.Add(health);
			list.Add(limit);
			list.Add(tools);
			return list;
		}

		/// <summary>Live updates trigger this too: keep the scroll position, and rebuild only
		/// when the card set really changed.</summary>
		private void UpdateCardSet(bool scrollTop)
		{
			if (noBatteryShown) return;
			var wanted = CardList();
			// SequenceEqual compares card references, so the same cards in the same order lead
			// only to a relayout.
			if (!wanted.SequenceEqual(current))
			{
				current = wanted;
				ShowCards(scrollTop, current.ToArray());
			}
			else
			{
				Relayout();
				if (scrollTop) ScrollToTop();
			}
		}

		private void ApplySpans(bool relayout)
		{
			int sb = Native.ScrollBarWidth(T.Dpi);
			// Wide mode needs the client width, less the T.S(44) margin and the scroll bar width,
			// to reach T.S(1000).
			bool wide = ClientSize.Width - T.S(44) - sb >= T.S(1000);
			// After the first call, spans are reassigned only when the wide/narrow mode flips.
			if (spansApplied && wide == this.wide) return;
			spansApplied = true;
			this.wide = wide;
			// In wide mode the pairs in CardList order add up to 12: battery 4 with settings 8,
			// chart 8 with stats 4, and health 6 with limit 6. Narrow mode gives the first four
			// cards 12 each, while health and limit stay at 6.
			battery.Span = wide ? 4 : 12;
			settingsCard.Span = wide ? 8 : 12;
			chart.Span = wide ? 8 : 12;
			stats.Span = wide ? 4 : 12;
			health.Span = 6;
			limit.Span = 6;
			if (relayout) Relayout();
		}

		private void ShowNoBattery()
		{
			// Set first because OnCoreChanged, OnHistoryChanged and UpdateCardSet all test this
			// flag.
			noBatteryShown = true;
			SetSubtitle("No battery found");
			bool ups = core.Health != null && core.Health.IsUps;
			var m = core.Machine;
			// The UPS wording wins over the virtual-machine wording, which in turn wins over the
			// desktop wording.
			string text = ups
				? "Windows reports a UPS (backup power unit), not a laptop battery. Battery Charge Alarm is made for laptops: it reminds you to plug in at about 20% and to unplug at about 80%, so the battery lasts longer."
				: (m != null && m.IsVirtualMachine
					? "This looks like a virtual machine, which has no battery of its own. Battery Charge Alarm is made for laptops: it reminds you to plug in at about 20% and to unplug at about 80%, so the battery lasts longer. The demo shows how it works."
					: "This PC doesn't report a battery to Windows, so it is probably a desktop PC. Battery Charge Alarm is made for laptops: it reminds you to plug in at about 20% and to unplug at about 80%, so the battery lasts longer. The demo shows how it works.");
			noBattery.Set(Tone.Info, "No battery found", text, false);
			noBattery.AddAction("Show demo", ButtonKind.Primary, Glyphs.Play, () => { if (demo == null) StartDemo(true); });
			// After the reread, Render decides again between the message view and the card view.
			noBattery.AddAction("Check again", ButtonKind.Secondary, Glyphs.Refresh, () => { agent.ReadNow(); Render(true); });
			// Pausing makes no sense without a battery; FillLive makes the button visible again.
			pauseButton.Visible = false;
			Header.LayoutButtons();
			// Recorded so the next full Render and its card comparison start from what is really
			// on screen.
			current = new List<CardBase> { noBattery, tools };
			ShowCards(true, noBattery, tools);
			ReadyForCapture();
		}

		private void FillLive()
		{
			// Undoes the hiding done by ShowNoBattery.
			pauseButton.Visible = true;
			FillSubtitle();
			FillNotice();
			FillAlert();
			FillHint();
			FillBattery();
			FillSettingsNote();
		}

		private void FillSubtitle()
		{
			string model = core.Machine != null ? core.Machine.DisplayName : null;
			// A generic "This PC" name counts as no model, so the fallback text below is used
			// instead.
			if (model == "This PC") model = null;
			DateTime now = core.Clock.Now;
			// Uses the core's clock, so in the demo the pause follows simulated time.
			string state = core.Engine.IsPaused(now)
				? "alerts paused until " + Txt.Clock(core.Engine.PausedUntil.Value)
				: core.Settings.EnabledSummary();
			// For example, a demo with no model name gives "Demo · simulated laptop · " followed
			// by the pause or enabled-levels text.
			SetSubtitle((core.IsDemo ? "Demo \u00b7 " : string.Empty) + (model ?? (core.IsDemo ? "simulated laptop" : "This laptop")) + " \u00b7 " + state);
			bool paused = core.Engine.IsPaused(now);
			Header.Relabel(pauseButton, paused ? "Resume alerts" : "Pause 1 h");
			pauseButton.Glyph = paused ? Glyphs.Play : Glyphs.Clock;
		}

		private void FillNotice()
		{
			DateTime now = core.Clock.Now;
			if (core.IsDemo)
			{
				// Both button texts call StopDemo; the wording only shows whether the real core
				// has ever seen a battery.
				bool had = agent.Core.EverHadBattery;
				// AlertShot picks the wording meant for the screenshot.
				string text = AlertShot
					? "Demo data: a simulated laptop battery. With your own battery, an alert also comes as a pop-up like the one at the bottom right, a Windows notification and a gentle sound."
					: "Demo: a simulated laptop battery charges and drains about 60\u00d7 faster, so you can watch the alerts. In the demo, alerts show only in this window, and sounds play only when you press Test.";
				notice.Set(Tone.Info, text, had ? "Use my battery" : "Close demo", StopDemo);
			}
			else if (core.Engine.IsPaused(now))
			{
				notice.Set(Tone.Warn, "Alerts are paused until " + Txt.Clock(core.Engine.PausedUntil.Value) + ".", "Resume alerts", TogglePause);
			}
			else
				notice.Set(Tone.Info, null, null, null);
		}

		private void FillAlert()
		{
			// An active alert takes priority over a thanks message.
			var a = core.Engine.Current;
			if (a != null)
			{
				// The second argument is true in an interactive demo and false when the alert
				// screenshot is being taken.
				alertCard.SetAlert(a, core.IsDemo && !AlertShot);
				alertShown = true;
				return;
			}
			if (thanks != null)
			{
				alertCard.SetThanks(thanks.Value);
				alertShown = true;
				return;
			}
			alertShown = false;
		}

		private void FillHint()
		{
			Insights ins = core.Insights;
			if (core.IsDemo || ins.Hint == HintKind.None)
			{
				hint.Set(Tone.Warn, null, null, null);   // empty text: the card hides
				return;
			}
			// Any hint other than StuckLow is worded as a drain while plugged in.
			string text = ins.Hint == HintKind.StuckLow
				? "Plugged in but not charging at " + ins.HintPercent + "% for " + ins.HintMinutes + " min. No usual charge limit stops this low, so the charger, cable or socket may be the cause. Try another outlet or cable first."
				: "The battery is draining while plugged in (\u2212" + ins.HintDrop + "% in " + ins.HintMinutes + " min). The charger may be too weak for this laptop, or not connected properly.";
			hint.Set(Tone.Warn, text, "Find a charger that fits", () => Links.Open(this, SiteLinks.Go("charger", SiteLinks.Machine(core.Machine))));
		}

		private void FillBattery()
		{
			var r = core.Reading;
			DateTime now = core.Clock.Now;
			Tone pill, pct;
			// For example, on battery at 15% both tones are Warn, at 8% the percentage turns Bad
			// while the pill stays Warn, and at 50% the pill is Neutral and the percentage Info.
			switch (r.State)
			{
				case PowerState.Charging: pill = Tone.Good; pct = Tone.Good; break;
				case PowerState.Full: pill = Tone.Good; pct = Tone.Good; break;
				case PowerState.PluggedNotCharging: pill = Tone.Info; pct = Tone.Info; break;
				default:
					bool low = r.Percent <= 20;
					pill = low ? Tone.Warn : Tone.Neutral;
					pct = r.Percent <= 10 ? Tone.Bad : (low ? Tone.Warn : Tone.Info);
					break;
			}
			double? minutes = null;
			string timeText;
			if (!core.HasReading)
			{
				timeText = "Reading the battery…";
			}
			else if (r.State == PowerState.Charging)
			{
				minutes = core.MinutesTo(100);
				timeText = minutes != null ? "Full in " + Txt.About(minutes.Value) : "Charging";
			}
			else if (r.State == PowerState.OnBattery)
			{
				// A seconds-left value from Windows is preferred; for example, 5400 seconds gives
				// 90 minutes. Without it, the core's estimate down to 0% is used.
				if (r.SecondsLeft != null) minutes = r.SecondsLeft.Value / 60.0;
				else minutes = core.MinutesTo(0);
				timeText = minutes != null ? Cap(Txt.About(minutes.Value)) + " left" : "Running on battery";
			}
			else if (r.State == PowerState.Full)
			{
				timeText = "Full and plugged in";
			}
			else
			{
				// A held percentage from the engine means the charge limit, not the charger, is
				// stopping the charge.
				timeText = core.Engine.HeldPercent != null ? "Held by the laptop's charge limit" : "Plugged in, not charging";
			}

			var detail = new List<KvRow>();
			detail.Add(new KvRow("Power", r.OnAc ? "Plugged in" : "On battery", Tone.Neutral));
			var rate = core.FreshRate;
			// Rates under 0.1 W in either direction count as no rate; a positive rate means
			// charging.
			if (rate != null && rate.Watts != null && Math.Abs(rate.Watts.Value) >= 0.1)
				detail.Add(new KvRow(rate.Watts.Value > 0 ? "Charging at" : "Using", Txt.Watts(rate.Watts.Value), Tone.Neutral));
			else
				detail.Add(new KvRow("Charge rate", rate == null ? (core.IsDemo ? "—" : "Not reported yet") : (r.Charging ? "Not reported" : "0 W"), Tone.Neutral));
			detail.Add(new KvRow("Next alert", NextAlertText(r, now), Tone.Neutral));
			if (core.Engine.HeldPercent != null)
				detail.Add(new KvRow("Charge limit", "Holding at " + core.Engine.HeldPercent.Value + "%", Tone.Good));
			var h = core.Health;
			if (h != null && h.HealthPct != null)
				detail.Add(new KvRow("Battery health", Math.Round(h.HealthPct.Value).ToString("0", CultureInfo.InvariantCulture) + "%" + (h.Cycles != null ? " \u00b7 " + h.Cycles.Value.ToString("N0", CultureInfo.InvariantCulture) + " cycles" : string.Empty), h.HighWear ? Tone.Warn : Tone.Neutral));
			if (todayStats != null && todayStats.HasData)
				detail.Add(new KvRow("Above 80% today", Txt.Minutes(todayStats.Above80PluggedMinutes) + " plugged in", todayStats.Above80PluggedMinutes >= 180 ? Tone.Warn : Tone.Neutral));

			var levels = core.Settings.Levels().Where(l => l.Enabled).ToList();
			battery.Footnote = core.IsDemo
				? "In real use the app sits in the notification area and uses almost no power. Close this window any time: the alerts keep working."
				: "Battery Charge Alarm sits in the notification area and uses almost no power. Close this window any time: the alerts keep working.";
			// The last argument is true only for a demo that is not frozen.
			battery.Set(r, timeText, PowerReading.StateText(r.State), pill, pct, levels, detail,
				core.IsDemo && demo != null && !demo.Frozen);
		}

		private static string Cap(string s)
		{
			// Upper-cases only the first character, so "abc" becomes "Abc"; null and empty strings
			// come back unchanged.
			return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
		}

		private string NextAlertText(PowerReading r, DateTime now)
		{
			// Order of precedence: paused, then the current alert, then all levels off, then the
			// next level.
			if (core.Engine.IsPaused(now))
				return "Paused until " + Txt.Clock(core.Engine.PausedUntil.Value);
			var alert = core.Engine.Current;
			if (alert != null)
				return alert.Snoozed && alert.SnoozedUntil != null
					? "Snoozed until " + Txt.Clock(alert.SnoozedUntil.Value)
					: "Showing now (" + alert.Level.Percent + "%)";
			if (!core.Settings.Levels().Any(l => l.Enabled))
				return "All levels are off";
			var next = core.NextLevel();
			if (next == null)
				return r.OnAc ? "After you unplug" : "After you plug in";
			string when = (next.Dir == AlertDir.High ? "Unplug at " : "Plug in at ") + next.Percent + "%";
			// A full-charge level is timed to 100% rather than to its own percentage.
			double? mins = core.MinutesTo(next.IsFull ? 100 : next.Percent);
			string eta = mins != null && mins.Value >= 1 ? Txt.About(mins.Value) : null;
			// The estimate is added only when it is at least a minute and Txt.About's text does
			// not begin with "more".
			if (eta != null && !eta.StartsWith("more", StringComparison.Ordinal))
				when += ", in " + eta;
			return when;
		}

		private void FillSettingsNote()
		{
			var waiting = core.WaitingLevels();
			string note = null;
			if (waiting.Count > 0)
			{
				// Only the first waiting level gets a note. A high level rearms below its
				// percentage minus AlertEngine.Hysteresis, or below FullRearmPercent for a
				// full-charge level; a low level rearms above its percentage plus Hysteresis.
				var l = waiting[0];
				note = l.Dir == AlertDir.High
					? "Already at or above " + l.Percent + "%: this alert comes back after you unplug, or when the charge drops below " + (l.IsFull ? AlertEngine.FullRearmPercent : l.Percent - AlertEngine.Hysteresis) + "% and rises again."
					: "Already at or below " + l.Percent + "%: this alert comes back after you plug in, or when the charge rises above " + (l.Percent + AlertEngine.Hysteresis) + "% and drops again.";
			}
			settingsCard.SetNote(note);
		}

		private void FillHistory()
		{
			// Stamped before any work, so OnHistoryChanged events raised during the fill are
			// skipped.
			lastHistoryFill = DateTime.Now;
			DateTime now = core.Clock.Now;
			// One load covers all three views. For example, at 14:30 the chart keeps samples from
			// 14:28 the day before, "today" runs from midnight to 14:31, and "week" starts at
			// midnight six days back, which gives seven calendar days.
			var samples = core.History.Load(now.Date.AddDays(-7));
			// Only the alert lines for levels that are actually on.
			var enabledLevels = core.Settings.Levels().Where(l => l.Enabled).ToList();
			chart.Set(samples.Where(s => s.Time >= now.AddHours(-24).AddMinutes(-2)).ToList(), now, enabledLevels);
			var today = PeriodStats.Compute(samples, now.Date, now.AddMinutes(1));
			var week = PeriodStats.Compute(samples, now.Date.AddDays(-6), now.AddMinutes(1));
			todayStats = today;
			FillBattery();  // the "Above 80% today" detail line uses the fresh stats
			string summary;
			Tone tone;
			if (!week.HasData)
			{
				summary = "Stats fill in as the app runs: it records the charge level once a minute while the PC is on.";
				tone = Tone.Info;
			}
			else if (week.Above80PluggedMinutes >= 840)
			{
				// The overnight remark appears only when more than an hour of that time was spent
				// asleep.
				summary = "Most wear happens while the battery sits full on the charger" + (week.AsleepAbove80Minutes > 60 ? ", often overnight" : string.Empty) + ". A built-in charge limit stops that automatically (see below).";
				tone = Tone.Warn;
			}
			else if (week.Below20Minutes >= 120)
			{
				summary = "The battery often ran below 20% this week. Plugging in a little earlier avoids deep discharges.";
				tone = Tone.Warn;
			}
			else
			{
				summary = "Nice: the battery stayed mostly between 20% and 80%.";
				tone = Tone.Good;
			}
			stats.Footnote = core.IsDemo
				? "Sample history for the demo."
				: "Kept only on this PC, for " + HistoryStore.KeepDays + " days. Time asleep on the charger above 80% counts too.";
			stats.Set(today, week, summary, tone);
			Relayout();
		}

		private void FillHealth()
		{
			var h = core.Health;
			// Loading shows only while no health data has arrived yet.
			bool loading = core.HealthLoading && h == null;
			string note = null;
			// With a simulation path, the real core does not read health, so a note explains the
			// empty card.
			if (opt.SimulatePath != null && !core.IsDemo)
				note = "Simulation: the battery health isn't read.";
			else if (h == null && !loading)
				note = "Battery health is read when the window opens.";
			// The last argument tells the card whether the machine has a friendly model name.
			health.Set(h, loading, note, core.Machine != null && core.Machine.FriendlyModel != null);
		}

		private void FillLimit()
		{
			int? held = core.Engine.HeldPercent;
			// A held percentage from the engine is taken as a sign that a limit is already on.
			string action = held != null
				? "It looks like a charge limit is already on: plugged in, your battery holds at " + held.Value + "% instead of charging to 100%."
				: null;
			limit.Set(ChargeLimitAdvice.For(core.Machine), action);
		}

		// --------------------------------------------------------------- actions

		private void TogglePause()
		{
			if (core == null) return;
			core.TogglePause();
			FillLive();
			UpdateCardSet(false);
		}

		private void OnSettingsEdited()
		{
			// Apply the edited settings, then refresh the parts that show them.
			core.ApplySettings();
			FillBattery();   // the next alert line follows the edited levels
			FillSettingsNote();
			FillSubtitle();
			var enabled = core.Settings.Levels().Where(l => l.Enabled).ToList();
			DateTime now = core.Clock.Now;
			// Only the chart's alert lines depend on the levels, so it is redrawn from the last 24
			// hours and 2 minutes of history, and the stats are left as they are.
			chart.Set(core.History.Load(now.AddHours(-24).AddMinutes(-2)), now, enabled);
			Relayout();
		}

		private void QueryStartup()
		{
			// The result is stored even during the demo, so Bind can show it once the real core is
			// back.
			RunAsync(Startup.Query, info =>
			{
				startup = info;
				if (demo == null) settingsCard.SetStartup(info);
			}, ex => KitProgram.LogError(ex), true);
		}

		private void OnStartupToggled(bool on)
		{
			RunAsync(() => Startup.SetEnabled(on), info =>
			{
				startup = info;
				if (demo == null) settingsCard.SetStartup(info);
			}, ex =>
			{
				KitProgram.LogError(ex);
				QueryStartup();   // the real state may differ; resynchronize the checkbox
			}, true);
		}

		private void OpenStartupSettings()
		{
			try
			{
				// The ms-settings URI opens the Windows Settings page for startup apps through the
				// shell; the Process object is disposed right away, and a failed launch is
				// ignored.
				var psi = new ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true };
				using (Process.Start(psi)) { }
			}
			catch (System.ComponentModel.Win32Exception) { }
			catch (InvalidOperationException) { }
		}

		private void OpenBatteryLink()
		{
			var h = core.Health;
			// The machine arguments are extended with the part number and the design capacity
			// rounded to whole watt-hours, so 56.8 becomes "57".
			var args = SiteLinks.Machine(core.Machine);
			if (h != null && !string.IsNullOrEmpty(h.PartNumber))
				args["pn"] = h.PartNumber;
			if (h != null && h.DesignWh != null)
				args["wh"] = Math.Round(h.DesignWh.Value).ToString("0", CultureInfo.InvariantCulture);
			Links.Open(this, SiteLinks.Go("battery", args));
		}

		private void ClearHistory()
		{
			// Demo history is cleared without asking.
			if (core.IsDemo)
			{
				core.History.Clear();
				FillHistory();
				return;
			}
			// No is the default button, so pressing Enter does not delete the history.
			if (MessageBox.Show(this, "Delete the charge history kept on this PC? This can't be undone.",
				AppInfo.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
				MessageBoxDefaultButton.Button2) != DialogResult.Yes)
				return;
			core.History.Clear();
			FillHistory();
		}

		// ------------------------------------------------------------------ shot

		private bool AlertShot { get { return opt.DemoAlert != null && KitProgram.CaptureDir != null && demo != null; } }

		private void ReadyForCapture()
		{
			// Runs at most once per window, and only when a capture directory is set.
			if (captureDone || KitProgram.CaptureDir == null || core == null) return;
			if (!core.IsDemo && !noBatteryShown && core.HealthLoading) return;  // wait for the status line
			captureDone = true;
			// With a demo alert, the window takes the screenshot itself and then closes; otherwise
			// ContentReady signals that the content is ready.
			if (opt.DemoAlert != null && core.IsDemo)
			{
				// Go to the top, let the layout settle, then show the alert popup once. The popup
				// is drawn together with the window because an inactive form is never repainted.
				var timer = new System.Windows.Forms.Timer { Interval = 1500 };
				timer.Tick += (s, e) =>
				{
					// Stopping and disposing first makes the tick run once; the window closes even
					// when the capture throws.
					timer.Stop();
					timer.Dispose();
					try { CaptureAlertShot(); } catch (Exception ex) { KitProgram.LogError(ex); }
					Close();
				};
				timer.Start();
			}
			else
				ContentReady();
		}

		private void CaptureAlertShot()
		{
			// For example, with no capture name the file is saved as "alert-00.png" in the capture
			// directory.
			string dir = KitProgram.CaptureDir, name = KitProgram.CaptureName ?? "alert";
			Directory.CreateDirectory(dir);
			ScrollToTop();
			// Refresh and DoEvents paint the scrolled-to-top state before the controls are drawn
			// into the bitmap.
			Refresh();
			Application.DoEvents();
			var host = Controls.OfType<ScrollHost>().FirstOrDefault();
			using (var shot = new Bitmap(ClientSize.Width, ClientSize.Height, PixelFormat.Format32bppArgb))
			{
				using (var g = Graphics.FromImage(shot))
					g.Clear(Palette.Page);
				Header.DrawToBitmap(shot, Header.Bounds);
				if (host != null) host.DrawToBitmap(shot, host.Bounds);

				var alert = core.Engine.Current;
				if (alert != null)
				{
					using (var popup = new PopupForm(T.Dpi))
					using (var bmp = popup.Render(alert))
					using (var g = Graphics.FromImage(shot))
					{
						Ui.Smooth(g);
						int margin = T.S(22);
						// The popup sits in the bottom-right corner, T.S(22) from the bottom and
						// T.S(22) + T.S(14) from the right.
						var rect = new Rectangle(shot.Width - bmp.Width - margin - T.S(14), shot.Height - bmp.Height - margin, bmp.Width, bmp.Height);
						// The shadow is eight rounded rings with alpha 7, drawn from the widest to
						// the narrowest and shifted down by T.S(3); they overlap more toward the
						// popup, so the shadow darkens near its edge.
						for (int i = 8; i >= 1; i--)
							using (var sh = new SolidBrush(Color.FromArgb(7, 12, 18, 32)))
							using (var p = Ui.Rounded(new RectangleF(rect.X - i, rect.Y - i + T.S(3), rect.Width + i * 2, rect.Height + i * 2), T.F(8) + i))
								g.FillPath(sh, p);
						// The popup image goes on top of its shadow.
						g.DrawImage(bmp, rect);
					}
				}
				shot.Save(Path.Combine(dir, name + "-00.png"), ImageFormat.Png);
			}
		}
	}
}
