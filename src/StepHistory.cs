using System.Collections.Generic;

namespace InputStitch
{
    /// <summary>
    /// Undo and redo of the step list of the macro the editor shows. Each edit records the steps
    /// as they were before it; the history starts over whenever another macro is shown.
    /// </summary>
    internal sealed class StepHistory
    {
        /// <summary>
        /// Older entries are dropped beyond this many, so a long session cannot grow it.
        /// </summary>
        private const int Limit = 100;
        private readonly List<List<MacroStep>> undo = new List<List<MacroStep>>();
        private readonly List<List<MacroStep>> redo = new List<List<MacroStep>>();
        private MacroDefinition macro;

        internal bool CanUndo { get { return undo.Count != 0; } }
        internal bool CanRedo { get { return redo.Count != 0; } }

        /// <summary>
        /// Follows the macro now shown; a different macro, or none, clears both directions.
        /// </summary>
        internal void Observe(MacroDefinition shown)
        {
            if (object.ReferenceEquals(shown, macro)) return;
            macro = shown;
            undo.Clear();
            redo.Clear();
        }

        /// <summary>
        /// Called just before an edit of the macro's steps; a new edit ends what could be redone.
        /// </summary>
        internal void Record(MacroDefinition edited)
        {
            if (edited == null) return;
            Observe(edited);
            Push(undo, Copy(edited.Steps));
            redo.Clear();
        }

        /// <summary>
        /// Puts back the steps before the last edit (or after the last undo, for redo); false
        /// when there is nothing to restore.
        /// </summary>
        internal bool Restore(MacroDefinition edited, bool forward)
        {
            if (edited == null) return false;
            Observe(edited);
            List<List<MacroStep>> from = forward ? redo : undo;
            if (from.Count == 0) return false;
            List<MacroStep> steps = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            Push(forward ? undo : redo, Copy(edited.Steps));
            edited.Steps = steps;
            return true;
        }

        private static void Push(List<List<MacroStep>> stack, List<MacroStep> steps)
        {
            stack.Add(steps);
            if (stack.Count > Limit) stack.RemoveAt(0);
        }

        private static List<MacroStep> Copy(List<MacroStep> steps)
        {
            List<MacroStep> copy = new List<MacroStep>();
            if (steps != null)
                foreach (MacroStep step in steps)
                    if (step != null) copy.Add(step.Clone());
            return copy;
        }
    }
}
