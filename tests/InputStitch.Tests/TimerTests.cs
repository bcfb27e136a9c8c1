using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace InputStitch.Tests
{
    public class TimerTests
    {
        /// <summary>
        /// Turns a step into the short text the expected tables use: "reset " when Reset is set,
        /// then the names of the run and visibility commands, so Reset with Keep and Hide reads
        /// "reset Keep Hide".
        /// </summary>
        private static string Describe(TimerControlStep step)
        {
            return (step.Reset ? "reset " : "") + step.Run + " " + step.Visibility;
        }

        /// <summary>
        /// Each mode's nine entries are ordered key first: entries 0 to 2 are key 1 pressed from
        /// Ready, Running and Paused, entries 3 to 5 are key 2, and entries 6 to 8 are key 3. For
        /// example, SingleKeyCycle entry 1, "Pause Show", is key 1 pressed while Running.
        /// </summary>
        [Fact]
        public void EachControlModeResolvesEachKeyFromEachRunState()
        {
            // Per mode, the step for keys 1, 2 and 3 from Ready, Running and Paused.
            var expected = new Dictionary<TimerControlMode, string[]>
            {
                { TimerControlMode.Independent, new[] {
                    "Toggle Keep", "Toggle Keep", "Toggle Keep",
                    "reset Keep Keep", "reset Keep Keep", "reset Keep Keep",
                    "Keep Toggle", "Keep Toggle", "Keep Toggle" } },
                { TimerControlMode.SingleKeyCycle, new[] {
                    "Start Show", "Pause Show", "reset Keep Hide",
                    "Keep Keep", "Keep Keep", "Keep Keep",
                    "Keep Keep", "Keep Keep", "Keep Keep" } },
                { TimerControlMode.StartFinishPause, new[] {
                    "Start Show", "reset Keep Hide", "reset Keep Hide",
                    "Keep Keep", "Toggle Show", "Toggle Show",
                    "Keep Keep", "Keep Keep", "Keep Keep" } },
                { TimerControlMode.Basic, new[] {
                    "Toggle Show", "Toggle Show", "Toggle Show",
                    "reset Keep Hide", "reset Keep Hide", "reset Keep Hide",
                    "Keep Keep", "Keep Keep", "Keep Keep" } },
            };
            // This order must match the order inside each group of three in the expected arrays,
            // because the nested loops below build the actual list the same way.
            TimerRunState[] states = { TimerRunState.Ready, TimerRunState.Running, TimerRunState.Paused };
            foreach (var mode in expected)
            {
                // Only ControlMode is set, so the resolved step depends on nothing but mode, key
                // and state.
                var options = new TimerOptions { ControlMode = mode.Key };
                var actual = new List<string>();
                for (int key = 1; key <= 3; key++)
                    foreach (TimerRunState state in states) actual.Add(Describe(TimerControls.Resolve(options, key, state)));
                Assert.Equal(mode.Value, actual.ToArray());
            }
            // The keys each mode listens to, which the conflict check reads.
            Assert.Equal(new[] { 3, 1, 2, 2 }, expected.Keys.Select(m => TimerControls.ActiveKeys(new TimerOptions { ControlMode = m }).Length));

            // Custom: the rule's own step for the state, a copy of it, and nothing outside the list.
            var rule = new TimerShortcutRule
            {
                Hotkey = new TriggerSpec { Kind = InputKind.Keyboard, VirtualKey = 0x77 },
                Ready = new TimerControlStep { Run = TimerRunCommand.Start, Visibility = TimerVisibilityCommand.Show },
                Running = new TimerControlStep { Run = TimerRunCommand.Pause },
                Paused = new TimerControlStep { Reset = true, Visibility = TimerVisibilityCommand.Hide },
            };
            // The single rule becomes key 1. Key 2 has no rule, and the test expects it to resolve
            // to the neutral "Keep Keep" step.
            var custom = new TimerOptions { ControlMode = TimerControlMode.Custom, ShortcutRules = new List<TimerShortcutRule> { rule } };
            // The Running step sets no visibility, and it reads as Keep, which is the default of
            // an unset command.
            Assert.Equal(new[] { "Start Show", "Pause Keep", "reset Keep Hide", "Keep Keep" },
                new[] { Describe(TimerControls.Resolve(custom, 1, TimerRunState.Ready)), Describe(TimerControls.Resolve(custom, 1, TimerRunState.Running)),
                    Describe(TimerControls.Resolve(custom, 1, TimerRunState.Paused)), Describe(TimerControls.Resolve(custom, 2, TimerRunState.Ready)) });
            // Resolve must hand out a copy: if it returned the rule's own step, this assignment
            // would change rule.Ready and the next assertion would fail.
            TimerControls.Resolve(custom, 1, TimerRunState.Ready).Run = TimerRunCommand.Toggle;
            Assert.Equal(TimerRunCommand.Start, rule.Ready.Run);
            // Assert.Same requires the rule's own TriggerSpec object, and Single requires exactly
            // one active key for one rule.
            Assert.Same(rule.Hotkey, TimerControls.ActiveKeys(custom).Single());
        }

        [Fact]
        public void OneKeyCyclesTheDesktopOverlayThroughStartPauseAndResetAsTheMainWindowDrivesIt()
        {
            // Taken before the controller exists. It is called only after disposal, to read the
            // overlay lines the run wrote.
            Func<List<string>> log = StandIn.LogFromHere();
            // Each run gets a fresh frame folder. The variable is set before the controller is
            // built and is cleared once the controller is disposed.
            string frames = Path.Combine(Path.GetTempPath(), "inputstitch-frames-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(frames);
            Environment.SetEnvironmentVariable("INPUTSTITCH_FRAME_DIR", frames);
            // The red color is what the pixel scan at the end looks for in the last frame.
            var options = new TimerOptions { Enabled = true, ControlMode = TimerControlMode.SingleKeyCycle, TextTemplate = "Run {time}", Color = "#FF0000" };
            using (var owner = new Form())
            using (var timer = new TimerController(owner))
            {
                // Apply runs once. The loop then changes the same options object, as the main
                // window does.
                timer.Apply(options);
                var states = new List<TimerRunState>();
                var shown = new List<bool>();
                // Under SingleKeyCycle, key 1 gives Start Show from Ready, Pause Show from
                // Running, and reset Keep Hide from Paused, as the table test lists.
                for (int press = 0; press < 3; press++)
                {
                    // As ExecuteTimerControl does: the step for the current state, then the controller.
                    TimerControlStep step = TimerControls.Resolve(options, 1, timer.RunState);
                    // The options' Visible flag is updated from the step before Execute, so the
                    // flag and the controller agree after each press.
                    options.Visible = TimerControls.Visibility(step, options.Visible);
                    timer.Execute(step);
                    states.Add(timer.RunState);
                    shown.Add(timer.Visible);
                    // The 120 ms sleep while running leaves room for the 100 ms lower bound
                    // checked after the pause, with a 20 ms margin for timer granularity.
                    if (press == 0) Thread.Sleep(120);
                    if (press == 1) Assert.True(timer.Elapsed >= TimeSpan.FromMilliseconds(100));
                }
                // The reset returns the timer to Ready. The zero Elapsed afterwards shows that the
                // reset also cleared the time.
                Assert.Equal(new[] { TimerRunState.Running, TimerRunState.Paused, TimerRunState.Ready }, states.ToArray());
                Assert.Equal(new[] { true, true, false }, shown.ToArray());
                Assert.Equal(TimeSpan.Zero, timer.Elapsed);
            }
            // Cleared after disposal, so later tests in this process do not write frames into a
            // folder that is about to be deleted.
            Environment.SetEnvironmentVariable("INPUTSTITCH_FRAME_DIR", null);
            List<string> lines = log();
            // The last overlay line that is not a frame line must be a hide, which matches the
            // Hide in the reset step.
            Assert.Contains(lines, l => l.StartsWith("overlay show ", StringComparison.Ordinal));
            Assert.StartsWith("overlay hide ", lines.Last(l => l.StartsWith("overlay ", StringComparison.Ordinal) && !l.StartsWith("overlay frame", StringComparison.Ordinal)));
            // The last frame, as the overlay received it: its size, placement and red text.
            Match frame = Regex.Match(lines.Last(l => l.StartsWith("overlay frame ", StringComparison.Ordinal)), @"x=24 y=24 w=(\d+) h=(\d+) alpha=255 file=(\S+)");
            Assert.True(frame.Success);
            // The bitmap's size must equal the logged size, which ties the log line to the file
            // that was written.
            using (var picture = new Bitmap(frame.Groups[3].Value))
            {
                Assert.Equal(int.Parse(frame.Groups[1].Value), picture.Width);
                Assert.Equal(int.Parse(frame.Groups[2].Value), picture.Height);
                bool red = false;
                // The scan stops at the first pixel that is exactly red. Blended edge pixels do
                // not match, but any solid pixel of the text does.
                for (int x = 0; x < picture.Width && !red; x++)
                    for (int y = 0; y < picture.Height && !red; y++)
                        red = picture.GetPixel(x, y).ToArgb() == Color.Red.ToArgb();
                Assert.True(red);
            }
            // Runs after the Bitmap is disposed, so the frame file is no longer held open.
            Directory.Delete(frames, true);
        }

        [Fact]
        public void TimeTextFollowsTheFormatAndTheTemplate()
        {
            // One hour, 2 minutes, 5 seconds and 987 ms, or 3725.987 seconds in all.
            TimeSpan elapsed = new TimeSpan(0, 1, 2, 5, 987);
            Func<TimerTimeFormat, string, string> text = (format, template) =>
                TimerText.Format(elapsed, new TimerOptions { TimeFormat = format, TextTemplate = template });
            // Without an hours field the minutes run past 59: 1 h 2 min reads as 62. The
            // seconds-only format gives 3725.
            Assert.Equal("62:05.987", text(TimerTimeFormat.MinutesSecondsMilliseconds, "{time}"));
            Assert.Equal("01:02:05.987", text(TimerTimeFormat.HoursMinutesSecondsMilliseconds, "{time}"));
            Assert.Equal("3725.987", text(TimerTimeFormat.SecondsMilliseconds, "{time}"));
            // "{{" and "}}" give literal braces, and {hh}, {mm}, {ss} and {fff} are fields. The
            // unknown "{x}" and the trailing lone "{" pass through unchanged, as does the newline.
            // Next to {hh}, {mm} shows 02.
            Assert.Equal("{01h}\n02m 05.987 {x} {", text(TimerTimeFormat.MinutesSecondsMilliseconds, "{{{hh}h}}\n{mm}m {ss}.{fff} {x} {"));
            // Parts: only visible ones, minutes wrap under a visible hours part, fewer digits cut.
            var options = new TimerOptions { TimeFormat = TimerTimeFormat.HoursMinutesSecondsMilliseconds };
            // CreateParts builds the part list for the format. With every part visible, the text
            // equals the plain format's.
            options.Parts = TimerText.CreateParts(options);
            Assert.Equal("01:02:05.987", TimerText.Format(elapsed, options));
            // With the first two parts hidden, the text has no hours and the minutes read 62. Two
            // digits on the last part cut 987 to 98, so the value is truncated, not rounded to 99.
            options.Parts[0].Visible = options.Parts[1].Visible = false;
            options.Parts.Last().Digits = 2;
            Assert.Equal("62:05.98", TimerText.Format(elapsed, options));
        }

        [Fact]
        public void RtssBackendWritesItsEntryToTheStandInsSegmentAndReleasesItOnDispose()
        {
            // The atlas subfolder receives the glyph atlas files. INPUTSTITCH_SHM_DIR is set
            // before any controller exists, so the backend looks for shared memory in this folder.
            string folder = Path.Combine(Path.GetTempPath(), "inputstitch-rtss-" + Guid.NewGuid().ToString("N"));
            string atlases = Path.Combine(folder, "atlas");
            Directory.CreateDirectory(atlases);
            Environment.SetEnvironmentVariable("INPUTSTITCH_SHM_DIR", folder);
            var options = new TimerOptions { Enabled = true, Backend = TimerBackend.Rtss, X = 40, Y = 30 };
            // Every controller below builds its RTSS backend through this factory, with the test's
            // atlas folder.
            Func<TimerOptions, TimerRtss> factory = value => new TimerRtss(value, TimerRtssMemory.Open, atlases);
            using (var timer = new TimerController(null, factory))
            {
                timer.Apply(options);
                Assert.Equal("RtssNotRunning", timer.Status);
            }
            var output = new List<string>();
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RtssStandIn.exe") + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            start.EnvironmentVariables["INPUTSTITCH_SHM_DIR"] = folder;
            using (Process rtss = Process.Start(start))
            {
                // Output lines arrive on another thread, so the list is locked when adding and
                // when searching.
                rtss.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
                rtss.BeginOutputReadLine();
                // Polls every 20 ms for up to 20 seconds and returns the first line ever received
                // with the prefix. That is why "osd 1 " is awaited before the cleared line can
                // exist.
                Func<string, string> wait = prefix =>
                {
                    DateTime deadline = DateTime.UtcNow.AddSeconds(20);
                    while (DateTime.UtcNow < deadline)
                    {
                        lock (output)
                        {
                            string line = output.FirstOrDefault(l => l.StartsWith(prefix, StringComparison.Ordinal));
                            if (line != null) return line;
                        }
                        Thread.Sleep(20);
                    }
                    throw new TimeoutException("The RTSS stand-in did not show: " + prefix);
                };
                // Waiting for ready first keeps the second controller from meeting the same
                // not-running state as the first.
                wait("rtss ready");
                string atlas;
                using (var timer = new TimerController(null, factory))
                {
                    timer.Apply(options);
                    Assert.Equal("", timer.Status);
                    atlas = timer.Rtss.AtlasPath;
                    Assert.True(File.Exists(atlas));
                    // Slot 0 is left to RTSS; the entry names this process and places the glyphs.
                    string shown = wait("osd 1 ");
                    // The entry's name includes this process's id.
                    Assert.StartsWith("osd 1 InputStitch.Timer." + Process.GetCurrentProcess().Id + ".", shown);
                    Assert.Contains("<LI=\"" + atlas + "\">", shown);
                    // 40,30 are the X and Y set in the options.
                    Assert.Contains("<P=40,30><L0><I=", shown);
                }
                // Leaving the using disposes the controller. Disposal must clear slot 1 and delete
                // the atlas file.
                wait("osd 1 cleared");
                Assert.False(File.Exists(atlas));
                rtss.StandardInput.WriteLine("quit");
                Assert.True(rtss.WaitForExit(10000));
            }
            Environment.SetEnvironmentVariable("INPUTSTITCH_SHM_DIR", null);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SettingsDialogSavesTheEnabledTimerAndRefusesAConflict()
        {
            using (var owner = new Form())
            using (var timer = new TimerController(owner))
            {
                string conflict = "";
                // The check reads the captured conflict variable and reports a conflict only for
                // enabled options, so setting the variable steers each later edit.
                using (var dialog = new TimerSettingsDialog(new TimerOptions { TextTemplate = "T {time}" }, timer, o => o.Enabled ? conflict : ""))
                {
                    // Showing the dialog creates its controls, so edits raise the events the
                    // dialog reacts to.
                    dialog.Show();
                    Find<CheckBox>(dialog, "timerEnabled").Checked = true;
                    Find<CheckBox>(dialog, "timerLivePreview").Checked = true;
                    // The live preview goes through the controller.
                    Assert.True(timer.Visible);
                    conflict = "taken";
                    // Changing X reruns the check, which now returns "taken", so Save is disabled.
                    // After the conflict is cleared, the edit to 120 enables it again.
                    Find<NumericUpDown>(dialog, "timerX").Value = 100;
                    Button save = Find<Button>(dialog, "timerSave");
                    Assert.False(save.Enabled);
                    conflict = "";
                    Find<NumericUpDown>(dialog, "timerX").Value = 120;
                    save.PerformClick();
                    Assert.Equal(DialogResult.OK, dialog.DialogResult);
                    Assert.True(dialog.Result.Enabled);
                    Assert.Equal(120, dialog.Result.X);
                    // The template comes from the options passed in, which shows that the result
                    // keeps fields the test never edited.
                    Assert.Equal("T {time}", dialog.Result.TextTemplate);
                }
            }
        }

        /// <summary>
        /// Searches every nested control by Name. Single throws when the name is missing or appears
        /// twice.
        /// </summary>
        private static T Find<T>(Control root, string name) where T : Control
        {
            return (T)root.Controls.Find(name, true).Single();
        }
    }
}
