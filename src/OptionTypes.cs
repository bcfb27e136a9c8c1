namespace InputStitch
{
    /// <summary>
    /// Crosshair shapes, in the order of the style list of the crosshair dialog.
    /// </summary>
    public enum CrosshairStyle
    {
        Dot,
        Square,
        Cross,
        CrossDot,
        Ring,
        RingDot,
        TShape,
        Diagonal,
        CornerCutSquare
    }

    /// <summary>
    /// Where the timer is drawn: its own desktop overlay or the RTSS on-screen display.
    /// </summary>
    public enum TimerBackend
    {
        Desktop,
        Rtss
    }

    public enum TimerTimeFormat
    {
        MinutesSecondsMilliseconds,
        HoursMinutesSecondsMilliseconds,
        SecondsMilliseconds
    }

    public enum TimerPartKind
    {
        Text,
        Hours,
        Minutes,
        Seconds,
        Milliseconds
    }

    /// <summary>
    /// How the timer's hotkeys act; TimerControls.Resolve gives each mode its meaning.
    /// </summary>
    public enum TimerControlMode
    {
        Basic,
        Custom,
        SingleKeyCycle,
        StartFinishPause,
        Independent
    }

    /// <summary>
    /// What a timer shortcut does to the run, in the order of the shortcut dialog's list.
    /// </summary>
    public enum TimerRunCommand
    {
        Keep,
        Start,
        Pause,
        Toggle
    }

    /// <summary>
    /// What a timer shortcut does to the overlay's visibility, in the order of the dialog's list.
    /// </summary>
    public enum TimerVisibilityCommand
    {
        Keep,
        Show,
        Hide,
        Toggle
    }

    /// <summary>
    /// Where a stopwatch run stands: not started (or reset), counting, or stopped part-way.
    /// </summary>
    public enum TimerRunState
    {
        Ready,
        Running,
        Paused
    }

    /// <summary>
    /// What a built-in timer control mode does for one hotkey; TimerControls.Resolve splits it
    /// into reset, run and visibility commands.
    /// </summary>
    public enum TimerControlAction
    {
        None,
        ToggleRun,
        Reset,
        ToggleVisibility,
        StartShow,
        PauseShow,
        ResetHide,
        ToggleRunShow
    }

    /// <summary>
    /// What the network block cuts off: chosen programs, the whole computer, or the program in
    /// full screen. The settings dialog lists the first two in this order.
    /// </summary>
    public enum NetworkBlockMode
    {
        Executable,
        Computer,
        FullScreen
    }

    public enum NetworkSoundKind
    {
        Blocked,
        Restored
    }
}
