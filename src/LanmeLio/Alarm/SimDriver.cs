/*
 * Runs a test script against the agent on a simulated clock. Load parses the whole file into Steps
 * with offsets from a simulated start time, and throws before anything runs if a line is
 * malformed. Begin applies the steps due at offset zero, then starts a 15 ms WinForms timer. On
 * each tick, Run turns elapsed real time into a budget of simulated seconds. For each second it
 * applies the steps now due, advances the ManualClock and feeds the agent a second, plus a Poll on
 * each minute boundary. Apply maps each verb onto ScriptSource state or an Agent Sim* call. Finish
 * stops the timer and reports to the agent once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace LanmeLio.Alarm
{
    // Scripted battery/AC behaviour on a simulated clock: a test day that takes
    // a couple of minutes, runnable any number of times. The script declares
    // when the battery charges or drains, when the user plugs in, unplugs,
    // sleeps, clicks or pauses; the agent is driven second by second off the
    // simulated clock and polled once a simulated minute.
    //
    // Script grammar, one instruction per line, '#' starts a comment:
    //   start 13:30                 simulated time of "+0s" (default 12:00)
    //   speed fast | 600            simulated seconds per real second (600 = a day in 2.4 real minutes); default fast
    //   +15m <command>              relative to the previous step
    //   @35m <command>              absolute offset from the start
    //   30 dc idle                  battery 30%, unplugged, not charging; ac|dc and charging|idle are optional
    //   plug | unplug
    //   nobattery
    //   sleep ; resume [<percent> ...]
    //   click dismiss|snooze
    //   pause [1h] ; unpause
    //   busy [on]
    //   set ...                     handed to the agent
    //   note text runs to the end of line
    //   end
    sealed class SimDriver
    {
        public ManualClock Clock
        {
            get { return clock; }
        }

        public ScriptSource Source
        {
            get { return source; }
        }

        public bool Suspended
        {
            get { return suspended; }
        }

        // A script file. Offsets in the grammar are simulated. Malformed lines
        // throw FormatException - nothing is half run.
        public static SimDriver Load(string path)
        {
            SimDriver d = new SimDriver();
            // Default start is noon today. start and speed lines only set fields and are not
            // stored as steps, so their place in the file does not matter and the last one wins.
            d.start = DateTime.Today.AddHours(12);
            TimeSpan offset = TimeSpan.Zero;
            int lineNo = 0;
            // lineNo counts blank and comment lines too, so error messages point at the real file
            // line.
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                lineNo++;
                string line = raw;
                // '#' cuts the rest of the line anywhere, including inside note text.
                int comment = line.IndexOf('#');
                if (comment >= 0) line = line.Substring(0, comment);
                line = line.Trim();
                if (line.Length == 0) continue;

                string[] words = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                string verb = words[0];

                if (verb == "start")
                {
                    TimeSpan clockTime;
                    if (words.Length < 2 || !TimeSpan.TryParseExact(words[1], @"hh\:mm", CultureInfo.InvariantCulture, out clockTime))
                        throw new FormatException("line " + lineNo + ": start HH:mm");
                    d.start = DateTime.Today.Add(clockTime);
                    continue;
                }
                if (verb == "speed")
                {
                    // fast is stored as 0, the same as the unset default; Run treats any speed <=
                    // 0 as fast.
                    if (words.Length > 1 && words[1] == "fast") d.speed = 0;
                    else
                    {
                        double n;
                        if (words.Length <= 1 || !double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out n) || n <= 0)
                            throw new FormatException("line " + lineNo + ": speed fast|<number>");
                        d.speed = n;
                    }
                    continue;
                }

                int at = 0;
                // '+' adds to the running offset, '@' replaces it, and an unprefixed line reuses
                // the previous step's offset. For example, "+15m plug" then "+5m unplug" land at
                // 15m and 20m. Steps are kept in file order, not sorted, so a later "@10m note"
                // runs right after the 20m step.
                if (words[0].StartsWith("+", StringComparison.Ordinal)) { offset += ParseDuration(words[0].Substring(1), lineNo); at = 1; }
                else if (words[0].StartsWith("@", StringComparison.Ordinal)) { offset = ParseDuration(words[0].Substring(1), lineNo); at = 1; }
                // A prefix with no command after it, such as "+5m" alone, is an error.
                if (at >= words.Length) throw new FormatException("line " + lineNo + ": missing command");

                Step step = new Step();
                step.At = offset;
                step.Words = new string[words.Length - at];
                Array.Copy(words, at, step.Words, 0, step.Words.Length);
                step.Line = lineNo;
                step.Text = string.Join(" ", step.Words);
                d.steps.Add(step);
            }
            // The clock is set to the start time only once the whole file has parsed.
            d.clock.Now = d.start;
            return d;
        }

        // "1h30m", "90", "2h10"; a bare number is seconds
        public static TimeSpan ParseDuration(string s, int line)
        {
            // Digits and '.' build up a number, and each h, m or s letter closes it into seconds;
            // a trailing number counts as seconds. "1h30m" gives 3600 + 1800 = 5400 s, "2h10"
            // gives 7210 s and "90" gives 90 s. A letter with no number before it, any other
            // letter, or an empty string throws.
            double total = 0;
            string number = string.Empty;
            bool any = false;
            string lower = s.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char ch = lower[i];
                if (char.IsDigit(ch) || ch == '.') { number += ch; continue; }
                double n;
                if (number.Length == 0 || !double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out n))
                    throw new FormatException("line " + line + ": bad duration '" + s + "'");
                if (ch == 'h') total += n * 3600;
                else if (ch == 'm') total += n * 60;
                else if (ch == 's') total += n;
                else throw new FormatException("line " + line + ": bad duration '" + s + "'");
                number = string.Empty;
                any = true;
            }
            if (number.Length > 0)
            {
                double tail;
                if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out tail))
                    throw new FormatException("line " + line + ": bad duration '" + s + "'");
                total += tail;
                any = true;
            }
            if (!any) throw new FormatException("line " + line + ": bad duration '" + s + "'");
            return TimeSpan.FromSeconds(total);
        }

        /// <summary>
        /// One scripted command: its simulated offset, its words without the offset prefix, its
        /// source line for errors, and its text for agent notes.
        /// </summary>
        private sealed class Step
        {
            public TimeSpan At;
            public string[] Words;
            public int Line;
            public string Text;
        }

        /// <summary>
        /// Steps in file order; index is the next one to apply, and it only moves forward.
        /// </summary>
        private readonly List<Step> steps = new List<Step>();
        private readonly ManualClock clock = new ManualClock();
        private readonly ScriptSource source = new ScriptSource();
        private Timer timer;
        private Agent agent;
        private DateTime start;
        private DateTime realLast;
        private double speed;
        /// <summary>
        /// Simulated seconds still to spend; a fractional remainder carries over to the next tick.
        /// </summary>
        private double budget;
        private int index;
        private bool suspended;
        private bool finished;

        public DateTime StartTime { get { return start; } }

        public void Begin(Agent a)
        {
            agent = a;
            // A failing step at offset zero is noted and ends the script, as in Run.
            try { while (index < steps.Count && steps[index].At <= TimeSpan.Zero) Apply(steps[index++]); }
            catch (Exception ex)
            {
                LanmeLio.Kit.KitProgram.LogError(ex);
                agent.SimNote("ERROR " + ex.Message);
                Finish();
            }
            // Taken after the zero-offset steps so that setup time adds no budget.
            realLast = DateTime.UtcNow;
            timer = new Timer();
            // A WinForms timer raises Tick on the UI thread, so every agent call from Run happens
            // on that thread.
            timer.Interval = 15;
            timer.Tick += delegate { Run(); };
            timer.Start();
        }

        public void Stop()
        {
            if (timer != null) timer.Stop();
        }

        // ---- the simulation loop --------------------------------------------

        private void Run()
        {
            try
            {
                DateTime realNow = DateTime.UtcNow;
                // Fast mode gives each tick a flat 3600 simulated seconds. Otherwise the budget
                // grows by speed × real seconds: at speed 600 a 15 ms tick adds 9 seconds.
                if (speed <= 0) budget = 3600;
                else budget += speed * (realNow - realLast).TotalSeconds;
                realLast = realNow;

                while (budget >= 1 && !finished)
                {
                    while (index < steps.Count && steps[index].At <= (clock.Now - start) && !finished) Apply(steps[index++]);
                    if (finished) break;
                    // Once the last step has run, the script finishes at once; the clock never
                    // runs past it.
                    if (index >= steps.Count) { Finish(); break; }

                    budget -= 1;
                    clock.Now = clock.Now.AddSeconds(1);
                    // While suspended the clock still advances, but the agent gets neither seconds
                    // nor polls.
                    if (!suspended)
                    {
                        agent.SimSecond(clock.Now);
                        // The clock starts on a whole minute, so a poll comes every 60 simulated
                        // seconds.
                        if (clock.Now.Second == 0) agent.Poll();
                    }
                }
            }
            catch (Exception ex)
            {
                // A timer exception must never take the agent down mid-script -
                // log it, note it and end the script
                LanmeLio.Kit.KitProgram.LogError(ex);
                agent.SimNote("ERROR " + ex.Message);
                Finish();
            }
        }

        private void Finish()
        {
            // Finish can be reached from an end step, from running out of steps, or from an error,
            // so this guard makes it run once.
            if (finished) return;
            finished = true;
            if (timer != null) timer.Stop();
            agent.SimFinished();
        }

        // The grammar, as a switch: every command is one lower-cased verb
        private void Apply(Step s)
        {
            string[] w = s.Words;
            // Verbs are matched lower-cased.
            switch (w[0].ToLowerInvariant())
            {
                case "end":
                    Finish();
                    return;
                case "note":
                    agent.SimNote("NOTE " + string.Join(" ", w, 1, w.Length - 1));
                    return;
                case "plug":
                case "unplug":
                    source.OnAc = w[0].ToLowerInvariant() == "plug";
                    // Plugging in at 100% gives not charging; unplugging always clears charging.
                    source.Charging = source.OnAc && source.Percent < 100;
                    agent.SimPowerEvent(s.Text);
                    return;
                case "nobattery":
                    source.HasBattery = false;
                    agent.SimPowerEvent(s.Text);
                    return;
                case "sleep":
                    suspended = true;
                    agent.OnSuspend();
                    return;
                case "resume":
                    // The new state is set before suspended is cleared and OnResume is called, so
                    // the agent resumes onto the new reading.
                    if (w.Length > 1) SetState(w, 1, s.Line);
                    suspended = false;
                    agent.OnResume();
                    return;
                case "click":
                    if (w.Length < 2) throw new FormatException("line " + s.Line + ": click dismiss|snooze");
                    agent.SimClick(w[1].ToLowerInvariant());
                    return;
                case "pause":
                    // A pause with no duration lasts one hour; unpause sends a zero duration.
                    agent.SimPause(w.Length > 1 ? ParseDuration(w[1], s.Line) : TimeSpan.FromHours(1));
                    return;
                case "unpause":
                    agent.SimPause(TimeSpan.Zero);
                    return;
                case "busy":
                    // Only a second word of exactly "on" sets busy; a bare "busy" sends false.
                    agent.SimBusy(w.Length > 1 && w[1] == "on");
                    return;
                case "set":
                    agent.SimSet(w, s.Line);
                    return;
                default:
                    int pct;
                    // Any other line must start with a number to be a state line;
                    // NumberStyles.None rejects signs and spaces, so "-5" counts as an unknown
                    // command.
                    if (!int.TryParse(w[0], NumberStyles.None, CultureInfo.InvariantCulture, out pct)) throw new FormatException("line " + s.Line + ": unknown command '" + s.Text + "'");
                    SetState(w, 0, s.Line);
                    agent.SimPowerEvent(s.Text);
                    return;
            }
        }

        // words[at] is a percentage; the rest are optional ac/dc and charging/idle
        private void SetState(string[] w, int at, int line)
        {
            int pct;
            // NumberStyles.None already rules out negatives, so the valid range is 0 to 100.
            if (!int.TryParse(w[at], NumberStyles.None, CultureInfo.InvariantCulture, out pct) || pct > 100) throw new FormatException("line " + line + ": percentage 0-100 expected");
            // A state line always brings the battery back, undoing an earlier nobattery.
            source.HasBattery = true;
            source.Percent = pct;
            bool? ac = null, charging = null;
            for (int i = at + 1; i < w.Length; i++)
            {
                switch (w[i].ToLowerInvariant())
                {
                    case "ac": ac = true; break;
                    case "dc": ac = false; break;
                    case "charging": charging = true; break;
                    case "idle": charging = false; break;
                    default: throw new FormatException("line " + line + ": unknown word '" + w[i] + "'");
                }
            }
            if (ac.HasValue) source.OnAc = ac.Value;
            // With no ac or dc word, the AC state is left as it was. With no charging word,
            // charging follows pct < 100, and it is always false on DC. For example, "30 dc idle"
            // gives unplugged and not charging, "100 ac" gives not charging, and "80" while
            // plugged in gives charging.
            source.Charging = source.OnAc && (charging ?? pct < 100);
        }
    }
}
