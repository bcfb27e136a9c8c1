using System;

namespace InputStitch
{
    /// <summary>
    /// What StepEditDialog asks of the window that opens it: capture the next physical key,
    /// mouse button or wheel step, or cancel a capture still pending. MainForm is that window.
    /// </summary>
    internal interface IStepInputCapture
    {
        void BeginStepInputCapture(Action<InputSpec> callback);

        void CancelCapture();
    }
}
