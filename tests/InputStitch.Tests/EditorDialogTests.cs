/*
 * Drives the macro editor dialogs and the helpers behind them: the step dialog with the virtual
 * keyboard, the step confirm rules, batch timing, the mapping between a trigger and keyboard
 * inputs, and trigger mode selection. Private controls are reached by reflection through Field,
 * and buttons by name through Click. Renaming a private field or a control therefore breaks these
 * tests without a compile error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace InputStitch.Tests
{
    public class EditorDialogTests
    {
        [Fact]
        public void StepDialogTurnsAKeyIntoATwoKeyChord()
        {
            // The step starts as key A with a 40 ms hold and a 70 ms wait, and both times reappear
            // in the result.
            using (StepEditDialog dialog = new StepEditDialog(null, new MacroStep { VirtualKey = 0x41, HoldMs = 40, DelayMs = 70 }))
            using (Timer picker = new Timer { Interval = 50 })
            {
                dialog.Show();
                // The keyboard opens modally from the step dialog; the timer works it once it is up.
                picker.Tick += delegate
                {
                    VirtualKeyboardDialog keyboard = Application.OpenForms.OfType<VirtualKeyboardDialog>().FirstOrDefault();
                    if (keyboard == null) return;
                    // Stopping first keeps a later tick from clicking the keyboard again.
                    picker.Stop();
                    // A comes in chosen: dropping it, then Ctrl and C, makes the chord.
                    foreach (string key in new[] { "key41", "keyA2", "key43" }) Click(keyboard, key);
                    ((Button)keyboard.AcceptButton).PerformClick();
                };
                picker.Start();
                Field<Button>(dialog, "captureButton").PerformClick();
                Field<Button>(dialog, "confirmButton").PerformClick();

                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                // Pressed in order, held for the hold time, released in reverse, then the wait.
                Assert.Equal(
                    new[] { "Down A2 0", "Down 43 40", "Up 43 0", "Up A2 70" },
                    dialog.ResultSteps.Select(s => s.Action + " " + s.VirtualKey.ToString("X2") + " " + s.DelayMs));
            }
        }

        [Fact]
        public void StepDialogRefusesABackwardWaitRangeAndAHeldWheel()
        {
            using (StepEditDialog dialog = new StepEditDialog(null, new MacroStep { RandomDelay = true, RandomDelayMinMs = 90, RandomDelayMaxMs = 60 }))
            {
                dialog.Show();
                Button confirm = Field<Button>(dialog, "confirmButton");
                // A range of 90 to 60 runs backward, so confirm starts disabled. Raising the max
                // to 120 enables it.
                Assert.False(confirm.Enabled);
                Field<NumericUpDown>(dialog, "randomMaxBox").Value = 120;
                Assert.True(confirm.Enabled);
            }
            using (StepEditDialog dialog = new StepEditDialog(null, new MacroStep { Kind = InputKind.WheelUp, VirtualKey = 0, Action = MacroAction.Down }))
            {
                dialog.Show();
                Button confirm = Field<Button>(dialog, "confirmButton");
                // A wheel step with a Down action is refused; the action at index 0 makes it
                // acceptable.
                Assert.False(confirm.Enabled);
                Field<ComboBox>(dialog, "actionBox").SelectedIndex = 0;
                Assert.True(confirm.Enabled);
            }
        }

        [Fact]
        public void BatchTimingChangesTheSelectedStepsOnly()
        {
            List<MacroStep> steps = new List<MacroStep>
            {
                new MacroStep(), new MacroStep(), new MacroStep { Action = MacroAction.Down }, new MacroStep { Kind = InputKind.WheelUp }
            };
            StepTimingEdit edit = new StepTimingEdit { EditHold = true, HoldMs = 80, RandomWait = true, MinWaitMs = 100, MaxWaitMs = 200 };

            // Index 9 is past the list and is skipped, so three steps change.
            Assert.Equal(3, StepTimingEditor.Apply(steps, new[] { 0, 2, 3, 9 }, edit));
            // Only a tap holds; every selected step takes the random wait.
            Assert.Equal(new[] { 80, 30, 30, 30 }, steps.Select(s => s.HoldMs));
            Assert.Equal(new[] { true, false, true, true }, steps.Select(s => s.RandomDelay));
            Assert.Equal(200, steps[3].RandomDelayMaxMs);

            // A backward range is refused before any step is touched.
            edit.MinWaitMs = 300;
            // With a minimum of 300 over a maximum of 200 Apply throws, and step 1 keeps
            // RandomDelay false.
            Assert.Throws<ArgumentException>(() => StepTimingEditor.Apply(steps, new[] { 1 }, edit));
            Assert.False(steps[1].RandomDelay);
        }

        [Fact]
        public void KeyboardTurnsATriggerIntoInputsAndBack()
        {
            List<InputSpec> inputs = VirtualKeyboardDialog.InputsFromTrigger(new TriggerSpec { Ctrl = true, Alt = true, VirtualKey = 0x79 });
            // Each modifier flag becomes its own key ahead of the main key, in the order Ctrl,
            // Alt, main key.
            Assert.Equal(new[] { 0xA2, 0xA4, 0x79 }, inputs.Select(i => i.VirtualKey));
            using (VirtualKeyboardDialog dialog = new VirtualKeyboardDialog(true, inputs, null, null))
            {
                dialog.Show();
                Assert.Equal("Ctrl + Alt + F10", InputNames.FormatTrigger(dialog.SelectedTrigger));
                // Right Shift adds its flag; K replaces F10 as the one main key.
                Click(dialog, "keyA1");
                Click(dialog, "key4B");
                Assert.Equal("Ctrl + Shift + Alt + K", InputNames.FormatTrigger(dialog.SelectedTrigger));
                // Without a main key the last modifier chosen is the key, the others its flags.
                Click(dialog, "key4B");
                Assert.Equal("Ctrl + Alt + RShift", InputNames.FormatTrigger(dialog.SelectedTrigger));
            }
            TriggerSpec numEnter = new TriggerSpec { VirtualKey = 0x0D, Extended = true, MatchExtended = true };
            using (VirtualKeyboardDialog dialog = new VirtualKeyboardDialog(true, VirtualKeyboardDialog.InputsFromTrigger(numEnter), null, null))
            {
                // Without Show the trigger is already read at construction; Extended with
                // MatchExtended set formats as the keypad Enter.
                Assert.Equal("Num Enter", InputNames.FormatTrigger(dialog.SelectedTrigger));
            }
        }

        [Fact]
        public void TriggerModeEntriesSetTheMacroModeFields()
        {
            MacroDefinition macro = new MacroDefinition();
            TriggerEditor.Select(macro, 1);
            Assert.Equal(ActivatorModes.Legacy, macro.Activator.Mode);
            // Entry 1 sets Legacy, which counts as a hold lifecycle; entry 3 sets LongPress, which
            // does not.
            Assert.True(ActivatorModes.IsHoldLifecycle(macro));
            TriggerEditor.Select(macro, 3);
            Assert.Equal(ActivatorModes.LongPress, macro.Activator.Mode);
            Assert.False(ActivatorModes.IsHoldLifecycle(macro));
        }

        private static T Field<T>(object owner, string name)
        {
            // If the field is missing, GetField returns null and this line throws, so a renamed
            // field fails the test.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        /// <summary>
        /// Find searches all descendants, and Single fails if the name is missing or repeated.
        /// </summary>
        private static void Click(Control root, string name)
        {
            ((Button)root.Controls.Find(name, true).Single()).PerformClick();
        }
    }
}
