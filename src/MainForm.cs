/*
 * Holds the state of the main window: its editor and toolbar controls, the config and profile
 * locations, the keyboard hooks and raw-keyboard fallback, the gamepad, device and takeover
 * services, and the state for macro runs, recording and layers. The flags that other threads read
 * are volatile. State that spans several fields is grouped under private lock objects or paired
 * with a pending or queued flag. Both constructors hand off to a three-argument constructor. The
 * public one passes null for every argument. The internal one passes its config and directory and
 * null for the third.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace InputStitch
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// These timing and size limits are compile-time constants, so code that reads them gets
        /// the literal values built in. Changing one means rebuilding the code that uses it.
        /// </summary>
        private const int RawKeyboardReleaseDedupMilliseconds = 1000;
        private const int HookRecoveryCooldownMilliseconds = 5000;
        private const int ForegroundHistoryLimit = 16;
        private const int PhysicalReleaseSettleMs = 60;
        /// <summary>
        /// A fixed source id string, declared beside the timing constants so that every use
        /// compares against the same value.
        /// </summary>
        private const string IdleOutputSourceId = "idle-gamepad";
        private const int ForegroundIdentityCacheMs = 250;

        private MacroConfig config;
        private string appDir;
        private string configPath;
        private string packagesDir;
        private string profilesDir;

        private HookManager hooks;
        private RawKeyboardFallback rawKeyboardFallback;
        /// <summary>
        /// Each key code appears at most once in this set, so a repeated down event for a key
        /// already held adds nothing. A single Remove clears that key however many down events came
        /// in.
        /// </summary>
        private readonly HashSet<int> rawKeyboardKeysDown = new HashSet<int>();
        /// <summary>
        /// A separate set from the one above, so a key can be down without appearing here. Keep the
        /// two in step by hand wherever keys are added or removed.
        /// </summary>
        private readonly HashSet<int> rawFallbackOwnedKeys = new HashSet<int>();
        private int rawKeyboardFallbackEdgeCount;
        private int rawKeyboardSuppressionUnavailableCount;
        private int keyboardHookRecoveryCount;
        private bool recoveringInputHooks;
        private bool hookRecoveryQueued;
        private long nextHookRecoveryAttemptTimestamp;
        private string startupWarning;
        private readonly ConfigStore configStore = new ConfigStore();

        // Per-editing-session undo/redo history and the optional save-failure
        // banner. saveFailure is null when the current config is persisted.
        private readonly StepHistory stepHistory = new StepHistory();
        private Button undoStepsButton;
        private Button redoStepsButton;
        private LinkLabel saveWarning;
        private string saveFailure;
        /// <summary>
        /// Readonly, so it is set only during construction and keeps that value for the life of the
        /// form.
        /// </summary>
        private readonly bool isolatedUiHost;
        private UpdateUiCoordinator updateUiCoordinator;

        private ListBox macroList;
        private TextBox nameBox;
        private TextBox descriptionBox;
        private CheckBox enabledBox;
        private Button triggerButton;
        private ComboBox triggerModeBox;
        private Button activatorConditionButton;
        private ComboBox mappingLayerBox;
        private ComboBox activeLayerBox;
        private Button layerManageButton;
        private CheckBox suppressBox;
        private CheckBox infiniteBox;
        private NumericUpDown repeatBox;
        private TextBox targetWindowBox;
        private Button lockTargetButton;
        private Button clearTargetButton;
        private GroupBox targetGroup;
        private DataGridView grid;
        private Button runButton;
        private Button stepRunButton;
        private Button recordButton;
        private Button toolsButton;
        private InputSinkControl inputSink;
        private Label statusLabel;
        private Label runtimeTitleLabel;
        private Label runtimeLabel;
        private Label panicHintLabel;
        private ToolTip uiToolTip;
        // Overflow menu holding the lower-frequency tools so the toolbar stays focused.
        private ContextMenuStrip toolsMenu;
        private ToolStripMenuItem settingsMenuItem;
        private ToolStripMenuItem panicMenuItem;
        private ToolStripMenuItem suspendTriggersMenuItem;
        private ToolStripMenuItem trayMenuItem;
        private ToolStripMenuItem runtimeMenuItem;
        private ToolStripMenuItem deviceManagerMenuItem;
        private ToolStripMenuItem takeoverMenuItem;
        private ToolStripMenuItem diagnosticsMenuItem;
        private DiagnosticsForm runtimeObservationForm;
        private ToolStripMenuItem openConfigFolderMenuItem;
        private ToolStripMenuItem openLogMenuItem;
        private ToolStripMenuItem githubMenuItem;
        private ToolStripMenuItem aboutMenuItem;
        private ToolStripMenuItem languageMenuItem;
        private ToolStripMenuItem chineseLanguageMenuItem;
        private ToolStripMenuItem englishLanguageMenuItem;
        private ToolStripMenuItem trayShowMenuItem;
        private ToolStripMenuItem trayPanicMenuItem;
        private ToolStripMenuItem traySuspendMenuItem;
        private ToolStripMenuItem trayExitMenuItem;
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;
        // Control text and tooltip text are runtime display data, not UI-theme
        // metadata. Keep their source strings out of WinForms serialization.
        private readonly Dictionary<Control, string> localizableControlTexts = new Dictionary<Control, string>();
        /// <summary>
        /// Keyed by the Control instance itself. An entry keeps its control reachable until the
        /// entry is removed.
        /// </summary>
        private readonly Dictionary<Control, string> toolTipSourceTexts = new Dictionary<Control, string>();
        // Lifecycle status text may originate on inline/worker threads. The
        // UI thread alone updates this guard and the Label.
        private bool translatingStatusText;

        // Controls that change how input runs or what behavior macros execute.
        // Edits are refused while any modal is open or while the UI has been
        // declared unsafe.
        private readonly Dictionary<Control, string> uiSafetyControls = new Dictionary<Control, string>();
        /// <summary>
        /// These are volatile so that reads on another thread see the latest write without a lock.
        /// Volatile does not make a read-modify-write such as ++ on the modal depth atomic. Updates
        /// from more than one thread would need Interlocked or a lock.
        /// </summary>
        private volatile bool uiSafetyPauseRequested;
        private volatile string uiSafetyPauseReason;
        private volatile int uiSafetyModalDepth;

        /// <summary>
        /// Unlike the flags below it, this one is not volatile. It fits as a flag that is read and
        /// written only on the UI thread.
        /// </summary>
        private bool loadingUi;
        private volatile bool pauseHotkeys;
        private volatile bool manualTriggerSuspend;

        /// <summary>
        /// None is the first member, so default(CaptureMode) and a fresh field are None.
        /// </summary>
        private enum CaptureMode
        {
            None,
            StepInput,
            PanicTrigger,
            Trigger,
            LayerSwitch,
            QuickTrigger
        }

        /// <summary>
        /// An enum with an int underlying type can be volatile. Readers on the input path see a
        /// change of mode without taking a lock.
        /// </summary>
        private volatile CaptureMode captureMode = CaptureMode.None;
        /// <summary>
        /// Holds at most one input at a time. Each new assignment replaces the previous one.
        /// </summary>
        private InputEventInfo pendingModifierCapture;
        private MappingLayerDefinition layerSwitchCaptureTarget;
        // Set by BeginStepInputCapture; invoked on the UI thread with the captured
        // input.
        private Action<InputSpec> stepCaptureCallback;
        // Trigger-capture requester that wants a complete trigger back (key +
        // its modifier keys pressed at the moment) rather than just the trigger
        // key. Null falls back to applying the captured input to the macro
        // currently selected in the editor.
        private Action<TriggerSpec> quickTriggerCaptureCallback;
        private MacroDefinition nameEditingMacro;

        /// <summary>
        /// A WinForms timer, so its Tick handler runs on the UI thread and can touch controls
        /// directly.
        /// </summary>
        private System.Windows.Forms.Timer foregroundTimer;
        /// <summary>
        /// A plain List with no lock of its own. Any access from more than one thread has to be
        /// serialized by its callers.
        /// </summary>
        private readonly List<IntPtr> recentExternalForegrounds = new List<IntPtr>();
        private IntPtr lastObservedForeground;
        private int lastLoggedInputStateRepairCount;
        private int pendingInputStateRepairLogCount;
        private DateTime lastInputStateRepairLogUtc;
        private int dangerousShortcutAvoidanceCount;
        private IntPtr targetWindowHandle;
        private IntPtr idleTargetWindowHandle;
        private int targetResolveTicks;
        private int idleTargetResolveTicks;
        private string activeProfilePath;
        private string lastAutoProfileProcess;
        private bool autoProfileSwitchBusy;

        private IdleGamepadService idleGamepad;
        private IGamepadInputProvider gamepadInput;
        private Sdl3InputProvider sdl3Input;
        private DeviceIdentityService deviceIdentityService;
        private RouterSourcePolicyEvaluator routerSourcePolicyEvaluator;
        private int deviceIdentityRefreshQueued;
        private GamepadRouterService gamepadRouter;
        private InputPipelineScheduler inputPipelineScheduler;
        private int activatorTickQueued;
        private IDeviceHidingBackend deviceHidingBackend;
        private IControlledReplacementJournal replacementJournal;
        private IPnpDeviceControl pnpDeviceControl;
        private ISlotAcquisitionJournal slotAcquisitionJournal;
        private XInputSlotAcquisitionCoordinator slotAcquisition;
        private ControlledReplacementCoordinator controlledReplacement;
        private ControlledTakeoverPipeline controlledTakeoverPipeline;
        private ControlledReplacementHealthMonitor controlledReplacementHealthMonitor;
        private string controlledReplacementHealthStatus;
        private string virtualGamepadHotplugStatus;
        private int[] replacementExpectedControllerSlots;
        private string replacementRecoveryWarning;
        private string slotAcquisitionRecoveryWarning;
        private long lastIdleHookEventCount;
        private bool idleKeyboardMouseActivityInScope;
        /// <summary>
        /// Guards the pending status text and the queued flag together. The flag lets many status
        /// updates share one queued dispatch, and the text field holds the latest value.
        /// </summary>
        private readonly object statusDispatchLock = new object();
        private string pendingStatusText;
        private bool statusDispatchQueued;
        /// <summary>
        /// Volatile so that code on any thread sees that shutdown has begun as soon as it is set.
        /// </summary>
        private volatile bool shutdownStarted;
        /// <summary>
        /// Guards the recorded event list, the set of inputs held down and the stopwatch. Lock on
        /// it for any access to these collections, which are not thread-safe.
        /// </summary>
        private readonly object recordingLock = new object();
        private readonly List<RecordedInputEvent> recordedEvents = new List<RecordedInputEvent>();
        /// <summary>
        /// Holds one entry per input string while that input is down. A repeated down event for the
        /// same input does not add a second entry.
        /// </summary>
        private readonly HashSet<string> recordingInputsDown = new HashSet<string>();
        private Stopwatch recordingStopwatch;
        private volatile bool recordingActive;
        private MacroDefinition recordingTargetMacro;
        private bool recordingReplaceMode;
        private readonly OutputOwnershipManager outputOwnership;
        /// <summary>
        /// Holds at most one held-mapping runtime per macro key. Adding a macro that is already
        /// present with Add throws, while the indexer replaces the existing entry.
        /// </summary>
        private readonly Dictionary<MacroDefinition, HeldMappingRuntime> activeParallelHeldMappings = new Dictionary<MacroDefinition, HeldMappingRuntime>();
        private readonly HashSet<MacroDefinition> layerBlockedUntilRelease = new HashSet<MacroDefinition>();
        private long outputSourceSequence;
        private readonly TickCadenceStats gamepadTickStats = new TickCadenceStats();
        private readonly TickCadenceStats foregroundTickStats = new TickCadenceStats();
        private readonly RuntimeTrace runtimeTrace = new RuntimeTrace();
        private readonly ActivatorRuntimeEngine activatorEngine = new ActivatorRuntimeEngine();
        /// <summary>
        /// Locks the cached foreground identity together with its handle, stamp, valid flag and
        /// miss counter. All five should be read and written under it as one unit.
        /// </summary>
        private readonly object foregroundIdentityCacheSync = new object();
        private TargetWindowIdentity foregroundIdentityCache;
        private bool foregroundIdentityCacheValid;
        private IntPtr foregroundIdentityCacheHandle;
        private long foregroundIdentityCacheStamp;
        private int foregroundIdentityCacheMisses;
        private string lastUiSafetyHint;

        // Macro run state.
        private readonly object runLock = new object();
        /// <summary>
        /// Readonly with no initializer, so a constructor must assign it.
        /// </summary>
        private readonly MacroRunCoordinator runCoordinator;
        private readonly MacroExecutor macroExecutor;
        /// <summary>
        /// A field initializer may reference only static members, so the method passed here is
        /// static and cannot read instance state.
        /// </summary>
        private readonly MacroWorkerPool macroWorkers = new MacroWorkerPool(LogMacroWorkerDispatchFailure);

        // Effective mapping layer. Persistent selection is the toolbar/tray
        // value; momentary holds are the layer-switch keys currently down.
        // activeMappingLayerId is a volatile cache of the effective layer id
        // read by the hot input path.
        private volatile string activeMappingLayerId = "";
        // Toolbar-selected mapping layer. Empty string == the implicit
        // default layer.
        private string persistentMappingLayerId = "";
        // Each element is one currently-active momentary layer-switch hold.
        private readonly List<MomentaryLayerHold> momentaryLayerHolds = new List<MomentaryLayerHold>();
        /// <summary>
        /// Null until something assigns it. Check it before invoking.
        /// </summary>
        private Func<MacroConditionConfig, bool> layerContextEvaluator;

        private System.Windows.Forms.FlowLayoutPanel triggerSelector;
        private System.Windows.Forms.Label repeatUnitLabel;
        // Disclosure controls for the editor layout.
        private System.Windows.Forms.TableLayoutPanel morePanel;
        private EditorSection optionsFrame;
        private bool moreExpanded;
        private System.Windows.Forms.Button moreButton;
        private System.Windows.Forms.Label macroCountLabel;
        private System.Windows.Forms.Label stepsHintLabel;
        private System.Windows.Forms.Panel emptyStepsPanel;
        private System.Windows.Forms.Button addStepButton;
        private System.Windows.Forms.Button editStepButton;
        private System.Windows.Forms.Button batchTimingButton;
        private System.Windows.Forms.Button newMacroButton;
        private System.Windows.Forms.Label workflowGuide;
        private long nextRuntimeReleaseProbe;
        private readonly object heldOutputGate = new object();
        private System.Windows.Forms.Button crosshairButton;
        private CrosshairController crosshairController;
        /// <summary>
        /// Internal, so other code in the assembly can swap in these probes. They stay null unless
        /// assigned, and callers must check before invoking.
        /// </summary>
        internal Func<TriggerSpec, bool> ActivatorPhysicalProbe;
        internal Func<bool> ActivatorOwnWindowProbe;
        // Low-frequency utility windows.
        private TimerController timerController;
        private NetworkController networkController;
        /// <summary>
        /// Not readonly, so it can be replaced after construction. It starts out wrapping
        /// NetworkSounds.Play as its playback callback.
        /// </summary>
        private NetworkStateSounds networkStateSounds = new NetworkStateSounds(NetworkSounds.Play);
        private System.Windows.Forms.Button timerButton;
        private System.Windows.Forms.ToolStripMenuItem networkMenuItem;
        private System.Windows.Forms.ToolStripMenuItem restoreNetworkMenuItem;
        // Single-flight guard for the network menu operations:
        // 0 idle, 1 an operation is pending.
        private int networkOperationPending;
        // Single-flight guard for the restore path: 0 idle, 1 a restore is
        // pending.
        private int networkRestorePending;
        /// <summary>
        /// Guards the disposed flag, so a check of the flag and any work on the screen tools under
        /// the same lock cannot interleave with disposal.
        /// </summary>
        private readonly object screenToolsGate = new object();
        private bool screenToolsDisposed;

        /// <summary>
        /// Parameterless entry point. It passes null for all three arguments of the full
        /// constructor.
        /// </summary>
        public MainForm() : this(null, null, null)
        {
        }

        /// <summary>
        /// Supplies a config and a directory, and passes null for the third argument of the full
        /// constructor.
        /// </summary>
        internal MainForm(MacroConfig isolatedConfig, string isolatedDirectory) : this(isolatedConfig, isolatedDirectory, null)
        {
        }
    }
}
