/*
 * A card that edits a bound AlarmSettings object: five alert tiles (four fixed levels plus one
 * whose level comes from a stepper), switch rows for how an alert is delivered with their attached
 * controls, and a sign-in startup row. Bind pushes the settings into the controls while the
 * suppress flag mutes their handlers; afterwards each handler writes its value straight back into
 * the same settings object and raises Changed. One Arrange pass both measures the height (apply
 * false) and, with apply true, places the children and records the Y positions that PaintContent
 * draws at. Startup state arrives separately through SetStartup, and the startup switch only
 * reports the request through StartupToggled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Alarm {
  #region <<  Setting cards  >>

  // Which edges can trigger an alert, each with its own accent
  sealed class AlertSettingsCard : CardBase {
    /// <summary>
    /// Raised by RaiseChanged after a value has been written into the bound settings, right after
    /// the card repaints.
    /// </summary>
    public event Action Changed;
    /// <summary>
    /// Carries the requested new state; the switch stays disabled with a pending caption until
    /// SetStartup reports the result.
    /// </summary>
    public event Action<bool> StartupToggled;

    // Plays the chosen alert sound as a test
    public Action TestSound { get; set; }

    // Shows why staying between the two levels helps the battery
    public Action LearnMore { get; set; }

    // Opens the system's startup settings
    public Action OpenStartupSettings { get; set; }

    // Why a low percentage helps batteries
    public const string Explain = "20% and 80% are on by default: lithium batteries wear fastest when they sit full or run nearly empty, so staying in between helps them last longer.";

    /// <summary>
    /// Drawn under the delivery rows; Arrange counts its wrapped height, so a longer text pushes
    /// the startup section down.
    /// </summary>
    const string BusyNote = "In full-screen apps, games and presentations you get the notification only, without sound or pop-up.";

    // One alert that can be switched on, off, or customised
    sealed class Tile {
      /// <summary>
      /// OnTileToggled picks the settings property from this id; any id other than the four fixed
      /// ones writes CustomOn.
      /// </summary>
      public string Id;                // low20, high80, high90, full100, custom
      public int Percent;              // the level it watches for
      public AlertDir Dir;
      /// <summary>
      /// Marks the tile that hosts the custom stepper: clicks on the stepper don't flip it, and it
      /// paints "CUSTOM" instead of a percentage.
      /// </summary>
      public bool Custom;              // holds the number ribbon rather than a fixed percentage
      public ToggleSwitch Toggle;
      /// <summary>
      /// Set only by Arrange with apply true; while empty, PaintTile skips the tile and no click
      /// can hit it.
      /// </summary>
      public Rectangle Bounds;
    }
    /// <summary>
    /// Bind and UpdateCustomTile reach tiles by index 0 to 4, so this order must match the AddTile
    /// calls in the constructor.
    /// </summary>
    readonly List<Tile> tiles = new List<Tile>();

    // A setting with its switch and an optional lower block (checkbox pattern)
    sealed class Row {
      public ToggleSwitch Toggle;
      public string Label, Caption;
      /// <summary>
      /// Label and caption area from the last applied layout; its width is the width the caption
      /// was measured at.
      /// </summary>
      public Rectangle Text;            // filled during layout
      /// <summary>
      /// For the start row, ArrangeRow ignores this list and uses the startup button only while
      /// startupLink is set.
      /// </summary>
      public readonly List<Control> Extras = new List<Control>();
    }

    readonly Stepper custom;

    readonly Row notify, sound, popup, quiet, start;
    readonly Segmented soundChoice;
    readonly Stepper repeats, quietFrom, quietTo;
    readonly TinyLabel quietToLabel;
    readonly FlatButton test, learnMore, startupSettings;

    AlarmSettings settings;
    StartupInfo startup;
    /// <summary>
    /// True while Bind or SetStartup push values into controls, so their handlers neither write
    /// back nor raise events.
    /// </summary>
    bool suppress;
    bool demo, startupLink;
    string note;
    /// <summary>
    /// The last theme pushed to the children; ApplyTheme compares by reference and skips the loop
    /// when it hasn't changed.
    /// </summary>
    Theme applied;

    /// <summary>
    /// Recorded by Arrange with apply true and read by PaintContent; they stay zero until the first
    /// layout.
    /// </summary>
    int sec1Y, sec2Y, sec3Y, explainY, noteY, busyY;

    public AlertSettingsCard(Theme t) : base(t) {
      Title = "Alerts";
      TitleNote = "Saved automatically";
      Span = 8;

      // The four everyday alerts: plug in at the low end, unplug at the high end
      AddTile(t, "low20",    20,  AlertDir.Low);
      AddTile(t, "high80",   80,  AlertDir.High);
      AddTile(t, "high90",   90,  AlertDir.High);
      AddTile(t, "full100", 100,  AlertDir.High);

      // One spot the buyer chooses, switched on when they need it
      var c = AddTile(t, "custom", 85, AlertDir.High);
      // Only this tile gets the stepper placed inside it and the direction suffix on its caption.
      c.Custom = true;

      custom = new Stepper(t, "Custom alert level", 5, 100, 1, 85, suffix: v => v + "%", widest: "100%");
      // Writes CustomPercent first, then UpdateCustomTile recomputes the tile's percent, direction
      // and colours before listeners hear of it.
      custom.ValueChanged += (s, e) => { if (!suppress && settings != null) { settings.CustomPercent = custom.Value; UpdateCustomTile(); RaiseChanged(); } };
      Controls.Add(custom);

      // How it alerts
      notify = NewRow(t, "Windows notification", "A notification in the corner of the screen that stays in the notification center.");
      // Left null here; UpdateCaptions at the end of the constructor fills it from the repeat
      // count.
      sound  = NewRow(t, "Sound", null);   // captioned in UpdateCaptions
      popup  = NewRow(t, "Pop-up", "A small window at the bottom right with Dismiss and Snooze 5 min. It never takes the focus.");
      quiet  = NewRow(t, "Quiet hours", "No sound or pop-up between these times; the notification arrives silently.");
      start  = NewRow(t, "Start at sign-in", "Checking…");

      soundChoice = new Segmented(t, "Alert sound", AlarmSettings.SoundLabels);
      soundChoice.SelectedChanged += (s, e) => {
        // Selected is used as an index into SoundIds, so SoundLabels and SoundIds must line up
        // index for index.
        if (!suppress && settings != null) { settings.SoundName = AlarmSettings.SoundIds[soundChoice.Selected]; RaiseChanged(); }
      };
      repeats = new Stepper(t, "Times the sound plays", 1, 10, 1, 3, suffix: v => v + "×", widest: "10×");
      repeats.ValueChanged += (s, e) => {
        // The repeat count changes the sound caption's wording, and so maybe its wrapped height,
        // so the page is reflowed, not only repainted.
        if (!suppress && settings != null) { settings.SoundRepeats = repeats.Value; UpdateCaptions(); RaiseChanged(); Relayout(); }
      };
      test = new FlatButton(t, "Test", ButtonKind.Secondary, Glyphs.Play) { Compact = true };
      test.Click += (s, e) => { if (TestSound != null) TestSound(); };
      sound.Extras.Add(soundChoice); sound.Extras.Add(repeats); sound.Extras.Add(test);

      // Values are minutes since midnight, in 30-minute steps up to 23:30; the defaults 22 * 60 =
      // 1320 and 7 * 60 = 420 show as 22:00 and 07:00.
      quietFrom = new Stepper(t, "Quiet hours start", 0, 23 * 60 + 30, 30, 22 * 60, suffix: Txt.ClockMinutes, widest: "00:00", clock: true);
      quietTo   = new Stepper(t, "Quiet hours end",   0, 23 * 60 + 30, 30,  7 * 60, suffix: Txt.ClockMinutes, widest: "00:00", clock: true);
      quietToLabel  = new TinyLabel(t, "to");
      quietFrom.ValueChanged += (s, e) => { if (!suppress && settings != null) { settings.QuietFrom = quietFrom.Value; RaiseChanged(); } };
      quietTo.ValueChanged   += (s, e) => { if (!suppress && settings != null) { settings.QuietTo = quietTo.Value; RaiseChanged(); } };
      quiet.Extras.Add(quietFrom); quiet.Extras.Add(quietToLabel); quiet.Extras.Add(quietTo);

      // Hidden until SetStartup sees the DisabledByUser state.
      startupSettings = new FlatButton(t, "Open Startup settings", ButtonKind.Link, Glyphs.Settings) { Compact = true, Visible = false };
      startupSettings.Click += (s, e) => { if (OpenStartupSettings != null) OpenStartupSettings(); };
      start.Extras.Add(startupSettings);

      learnMore = new FlatButton(t, "Why it helps", ButtonKind.Link, Glyphs.Info) { Compact = true };
      learnMore.Click += (s, e) => { if (LearnMore != null) LearnMore(); };

      // Parents the extras of the sound, quiet and start rows; buttons go through AddButton, other
      // controls are added directly. Notify and popup have no extras.
      foreach (var r in new[] { sound, quiet, start }) foreach (var extra in r.Extras) {
        var b = extra as FlatButton; if (b != null) AddButton(b); else Controls.Add(extra);
      }
      // Not part of any row; Arrange puts it to the right of the explanation text.
      AddButton(learnMore);

      notify.Toggle.Toggled += (s, e) => { if (!suppress && settings != null) { settings.Notify = notify.Toggle.On; RaiseChanged(); } };
      // Sound and quiet also enable or disable their attached controls to match the new switch
      // state.
      sound.Toggle.Toggled  += (s, e) => { if (!suppress && settings != null) { settings.Sound = sound.Toggle.On; EnableExtras(); RaiseChanged(); } };
      popup.Toggle.Toggled  += (s, e) => { if (!suppress && settings != null) { settings.Popup = popup.Toggle.On; RaiseChanged(); } };
      quiet.Toggle.Toggled  += (s, e) => { if (!suppress && settings != null) { settings.QuietOn = quiet.Toggle.On; EnableExtras(); RaiseChanged(); } };
      // This switch never touches settings; it disables itself and shows a pending caption until
      // SetStartup sets the real state and re-enables it per CanToggle.
      start.Toggle.Toggled  += (s, e) => {
        if (suppress) return;
        start.Toggle.Enabled = false; start.Caption = start.Toggle.On ? "Turning on…" : "Turning off…";
        Relayout();
        if (StartupToggled != null) StartupToggled(start.Toggle.On);
      };

      UpdateCaptions();
    }

    // Creates one alert tile with its switch
    Tile AddTile(Theme t, string id, int pct, AlertDir dir) {
      var tile = new Tile { Id = id, Percent = pct, Dir = dir };
      tile.Toggle = new ToggleSwitch(t, id == "custom" ? "Custom alert" : pct + "% alert");
      // Low alerts use amber and high alerts green, the same split TileBack uses for the tile
      // fill.
      tile.Toggle.OnColor = dir == AlertDir.Low ? Palette.Amber : Palette.Green;
      tile.Toggle.Toggled += (s, e) => OnTileToggled(tile);
      Controls.Add(tile.Toggle);
      tiles.Add(tile);
      return tile;
    }

    Row NewRow(Theme t, string label, string caption) {
      var r = new Row { Label = label, Caption = caption };
      r.Toggle = new ToggleSwitch(t, label);
      Controls.Add(r.Toggle);
      return r;
    }

    void OnTileToggled(Tile tile) {
      // Changes made while suppressed or before Bind never reach settings.
      if (suppress || settings == null) return;
      bool on = tile.Toggle.On;
      switch (tile.Id) {
        case "low20":   settings.Low20 = on; break;
        case "high80":  settings.High80 = on; break;
        case "high90":  settings.High90 = on; break;
        case "full100": settings.Full100 = on; break;
        default:        settings.CustomOn = on; break;
      }
      ApplyTileColors();
      RaiseChanged();
    }

    void RaiseChanged() { Invalidate(); if (Changed != null) Changed(); }

    // A change of measured height has to reflow the page rather than only repaint this card
    void Relayout() {
      // When the card is not inside an AppWindow, only its own children are laid out again.
      var f = FindForm() as AppWindow;
      if (f != null) f.Relayout();
      LayoutChildren();
      Invalidate();
    }

    public void Bind(AlarmSettings s, bool isDemo) {
      // suppress is set before any control is touched, so the setters below don't echo back into
      // settings.
      settings = s; demo = isDemo; suppress = true;
      try {
        tiles[0].Toggle.On = s.Low20;
        tiles[1].Toggle.On = s.High80;
        tiles[2].Toggle.On = s.High90;
        tiles[3].Toggle.On = s.Full100;
        tiles[4].Toggle.On = s.CustomOn;
        // Its handler is muted here, so UpdateCustomTile is called explicitly to keep the tile's
        // percent and direction in step.
        custom.Value = s.CustomPercent;
        UpdateCustomTile();
        notify.Toggle.On = s.Notify;
        sound.Toggle.On = s.Sound;
        popup.Toggle.On = s.Popup;
        quiet.Toggle.On = s.QuietOn;
        // An unknown SoundName gives IndexOf -1, which Math.Max turns into 0, the first sound.
        soundChoice.Selected = Math.Max(0, Array.IndexOf(AlarmSettings.SoundIds, s.SoundName));
        repeats.Value = s.SoundRepeats;
        quietFrom.Value = s.QuietFrom; quietTo.Value = s.QuietTo;
      } finally { suppress = false; }
      // These are done by hand after the values are in, because the handlers that normally call
      // them were muted.
      EnableExtras();
      UpdateCaptions();
      ApplyTileColors();
      // In the demo, SetStartup(null) takes its demo branch and locks the startup row; otherwise
      // the row keeps its state until the caller reports one.
      if (demo) SetStartup(null);
      Invalidate();
    }

    public void SetStartup(StartupInfo info) {
      startup = info; suppress = true;
      try {
        // The demo branch wins whatever info holds, including null.
        if (demo) { start.Toggle.On = false; start.Toggle.Enabled = false; start.Caption = "Available with your own battery (not in the demo)."; startupLink = false; }
        else if (info == null) {
          // A null info while not in the demo means the state is not known yet: the switch stays
          // disabled.
          start.Toggle.Enabled = false; start.Caption = "Checking…"; startupLink = false;
        } else {
          start.Toggle.On = info.IsOn;
          start.Toggle.Enabled = info.CanToggle;
          start.Caption = info.Detail;
          // The link to the system settings appears only when the user has switched the app off
          // there.
          startupLink = info.State == StartupState.DisabledByUser;
        }
        startupSettings.Visible = startupLink;
      } finally { suppress = false; }
      // The caption and the link's visibility both change the start row's height, so the page is
      // reflowed.
      Relayout();
    }

    // A short message shown beneath the explanation
    public void SetNote(string text) {
      // An unchanged text skips the reflow; a null or empty note takes no space in Arrange.
      if (text == note) return;
      note = text;
      Relayout();
    }

    // The custom tile reflects whichever way its number points
    void UpdateCustomTile() {
      var ct = tiles[4];
      ct.Percent = custom.Value;
      // CustomDir decides from the value whether the tile behaves as a low or high alert, and the
      // colours follow.
      ct.Dir = AlarmSettings.CustomDir(custom.Value);
      ct.Toggle.OnColor = ct.Dir == AlertDir.Low ? Palette.Amber : Palette.Green;
      ApplyTileColors();
    }

    // Some wording depends on a choice, so it is rebuilt rather than fixed
    void UpdateCaptions() {
      int reps = repeats.Value;
      // With reps 3 the caption ends "3 times at most."; with 1 or less it says the sound plays
      // once.
      sound.Caption = reps <= 1
        ? "Plays a gentle sound once."
        : "Plays a gentle sound, then every 30 s until you dismiss it, " + reps + " times at most.";
    }

    void EnableExtras() {
      bool snd = sound.Toggle.On;
      soundChoice.Enabled = snd; repeats.Enabled = snd;
      bool q = quiet.Toggle.On;
      quietFrom.Enabled = q; quietTo.Enabled = q; quietToLabel.Enabled = q;
      Invalidate();
    }

    // ---- sizing ----
    int TileHeight { get { return T.S(96); } }
    int Gap { get { return T.S(12); } }
    /// <summary>
    /// Height of one line in the label font, used for each section heading.
    /// </summary>
    int LabelH { get { return Ui.Measure("A", T.Label).Height; } }

    void ApplyTheme() {
      if (ReferenceEquals(applied, T)) return;
      applied = T;
      foreach (Control c in Controls) {
        var tc = c as ThemedControl; if (tc != null) tc.SetTheme(T);
        var tl = c as TinyLabel; if (tl != null) tl.SetTheme(T);
      }
    }

    /// <summary>
    /// Runs the full layout with apply false, so the height is computed without moving any control.
    /// </summary>
    public override int MeasureHeight(int width) { ApplyTheme(); return Arrange(width, false); }
    protected override void LayoutChildren() {
      // Skipped while the card has no width yet.
      if (Width <= 0) return;
      ApplyTheme();
      Arrange(Width, true);
    }

    // How many tiles fit across: five when there is room, fewer on a narrow window
    int Columns(int inner) {
      // With five tiles, five columns give one row, three columns give two rows and two columns
      // give three rows.
      if (inner >= T.S(640)) return 5;
      if (inner >= T.S(380)) return 3;
      return 2;
    }

    int Arrange(int width, bool apply) {
      // inner never drops below T.S(220), even on a narrower card.
      int inner = Math.Max(T.S(220), width - Pad * 2), x0 = Pad;
      int y = Pad + TitleHeight;

      if (apply) sec1Y = y;
      y += LabelH + T.S(10);

      int cols = Columns(inner);
      // If inner is 700 and Gap is 12, five columns give (700 - 48) / 5 = 130 per tile; rows
      // rounds up, (5 + 4) / 5 = 1.
      int w = (inner - Gap * (cols - 1)) / cols;
      int rows = (tiles.Count + cols - 1) / cols;
      // The custom tile holds its number ribbon inside the tile
      for (int i = 0; i < tiles.Count; i++) {
        var tile = tiles[i];
        // Tile i sits in column i % cols and row i / cols; with three columns, the custom tile
        // (index 4) is row 1, column 1.
        var r = new Rectangle(x0 + (i % cols) * (w + Gap), y + (i / cols) * (TileHeight + Gap), w, TileHeight);
        if (apply) {
          tile.Bounds = r;
          tile.Toggle.Location = new Point(r.Right - T.S(12) - tile.Toggle.Width, r.Top + T.S(12));
          tile.Toggle.BackColor = TileBack(tile);
          if (tile.Custom) {
            custom.Location = new Point(r.Left + T.S(12), r.Top + T.S(32));
            custom.BackColor = TileBack(tile);
          }
        }
      }
      y += rows * TileHeight + (rows - 1) * Gap + T.S(12);

      int learnMoreW = learnMore.Width;
      // PaintContent recomputes this same width, so both must change together or the text is drawn
      // at a different wrap than measured.
      int explainW = Math.Max(T.S(120), inner - learnMoreW - T.S(12));
      int exH = Ui.WrappedHeight(Explain, T.Small, explainW);
      if (apply) { explainY = y; learnMore.Location = new Point(x0 + inner - learnMoreW, y - T.S(6)); }
      // The block takes the taller of the wrapped text and the link button.
      y += Math.Max(exH, learnMore.Height - T.S(10));

      if (!string.IsNullOrEmpty(note)) {
        y += T.S(8);
        if (apply) noteY = y;
        // Measured at inner - T.S(24), matching the width PaintContent uses beside the icon.
        y += Ui.WrappedHeight(note, T.Small, inner - T.S(24));
      }

      y += T.S(22);
      if (apply) sec2Y = y;
      y += LabelH + T.S(4);
      foreach (var r in new[] { notify, sound, popup, quiet }) y = ArrangeRow(r, x0, y, inner, apply);

      y += T.S(2);
      if (apply) busyY = y;
      y += Ui.WrappedHeight(BusyNote, T.Small, inner) + T.S(22);
      if (apply) sec3Y = y;
      y += LabelH + T.S(4);
      // The start row is arranged last; its bottom decides the card's height.
      y = ArrangeRow(start, x0, y, inner, apply);

      return y + Pad - T.S(10);
    }

    int ArrangeRow(Row r, int x0, int y, int inner, bool apply) {
      int textX = x0 + r.Toggle.Width + T.S(14);
      int textW = x0 + inner - textX;
      // For the start row, the button counts only while startupLink is set; otherwise the row has
      // no extras.
      var extras = ReferenceEquals(r, start)
        ? (startupLink ? new List<Control> { startupSettings } : new List<Control>())
        : r.Extras;
      int extrasW = 0; foreach (var c in extras) extrasW += c.Width;
      extrasW += T.S(8) * Math.Max(0, extras.Count - 1);

      // Extras go inline only if the caption width left beside them is at least the wider of the
      // label and T.S(230); with textW 500 and extras 200, 500 - 200 - 18 = 282 passes.
      bool inline = extras.Count > 0 && !(textW - extrasW - T.S(18) < Math.Max(Ui.Measure(r.Label, T.BodyBold).Width, T.S(230)));
      var captionW = inline ? textW - extrasW - T.S(18) : textW;

      int titleH = Ui.Measure("Ag", T.BodyBold).Height;
      int capH   = string.IsNullOrEmpty(r.Caption) ? 0 : T.S(2) + Ui.WrappedHeight(r.Caption, T.Small, captionW);
      int top = y + T.S(10);
      int textH = titleH + capH;
      // An inline row is at least T.S(30) tall; a stacked one at least as tall as its toggle.
      int rowH = Math.Max(textH, inline ? T.S(30) : r.Toggle.Height);
      if (apply) {
        r.Toggle.Location = new Point(x0, top + (titleH - r.Toggle.Height) / 2 + T.S(1));
        // Width is captionW, so PaintRow wraps the caption at the same width it was measured at.
        r.Text = new Rectangle(textX, top, captionW, textH);
      }
      int bottom = top + rowH;
      if (extras.Count > 0) {
        if (inline) {
          int ex = x0 + inner - extrasW;
          foreach (var c in extras) {
            // Each control is centred in the row height, capped at T.S(44), then lifted by T.S(2).
            if (apply) c.Location = new Point(ex, top + (Math.Min(rowH, T.S(44)) - c.Height) / 2 - T.S(2));
            ex += c.Width + T.S(8);
          }
        } else {
          // Too narrow for one strip: stack the chips beneath the caption
          int ey = top + textH + T.S(8);
          int ex = textX;
          foreach (var c in extras) {
            // A control that would overflow starts a new line T.S(38) lower, unless it is already
            // first on its line.
            if (ex + c.Width > x0 + inner && ex > textX) { ex = textX; ey += T.S(38); }
            if (apply) c.Location = new Point(ex, ey);
            ex += c.Width + T.S(8);
          }
          // The row ends below the last line of controls rather than at rowH.
          bottom = ey + T.S(30);
        }
      }
      return bottom + T.S(10);
    }

    // Each tile takes its family's own colour once it is switched on
    void ApplyTileColors() {
      foreach (var tile in tiles) {
        tile.Toggle.BackColor = TileBack(tile);
        tile.Toggle.Invalidate();
        if (tile.Custom) { custom.BackColor = TileBack(tile); custom.Invalidate(); }
      }
      Invalidate();
    }

    /// <summary>
    /// The same colour fills the tile and backs its toggle and the stepper, so they blend with it.
    /// </summary>
    Color TileBack(Tile t) { return t.Toggle.On ? Palette.Soft(t.Dir == AlertDir.Low ? Tone.Warn : Tone.Good) : Palette.GreySoft; }

    protected override void OnMouseClick(MouseEventArgs e) {
      base.OnMouseClick(e);
      // Only left clicks flip tiles, and only the first tile hit is flipped.
      if (e.Button != MouseButtons.Left) return;
      // Anywhere on a tile except its ribbon switches the alert on or off
      foreach (var tile in tiles)
        if (tile.Bounds.Contains(e.Location) && !(tile.Custom && custom.Bounds.Contains(e.Location))) { tile.Toggle.Flip(); return; }
    }

    // ---- painting ----
    protected override void PaintContent(Graphics g) {
      // Painting reuses the positions recorded by the last applied Arrange.
      int x0 = Pad, inner = Width - Pad * 2;
      Section(g, "REMIND ME AT", x0, sec1Y);
      foreach (var tile in tiles) PaintTile(g, tile);

      int explainW = Math.Max(T.S(120), inner - learnMore.Width - T.S(12));
      Ui.Wrapped(g, Explain, T.Small, Palette.Muted, new Rectangle(x0, explainY, explainW, Ui.WrappedHeight(Explain, T.Small, explainW)));
      if (!string.IsNullOrEmpty(note)) {
        Ui.StatusIcon(g, Tone.Info, new RectangleF(x0, noteY + T.F(1), T.F(15), T.F(15)));
        Ui.Wrapped(g, note, T.Small, Palette.Ink(Tone.Info), new Rectangle(x0 + T.S(22), noteY, inner - T.S(24), Ui.WrappedHeight(note, T.Small, inner - T.S(24))));
      }

      Section(g, "HOW TO ALERT ME", x0, sec2Y);
      foreach (var r in new[] { notify, sound, popup, quiet }) PaintRow(g, r);
      Ui.Wrapped(g, BusyNote, T.Small, Palette.Faint, new Rectangle(x0, busyY, inner, Ui.WrappedHeight(BusyNote, T.Small, inner)));

      Section(g, "WHEN YOU SIGN IN", x0, sec3Y);
      PaintRow(g, start);
    }

    void Section(Graphics g, string text, int x, int y) {
      Ui.TextFit(g, text, T.Label, Palette.Muted, x, y, Width - Pad * 2);
    }

    void PaintRow(Graphics g, Row r) {
      var rect = r.Text; bool on = r.Toggle.On;
      // A label turns muted only when its switch is both disabled and off.
      Ui.TextFit(g, r.Label, T.BodyBold, (r.Toggle.Enabled || on) ? Palette.Text : Palette.Muted, rect.Left, rect.Top, rect.Width);
      if (string.IsNullOrEmpty(r.Caption)) return;
      // Measured the same way as in ArrangeRow, so the caption starts where the layout expected.
      int titleH = Ui.Measure("Ag", T.BodyBold).Height;
      int capH   = Ui.WrappedHeight(r.Caption, T.Small, rect.Width);
      Ui.Wrapped(g, r.Caption, T.Small, Palette.Muted, new Rectangle(rect.Left, rect.Top + titleH + T.S(2), rect.Width, capH));
    }

    // One alert tile: toggle, percentage, and where it watches for it
    void PaintTile(Graphics g, Tile t) {
      var r = t.Bounds;
      // A tile not yet laid out has empty bounds and is not drawn.
      if (r.IsEmpty) return;
      bool on = t.Toggle.On;
      Tone tone = t.Dir == AlertDir.Low ? Tone.Warn : Tone.Good;
      // The half-pixel inset keeps the one-pixel outline on whole pixels inside the bounds.
      var f = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1);
      float rad = T.F(10);
      Ui.Fill(g, TileBack(t), f, rad);
      Ui.Stroke(g, on ? Palette.Line(tone) : Palette.Border, 1, f, rad);

      // Every tile opens in the same place: its figure at the top, where it watches for it beneath
      int x = r.Left + T.S(14);

      // The direction words take their own line at the bottom, keeping the figures on one baseline
      int capTop = r.Bottom - T.S(12) - Ui.Measure("Ag", T.SmallBold).Height;
      // Low tiles say "Plug in"; high tiles at 100 or more say "Unplug when full"; others say
      // "Unplug".
      string cap = t.Dir == AlertDir.Low ? "Plug in" : (t.Percent >= 100 ? "Unplug when full" : "Unplug");
      if (t.Custom) {
        Ui.TextFit(g, "CUSTOM", T.Label, Palette.Muted, x, r.Top + T.S(14), r.Width - T.S(70));
        // Only the custom tile adds the battery state, since its direction follows its value.
        cap += t.Dir == AlertDir.Low ? " · on battery" : " · charging";
      } else {
        string pct = t.Percent + "%";
        // The figure fades when the alert is off; its width leaves room for the toggle at the
        // right.
        Ui.TextFit(g, pct, T.Big, on ? Palette.Text : Palette.Faint, x - T.S(2), r.Top + T.S(6), r.Width - T.S(64));
      }
      // The caption sits on a fixed line near the bottom, so every tile's direction words align.
      Ui.TextFit(g, cap, T.SmallBold, on ? Palette.Ink(tone) : Palette.Muted, x, capTop, r.Width - T.S(24));
    }
  }

  #endregion
}
