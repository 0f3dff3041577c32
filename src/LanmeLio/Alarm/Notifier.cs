/*
 * Turns AlarmCore's alert events (raised, cleared, snoozed, suspend) into up to three outputs: a
 * tray balloon, a corner pop-up and a repeated sound. It writes a log line for each decision when
 * a log is attached. An outside timer asks NextDue when to wake and then calls Tick, which plays
 * the sound repeats and shows pop-ups that were delayed behind the balloon or held back while the
 * user was busy. PopupForm is the corner window; it takes no focus, and its buttons call back into
 * AlarmCore. RealPowerSource reads the Windows power status into a PowerReading, and WmiRate sums
 * per-battery rates and capacities from root\wmi into a RateInfo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Alarm
{
    // Turns an alert into what the user sees and hears: a balloon from the tray icon, a corner pop-up window,
    // and a repeated sound. Stops a sound that is still playing when the machine suspends. Holds no state of
    // its own beyond the outputs: the alert and its clock belong to AlarmCore.
    internal sealed class Notifier : IDisposable
    {
        /// <summary>
        /// Seconds between sound repeats; NextDue also uses it as the polling interval while a
        /// held-back pop-up waits for the user to leave a busy state.
        /// </summary>
        public const int RepeatSeconds = 30;

        private readonly AlarmCore core;
        private readonly IClock clock;
        private readonly AlertLog log;
        private readonly bool silent; // --no-ui: record, but make no sound and show nothing

        /// <summary>
        /// Asked once per raise; when it returns true the main window is already in front, so the
        /// balloon and pop-up are skipped. Null counts as not in front.
        /// </summary>
        public Func<bool> WindowActive { get; set; }
        // Brings the main window forward. Null until the gadget is up.
        public Action OpenWindow { get; set; }
        // Test hook: pretend the UserNotificationState native call answered this value. Null on real runs.
        public int? SimUserState { get; set; }

        private TrayIcon tray;
        private PopupForm popup;
        private ActiveAlert alert;
        /// <summary>
        /// How many times the sound has played for the current alert; it is compared against
        /// maxPlays, which is SoundRepeats clamped to 1..10.
        /// </summary>
        private int plays;
        private int maxPlays;
        /// <summary>
        /// When Tick should try the next repeat; null once the count is reached, the alert ends, or
        /// a repeat was blocked.
        /// </summary>
        private DateTime? nextSound;
        private DateTime? popupAt;          // show the pop-up at this time (after the balloon has had a moment)
        private bool popupWaiting;          // popup wanted but the user is in a full-screen app
        /// <summary>
        /// Set before the silent check in ShowPopup, so silent runs follow the same clear and
        /// thank-you paths as real ones.
        /// </summary>
        private bool popupShown;
        /// <summary>
        /// Lets HideBalloon skip the tray call when nothing is up; BalloonGone also clears it.
        /// </summary>
        private bool balloonShown;

        public Notifier(AlarmCore core, IClock clock, AlertLog log, bool silent)
        {
            this.core = core; this.clock = clock; this.log = log; this.silent = silent;
        }

        public void AttachTray(TrayIcon t)
        {
            tray = t;
            // When the balloon leaves before its 7-second delay runs out, the pending pop-up is
            // shown at once rather than on Tick; a snoozed or cleared alert shows nothing.
            tray.BalloonGone += delegate
            {
                balloonShown = false;
                if (popupAt.HasValue && alert != null && !alert.Snoozed)
                {
                    popupAt = null;
                    ShowPopup(alert);
                }
            };
        }

        // What the user is doing right now. Named, including the busy ones, for the log.
        private int UserState()
        {
            // SimUserState wins over everything; in silent mode the state reads as accepting
            // notifications, so busy states never block --no-ui runs.
            if (SimUserState.HasValue) return SimUserState.Value;
            return silent ? NativeMethods.QUNS_ACCEPTS_NOTIFICATIONS : NativeMethods.UserNotificationState();
        }
        private static bool IsBusy(int state)
        {
            // These five states hold back sound and pop-up; any other value lets them through.
            return state == NativeMethods.QUNS_BUSY || state == NativeMethods.QUNS_RUNNING_D3D_FULL_SCREEN
                || state == NativeMethods.QUNS_PRESENTATION_MODE || state == NativeMethods.QUNS_QUIET_TIME
                || state == NativeMethods.QUNS_APP;
        }
        private static string StateName(int state)
        {
            // Gives each busy state its phrase for the log's "no sound/pop-up" list.
            switch (state)
            {
                case NativeMethods.QUNS_BUSY: return "full-screen app";
                case NativeMethods.QUNS_RUNNING_D3D_FULL_SCREEN: return "full-screen game";
                case NativeMethods.QUNS_PRESENTATION_MODE: return "presentation mode";
                case NativeMethods.QUNS_QUIET_TIME: return "quiet time";
                case NativeMethods.QUNS_APP: return "full-screen Store app";
                default: return "busy";
            }
        }

        /// <summary>
        /// Handles both fresh alerts and reminders; the flag only changes the log tag. Sound needs
        /// the setting and neither quiet hours nor a busy state. The pop-up also needs the main
        /// window not in front. The balloon needs only its setting and the window not in front, so
        /// it still appears during quiet hours and busy states, just without a system sound.
        /// </summary>
        public void OnRaised(ActiveAlert a, bool reminder)
        {
            AlarmSettings s = core.Settings;
            DateTime now = clock.Now;
            int userState = UserState();
            bool quiet = s.InQuietHours(now);
            bool busy = IsBusy(userState);
            bool front = WindowActive != null && WindowActive();

            bool playSound = s.Sound && !quiet && !busy;
            bool showPopup = s.Popup && !quiet && !busy && !front;
            bool showBalloon = s.Notify && !front;

            // Every raise resets the per-alert schedule, so a reminder for the same alert starts
            // its repeat count again from zero.
            alert = a;
            plays = 0;
            // For example, SoundRepeats 0 gives one play and 25 gives ten.
            maxPlays = Math.Max(1, Math.Min(10, s.SoundRepeats));
            nextSound = null;
            popupAt = null;
            popupWaiting = false;

            if (log != null)
            {
                List<string> did = new List<string>();
                // The balloon is made silent when the app's own sound plays, so the two are not
                // heard together, and also when quiet hours or a busy state held the sound back.
                if (showBalloon) did.Add("notification" + (playSound || quiet || busy ? " (silent)" : string.Empty));
                if (playSound) did.Add("sound " + s.SoundName + " x" + maxPlays);
                if (showPopup) did.Add("pop-up");

                List<string> skipped = new List<string>();
                // Quiet hours and busy states are only listed when sound or pop-up was wanted;
                // otherwise they blocked nothing.
                if (quiet) { if (s.Sound || s.Popup) skipped.Add("quiet hours"); }
                if (busy) { if (s.Sound || s.Popup) skipped.Add(StateName(userState)); }
                if (front) skipped.Add("window in front");

                string seen = a.OnAc
                    ? (a.Charging ? "charging" : "plugged in, not charging")
                    : "on battery";
                log.Write(reminder ? "REMIND" : "ALERT",
                    a.LogId + " at " + a.Percent + "% (" + seen + ") \"" + a.Title + "\" -> "
                    + (did.Count == 0 ? "in-app only" : string.Join(", ", did.ToArray()))
                    + (skipped.Count > 0 ? "; no sound/pop-up: " + string.Join(", ", skipped.ToArray()) : string.Empty));
            }

            // Ends outputs left from a previous alert that this decision does not want. A pop-up
            // that is already up and still wanted stays and gets the new content through
            // ShowPopup.
            if (!playSound) StopSound();
            if (!showPopup && popupShown) ClosePopup();

            if (showBalloon) ShowBalloon(a, playSound || quiet || busy);
            else HideBalloon();

            if (playSound)
            {
                // The first play happens now; with maxPlays 3 and a raise at 12:00:00, Tick plays
                // the repeats at 12:00:30 and 12:01:00.
                PlaySound(a, 1);
                plays = 1;
                if (maxPlays > 1) nextSound = now.AddSeconds(RepeatSeconds);
            }
            if (showPopup)
            {
                // The balloon goes first and the pop-up a few seconds later.
                if (showBalloon && !silent && tray != null)
                {
                    // Tick or the BalloonGone handler shows it, whichever comes first.
                    popupAt = now.AddSeconds(7);
                }
                else
                {
                    // With no balloon, in silent mode, or with no tray attached, the pop-up
                    // appears without a delay.
                    ShowPopup(a);
                }
            }
            else if (s.Popup)
            {
                // Not shown, but wanted: remember it, so it is shown as soon as the blocking state goes.
                if (busy && !quiet && !front) popupWaiting = true;
            }
        }

        public void OnCleared(ActiveAlert a, ClearReason reason)
        {
            // Being pre-empted by a different alarm is normal: it keeps its balloon, sound and pop-up,
            // and only the identity changes. Keyed by id, not pointer.
            bool sameAlarm = alert != null && a != null && alert.Seq == a.Seq;
            // The schedule is only cleared when the cleared alert's Seq matches the current one,
            // so a late clear for an older alert leaves the current alert's repeats running.
            if (sameAlarm)
            {
                alert = null;
                nextSound = null;
                popupAt = null;
                popupWaiting = false;
            }
            // Replaced returns before anything is stopped, so the balloon, sound and pop-up carry
            // on until the following OnRaised decides what to keep.
            if (reason == ClearReason.Replaced)
            {
                if (log != null) log.Write("CLEAR", (a == null ? "?" : a.LogId) + " reason=" + ReasonText(reason));
                return;
            }
            StopSound();
            HideBalloon();
            // The alert page of the pop-up is left once the state is over: it either turns into the
            // thank-you note or goes.
            if (popupShown)
            {
                // Thank-you reasons turn the pop-up into the green note that closes itself; any
                // other reason hides it. popupShown is reset either way, so a later ClosePopup
                // logs no extra "hide".
                if (Thanks.IsThanks(reason))
                {
                    if (log != null) log.Write("POPUP", "thanks: " + Thanks.Title(reason));
                    if (popup != null && !popup.IsDisposed) popup.ShowThanks(reason);
                }
                else
                {
                    ClosePopup();
                }
                popupShown = false; // the thank-you leaves on its own
            }
            if (log != null) log.Write("CLEAR", (a == null ? "?" : a.LogId) + " reason=" + ReasonText(reason));
        }

        /// <summary>
        /// Clears every output and pending schedule but keeps the alert, so Tick and NextDue skip
        /// it through alert.Snoozed until a later OnRaised. No log line is written when
        /// SnoozedUntil is null.
        /// </summary>
        public void OnSnoozed(ActiveAlert a)
        {
            StopSound();
            HideBalloon();
            ClosePopup();
            popupAt = null;
            popupWaiting = false;
            nextSound = null;
            if (log != null && a.SnoozedUntil != null)
                log.Write("SNOOZE", a.LogId + " until " + a.SnoozedUntil.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Only the sound stops; balloon and pop-up stay, and clearing nextSound means no more
        /// repeats for this alert after resume unless it is raised again.
        /// </summary>
        public void OnSuspend()
        {
            StopSound();
            nextSound = null;
        }

        /// <summary>
        /// Works in a fixed order: sound repeat, then the delayed pop-up, then a held-back pop-up.
        /// </summary>
        public void Tick(DateTime now)
        {
            if (alert == null || alert.Snoozed) return;
            AlarmSettings s = core.Settings;

            if (nextSound.HasValue && now >= nextSound.Value)
            {
                int userState = UserState();
                // If a repeat is due but is now blocked (sound turned off, quiet hours begun, user
                // gone full-screen), repeats end for this alert rather than being retried.
                if (plays < maxPlays && s.Sound && !s.InQuietHours(now) && !IsBusy(userState))
                {
                    plays++;
                    PlaySound(alert, plays);
                    // After the last allowed play nothing more is scheduled, so NextDue stops
                    // asking to wake for sound.
                    nextSound = plays >= maxPlays ? (DateTime?)null : now.AddSeconds(RepeatSeconds);
                }
                else
                {
                    nextSound = null;
                }
            }

            // The delayed pop-up does not re-check quiet hours or busy states; those were checked
            // when the alert was raised.
            if (popupAt.HasValue && now >= popupAt.Value)
            {
                popupAt = null;
                ShowPopup(alert);
            }

            if (popupWaiting)
            {
                int userState = UserState();
                // Checked on every Tick while waiting; NextDue makes sure a tick arrives within
                // RepeatSeconds.
                if (!IsBusy(userState) && !s.InQuietHours(now))
                {
                    popupWaiting = false;
                    if (log != null) log.Write("POPUP", "full-screen app closed: showing the pop-up now");
                    ShowPopup(alert);
                }
            }
        }

        // When the next repeat or pop-up is due, for the gadget's timer; null when there is nothing to wake for.
        public DateTime? NextDue(DateTime now)
        {
            // Returns the earliest of nextSound, popupAt and, while a pop-up waits, now plus
            // RepeatSeconds. For example, a sound at 12:00:30 and a pop-up at 12:00:07 give
            // 12:00:07.
            if (alert == null || alert.Snoozed) return null;
            DateTime? due = nextSound;
            if (popupAt.HasValue && (!due.HasValue || popupAt.Value < due.Value)) due = popupAt;
            if (popupWaiting)
            {
                DateTime soon = now.AddSeconds(RepeatSeconds);
                if (!due.HasValue || soon < due.Value) due = soon;
            }
            return due;
        }

        // The Settings "test" button.
        public void TestSound(string name, bool rising)
        {
            // With a log attached, the test is recorded and the method returns; without one,
            // AllowTestSound decides whether Sounds.Play runs.
            if (log != null) { log.Write("SOUND", "test " + name); return; }
            if (!AllowTestSound) return;
            Sounds.Play(name, rising);
        }
        public bool AllowTestSound { get; set; }

        public void Info(string title, string text)
        {
            // A balloon outside the alert flow: it does not set balloonShown, so HideBalloon
            // leaves it alone, and it always passes true for the quiet flag.
            if (log != null) log.Write("NOTIFY", "info \"" + title + "\"");
            if (silent || tray == null) return;
            tray.ShowBalloon(title, text, true);
        }

        // ---- outputs ----------------------------------------------------------------------------------------

        private void ShowBalloon(ActiveAlert a, bool quietBalloon)
        {
            // Set even in silent mode so HideBalloon's bookkeeping matches what a real run would
            // have shown.
            balloonShown = true;
            if (silent) { if (log != null) log.Write("NOTIFY", "\"" + a.Title + "\"" + (quietBalloon ? " (no system sound)" : string.Empty)); return; }
            if (tray != null) tray.ShowBalloon(a.Title, a.Body, quietBalloon);
        }

        private void HideBalloon()
        {
            if (!balloonShown) return;
            balloonShown = false;
            if (!silent && tray != null) tray.HideBalloon();
        }

        private void PlaySound(ActiveAlert a, int n)
        {
            // The name is read from settings on every play, so a sound changed in Settings takes
            // effect on the next repeat. n and maxPlays are used only in the log line.
            string name = core.Settings.SoundName;
            if (log != null) log.Write("SOUND", name + " " + n + "/" + maxPlays);
            if (silent) return;
            // The second argument is true for alerts whose level direction is Low and false for
            // the others.
            Sounds.Play(name, a.Level.Dir == AlertDir.Low);
        }

        private void StopSound()
        {
            // Nothing tracks whether a sound is playing; Sounds.Stop is called whenever this runs
            // outside silent mode.
            if (silent) return;
            Sounds.Stop();
        }

        private void ShowPopup(ActiveAlert a)
        {
            // Marked shown before the silent check and before the try, so a silent run or a failed
            // show still counts as showing for the clear and thank-you paths.
            popupShown = true;
            if (log != null) log.Write("POPUP", "show \"" + a.Title + "\"");
            if (silent) return;
            try
            {
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                // DPI is sampled just inside the bottom-right of the primary working area, where
                // the window will land; the form is rebuilt whenever that DPI differs from the one
                // its Theme was built for.
                int dpi = NativeMethods.DpiAt(wa.Right - 2, wa.Bottom - 2);
                if (popup == null || popup.IsDisposed || popup.Dpi != dpi)
                {
                    if (popup != null && !popup.IsDisposed) popup.Dispose();
                    popup = new PopupForm(dpi);
                    // Handlers are attached only when the form is created; the clicks go to
                    // AlarmCore, which then calls OnCleared or OnSnoozed back here.
                    popup.DismissClicked += delegate { core.Dismiss(); };
                    popup.SnoozeClicked += delegate { core.Snooze(); };
                    popup.BodyClicked += delegate { if (OpenWindow != null) OpenWindow(); };
                }
                popup.SetAlert(a);
                popup.ShowInCorner(wa);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed so that sound and balloon handling go on.
                KitProgram.LogError(ex);
            }
        }

        private void ClosePopup()
        {
            if (popupShown && log != null) log.Write("POPUP", "hide");
            popupShown = false;
            // Hides rather than disposes, so the same form is reused next time unless the DPI has
            // changed.
            if (popup != null && !popup.IsDisposed) popup.Hide();
        }

        private static string ReasonText(ClearReason r)
        {
            // Replaced and any reason not listed here fall through to "replaced".
            switch (r)
            {
                case ClearReason.Dismissed: return "dismissed";
                case ClearReason.Unplugged: return "unplugged (auto-dismiss)";
                case ClearReason.PluggedIn: return "plugged in (auto-dismiss)";
                case ClearReason.Recovered: return "charge moved back";
                case ClearReason.Paused: return "alerts paused";
                case ClearReason.Disabled: return "level turned off or changed";
                case ClearReason.NoBattery: return "no battery";
                default: return "replaced";
            }
        }

        /// <summary>
        /// Stops the sound and disposes the pop-up; the tray icon is not touched here.
        /// </summary>
        public void Dispose()
        {
            StopSound();
            if (popup != null && !popup.IsDisposed) popup.Dispose();
            popup = null;
        }
    }

    // The warning window. It never steals focus (so a game or a movie does not stop playing), stays above
    // other windows, and shows its own Dismiss and "Snooze 5 min" because the balloon behind it is the thing
    // that disappears on its own.
    internal sealed class PopupForm : Form
    {
        private readonly Theme theme;
        private readonly FlatButton dismiss;
        private readonly FlatButton snooze;
        private readonly FlatButton close;
        /// <summary>
        /// closeTimer ends the thank-you note; fadeTimer runs the fade-in and outTimer the
        /// fade-out.
        /// </summary>
        private readonly Timer closeTimer;
        private readonly Timer fadeTimer;
        private readonly Timer outTimer;
        private string title = string.Empty;
        private string body = string.Empty;
        private Tone tone = Tone.Good;
        private bool thanks;  // the green "charging again" window, which closes by itself
        /// <summary>
        /// Working area from the last ShowInCorner; it stays empty until the first show, and
        /// ShowThanks only re-places the window when it is set.
        /// </summary>
        private Rectangle corner;
        private int fadeStep;
        private int outStep;
        public int Dpi { get; private set; }

        public event Action DismissClicked;
        public event Action SnoozeClicked;
        public event Action BodyClicked;

        public PopupForm(int dpi)
        {
            this.Dpi = dpi;
            theme = new Theme(dpi);
            AutoScaleMode = AutoScaleMode.None; // the Designer's defaults would rescale a form sized in pixels
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            BackColor = Palette.Card;
            DoubleBuffered = true;
            Text = AppInfo.ProductName;
            Font = theme.Body;
            // Created off-screen at theme.S(372) by theme.S(140); LayoutContent and PlaceInCorner
            // give the real size and place.
            Bounds = new Rectangle(-32000, -32000, theme.S(372), theme.S(140));

            dismiss = new FlatButton(theme, "Dismiss", ButtonKind.Primary, null) { Compact = true, BackColor = Palette.Card, TabStop = false };
            snooze = new FlatButton(theme, "Snooze 5 min", ButtonKind.Secondary, Glyphs.Clock) { Compact = true, BackColor = Palette.Card, TabStop = false };
            // Shows a plain multiplication sign as text when the theme has no icon font, and the
            // glyph otherwise.
            close = new FlatButton(theme, theme.Icons == null ? "\u00D7" : string.Empty, ButtonKind.Link, Glyphs.Cancel) { Compact = true, BackColor = Palette.Card, TabStop = false };
            close.AccessibleName = "Dismiss";
            foreach (FlatButton b in new[] { dismiss, snooze, close }) Controls.Add(b);
            dismiss.Click += delegate { Raise(DismissClicked); };
            snooze.Click += delegate { Raise(SnoozeClicked); };
            // On the thank-you note the close button only fades the window out; on an alert it
            // acts as Dismiss.
            close.Click += delegate { if (thanks) FadeOut(); else Raise(DismissClicked); };

            closeTimer = new Timer();
            closeTimer.Interval = 4000; // the green "charging again" note goes on its own
            closeTimer.Tick += delegate { closeTimer.Stop(); FadeOut(); };
            fadeTimer = new Timer();
            // Fade-in is eight steps of 20 ms, about 160 ms; the fade-out below is eight steps of
            // 25 ms, about 200 ms.
            fadeTimer.Interval = 20;
            fadeTimer.Tick += delegate { OnFade(); };
            outTimer = new Timer();
            outTimer.Interval = 25;
            outTimer.Tick += delegate { OnFadeOut(); };
        }

        private static void Raise(Action a) { if (a != null) a(); }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Together with ShowWithoutActivation and the WM_MOUSEACTIVATE handler, these
                // styles keep the window from taking focus when shown or clicked; the tool-window
                // style also keeps it out of the taskbar and Alt+Tab.
                cp.ExStyle |= NativeMethods.WS_EX_TOPMOST | NativeMethods.WS_EX_TOOLWINDOW
                            | NativeMethods.WS_EX_NOACTIVATE;
                cp.ClassStyle |= NativeMethods.CS_DROPSHADOW;
                return cp;
            }
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            NativeMethods.RoundCorners(Handle);
        }
        protected override void WndProc(ref Message m)
        {
            // Answering mouse activation with no-activate lets the buttons work without pulling
            // focus from a full-screen app.
            if (m.Msg == NativeMethods.WM_MOUSEACTIVATE) { m.Result = (IntPtr)NativeMethods.MA_NOACTIVATE; return; }
            base.WndProc(ref m);
        }

        public void SetAlert(ActiveAlert a)
        {
            // Stops a pending thank-you close or fade-out and restores opacity, so reusing a
            // fading window for a new alert does not make it vanish.
            closeTimer.Stop();
            outTimer.Stop();
            if (Visible) Opacity = 1;
            thanks = false;
            title = a.Title;
            body = a.Body;
            // Low-direction alerts get the Warn tone; every other direction gets Bad.
            tone = a.Level.Dir == AlertDir.Low ? Tone.Warn : Tone.Bad;
            snooze.Visible = true;
            dismiss.Visible = true;
            LayoutContent();
            Invalidate();
        }

        // The green window that says the out-of-charge state is over. It only replaces an alert window that
        // is showing, it closes by itself, and its close button is the same fade out as every other way of leaving.
        public void ShowThanks(ClearReason r)
        {
            if (!Visible) return;
            thanks = true;
            title = Thanks.Title(r);
            body = Thanks.Body(r);
            tone = Tone.Good;
            snooze.Visible = false;
            dismiss.Visible = false;
            LayoutContent();
            // The thank-you layout is shorter, so the window is moved to keep its bottom edge at
            // the same corner margin.
            if (!corner.IsEmpty) PlaceInCorner();
            Invalidate();
            closeTimer.Stop();
            // Stop then Start restarts the 4-second countdown when a second thank-you arrives.
            closeTimer.Start();
        }

        // Lands in the bottom-right corner of the working area (the taskbar stays in view) and fades in.
        public void ShowInCorner(Rectangle workingArea)
        {
            corner = workingArea;
            LayoutContent();
            PlaceInCorner();
            // Fades in only on the first show; a window already up jumps to full opacity, which
            // also cancels the look of a fade-out in progress.
            if (!Visible)
            {
                fadeStep = 0;
                Opacity = 0;
                Show();
                fadeTimer.Start();
            }
            else
            {
                Opacity = 1;
            }
            // Topmost z-order is asserted on each show.
            NativeMethods.SetWindowPosTopmost(Handle);
        }

        /// <summary>
        /// Makes a bitmap of the alert by showing the form to the right of the virtual screen,
        /// painting it, capturing and hiding it; the caller owns the returned bitmap. DoEvents lets
        /// pending paint messages run before the capture.
        /// </summary>
        public Bitmap Render(ActiveAlert a)
        {
            SetAlert(a);
            LayoutContent();
            Location = new Point(SystemInformation.VirtualScreen.Right + 600, SystemInformation.VirtualScreen.Top);
            Opacity = 1;
            Show();
            Refresh();
            Application.DoEvents();
            Bitmap bmp = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
            Hide();
            return bmp;
        }

        private void PlaceInCorner()
        {
            // Leaves a theme.S(14) gap from the right and bottom of the working area, so the
            // taskbar stays in view.
            Location = new Point(corner.Right - Width - theme.S(14), corner.Bottom - Height - theme.S(14));
        }

        private void OnFade()
        {
            fadeStep++;
            // Step 1 gives opacity 0.125 and step 8 gives 1, when the timer stops.
            Opacity = Math.Min(1, fadeStep / 8.0);
            if (fadeStep >= 8) fadeTimer.Stop();
        }

        private void FadeOut()
        {
            if (!Visible) return;
            fadeTimer.Stop();
            outStep = 0;
            outTimer.Start();
        }
        private void OnFadeOut()
        {
            outStep++;
            Opacity = Math.Max(0, 1.0 - outStep / 8.0);
            // Opacity goes back to 1 after hiding, so later code that reads or reuses the window
            // does not find it transparent.
            if (outStep >= 8) { outTimer.Stop(); Hide(); Opacity = 1; }
        }

        private int TextLeft { get { return theme.S(66); } }
        /// <summary>
        /// Uses the current Width; LayoutContent computes the same value from the target width,
        /// because Size is not set yet at that point.
        /// </summary>
        private int TextWidth { get { return Width - TextLeft - theme.S(36); } }

        /// <summary>
        /// Height is the top gap, title, a small gap and body, plus a footer: theme.S(18) for the
        /// thank-you note, or the button row with gaps above and below for an alert. It is then
        /// raised to at least theme.S(84) or theme.S(112). The buttons sit on the bottom edge, with
        /// Snooze to the left of Dismiss, and close sits at the top-right.
        /// </summary>
        private void LayoutContent()
        {
            int w = theme.S(372);
            int textW = w - TextLeft - theme.S(36);
            int titleH = Ui.WrappedHeight(title, theme.BodyBold, textW);
            int bodyH = Ui.WrappedHeight(body, theme.Small, textW);
            int h = theme.S(16) + titleH + theme.S(4) + bodyH;
            h += thanks ? theme.S(18) : theme.S(14) + dismiss.Height + theme.S(14);
            h = Math.Max(h, theme.S(thanks ? 84 : 112));
            Size = new Size(w, h);
            close.Location = new Point(w - close.Width - theme.S(6), theme.S(6));
            int by = h - theme.S(14) - dismiss.Height;
            dismiss.Location = new Point(w - theme.S(16) - dismiss.Width, by);
            snooze.Location = new Point(dismiss.Left - theme.S(8) - snooze.Width, by);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Palette.Card);
            Ui.Smooth(g);
            using (Pen p = new Pen(Palette.Border, 1))
                g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            using (SolidBrush accent = new SolidBrush(Palette.Of(tone)))
                g.FillRectangle(accent, 0, 0, theme.F(4), Height);

            // The icon box sits left of TextLeft; title and body are measured again with the same
            // fonts and width LayoutContent used, so the text fits the height it chose.
            RectangleF r = new RectangleF(theme.F(18), theme.F(16), theme.F(36), theme.F(36));
            if (thanks) Ui.StatusIcon(g, Tone.Good, r);
            else Ui.Mark(g, r, MarkStyle.Alarm);
            int tx = TextLeft;
            int y = theme.S(16);
            int tw = TextWidth;
            int th = Ui.WrappedHeight(title, theme.BodyBold, tw);
            Ui.Wrapped(g, title, theme.BodyBold, Palette.Text, new Rectangle(tx, y, tw, th));
            y += th + theme.S(4);
            int bh = Ui.WrappedHeight(body, theme.Small, tw);
            Ui.Wrapped(g, body, theme.Small, Palette.Muted, new Rectangle(tx, y, tw, bh));
            if (!thanks)
            {
                // No window title (the form has no border), so the footer carries the product name.
                string foot = "Battery Charge Alarm";
                // The footer is centred on the button row's height and fitted into the space left
                // of the Snooze button.
                Ui.TextFit(g, foot, theme.Small, Palette.Faint, theme.S(18), dismiss.Top + (dismiss.Height - Ui.Measure(foot, theme.Small).Height) / 2, snooze.Left - theme.S(26));
            }
        }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Only clicks on the form itself arrive here, not on the buttons, which are child
            // controls; a left click opens the main window, except on the thank-you note.
            if (e.Button == MouseButtons.Left && !thanks) Raise(BodyClicked);
        }
        protected override void Dispose(bool disposing)
        {
            // Timers and the theme are owned by the form and released with it.
            if (disposing) { closeTimer.Dispose(); fadeTimer.Dispose(); outTimer.Dispose(); theme.Dispose(); }
            base.Dispose(disposing);
        }
    }

    // The real charger. Reads the Win32 power status, which says no-battery outright.
    internal sealed class RealPowerSource : IPowerSource
    {
        public PowerReading Read(DateTime now)
        {
            // WinForms gives the percentage as a fraction, so 0.876 becomes 88 after Math.Round.
            PowerStatus s = SystemInformation.PowerStatus;
            PowerReading r = new PowerReading();
            r.Time = now;
            BatteryChargeStatus bcs = s.BatteryChargeStatus;
            float pct = s.BatteryLifePercent;
            // No battery: NoSystemBattery, or a percentage that is not a percentage.
            bool noBattery = (bcs & BatteryChargeStatus.NoSystemBattery) != 0 || pct < 0 || pct > 1.0001f;
            // A value outside 0..1 (with a small tolerance) or the NoSystemBattery flag means no
            // battery, and then percent is 0 and charging is false.
            r.HasBattery = !noBattery;
            r.Percent = noBattery ? 0 : (int)Math.Round(pct * 100f);
            r.Charging = !noBattery && (bcs & BatteryChargeStatus.Charging) != 0;
            // An unknown line status counts as AC only when the battery reports charging.
            r.OnAc = s.PowerLineStatus == PowerLineStatus.Online
                     || (s.PowerLineStatus == PowerLineStatus.Unknown && r.Charging);
            int life = s.BatteryLifeRemaining;
            // The remaining time is only kept on battery; 0 or below, or 100 hours (360000 s) or
            // more, gives null.
            r.SecondsLeft = (r.OnAc || life <= 0 || life >= 360000) ? (int?)null : life;
            return r;
        }
    }

    // Asks WMI for whatever it can about watts: root\wmi BatteryStatus carries ChargeRate / DischargeRate in
    // milliwatts plus a live RemainingCapacity, and BatteryFullChargedCapacity gives the real full size.
    internal static class WmiRate
    {
        private const long UnknownRate = 0x80000000; // 2147483648 mW
        private const long UnknownCapacity = 0xFFFFFFFF;

        // Null when WMI has nothing. Fills in Watts, RemainingWh and FullWh where it can, and takes the
        // charging direction from the firmware's own flags rather than guessing from the rate sign.
        public static RateInfo Read(DateTime now)
        {
            // Rates and capacities come back in milliwatts and milliwatt-hours and are summed
            // across every battery row; no rows means null.
            List<Dictionary<string, object>> rows = Wmi.Query("root\\wmi",
                "SELECT ChargeRate, DischargeRate, RemainingCapacity, Charging, Discharging FROM BatteryStatus", 5000);
            if (rows.Count == 0) return null;
            RateInfo r = new RateInfo();
            r.Time = now;
            double ch = 0, dis = 0, rem = 0;
            bool seenCh = false, seenDis = false, seenRem = false, charging = false, discharging = false;
            foreach (Dictionary<string, object> row in rows)
            {
                // Rates go through Valid, which drops the sign, so direction comes only from the
                // Charging and Discharging flags.
                long? cRate = Valid(Wmi.Long(row, "ChargeRate"));
                long? dRate = Valid(Wmi.Long(row, "DischargeRate"));
                long? remCap = Wmi.Long(row, "RemainingCapacity");
                // Summed across batteries.
                if (cRate.HasValue) { ch += cRate.Value; seenCh = true; }
                if (dRate.HasValue) { dis += dRate.Value; seenDis = true; }
                // Capacity values that are zero or less, the all-ones unknown value, or 10,000,000
                // or more are skipped.
                if (remCap.HasValue && remCap.Value > 0 && remCap.Value != UnknownCapacity && remCap.Value < 10000000) { rem += remCap.Value; seenRem = true; }
                if (Wmi.Bool(row, "Charging") == true) charging = true;
                if (Wmi.Bool(row, "Discharging") == true) discharging = true;
            }
            // For example, two batteries discharging at 7000 and 5000 mW give Watts of -12. When a
            // flag is set but no usable rate was seen, Watts is left unset; when neither flag is
            // set, it is 0.
            if (charging && seenCh && ch > 0) r.Watts = ch / 1000.0;
            else if (discharging && seenDis && dis > 0) r.Watts = -dis / 1000.0;
            else if (!charging && !discharging) r.Watts = 0;
            if (seenRem) r.RemainingWh = rem / 1000.0;

            List<Dictionary<string, object>> full = Wmi.Query("root\\wmi",
                "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity", 5000);
            double f = 0;
            bool seenF = false;
            foreach (Dictionary<string, object> row in full)
            {
                long? v = Wmi.Long(row, "FullChargedCapacity");
                // Uses the same filters as RemainingCapacity; FullWh stays unset when no battery
                // gives a usable value.
                if (v.HasValue && v.Value > 0 && v.Value != UnknownCapacity && v.Value < 10000000) { f += v.Value; seenF = true; }
            }
            if (seenF) r.FullWh = f / 1000.0;
            return r;
        }

        // The firmware reports 0x80000000 ("unknown") on some machines; rates above 500 W are dropped as well.
        private static long? Valid(long? v)
        {
            // Both signs of the unknown marker are rejected.
            if (v == null || v.Value == UnknownRate || v.Value == -UnknownRate) return null;
            long a = Math.Abs(v.Value);
            // For example, -15000 becomes 15000 and 600000 becomes null.
            return a <= 500000 ? a : (long?)null;
        }
    }
}
