/*
 * Drives an on-screen elapsed-time display from a TimerEngine, drawing either through a
 * TimerOverlay window or through an RTSS backend built by a factory. Apply, Start, Pause, Reset,
 * Execute and SetVisible change state, and each then calls Refresh. Refresh hides or presents the
 * current text and decides whether the WinForms timer keeps ticking. The tick only redraws once
 * the Stopwatch deadline in nextFrame has passed, so on-screen updates follow UpdateIntervalMs.
 * lastText caches the last presented text and is cleared to force a redraw. Dispose detaches the
 * tick and display-change handlers and releases the window, RTSS backend and frame cache.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace InputStitch {
    internal sealed class TimerController : IDisposable {
        /// <summary>
        /// Control whose UI thread runs the display-change handling, reached through BeginInvoke.
        /// </summary>
        private readonly Control dispatcher;
        /// <summary>
        /// Builds the RTSS backend from the current options; the one-argument constructor supplies
        /// new TimerRtss(value).
        /// </summary>
        private readonly Func<TimerOptions,TimerRtss> rtssFactory;
        private readonly TimerEngine engine=new TimerEngine();
        private readonly Timer displayTimer=new Timer();
        private TimerOptions options=new TimerOptions();
        private TimerOverlay window;
        private TimerFrameCache frames;
        private TimerRtss rtss;
        /// <summary>
        /// Text last presented; null makes the next Refresh redraw even when the formatted text is
        /// unchanged.
        /// </summary>
        private string lastText;
        private bool disposed;
        /// <summary>
        /// Becomes true on any start and false on reset, so RunState can tell Paused from Ready.
        /// </summary>
        private bool hasStarted;
        /// <summary>
        /// Stopwatch timestamp before which a scheduled tick skips redrawing while the display is
        /// running and visible.
        /// </summary>
        private long nextFrame;
        /// <summary>
        /// UTC time before which a failed RTSS presentation is not retried.
        /// </summary>
        private DateTime nextRetry;
        internal TimeSpan Elapsed{get{return engine.Elapsed;}}
        internal bool IsRunning{get{return engine.IsRunning;}}
        internal TimerRunState RunState{get{return engine.IsRunning?TimerRunState.Running:hasStarted?TimerRunState.Paused:TimerRunState.Ready;}}
        internal string Status{get;private set;}
        /// <summary>
        /// Counts as visible only when enabled, shown and above zero opacity, so Opacity 0 hides
        /// the display the same way disabling does.
        /// </summary>
        internal bool Visible{get{return options.Enabled&&options.Visible&&options.Opacity>0;}}
        internal TimerOverlay Window{get{return window;}}
        internal TimerRtss Rtss{get{return rtss;}}
        internal TimerController(Control owner):this(owner,value=>new TimerRtss(value)) {
        }
        internal TimerController(Control owner,Func<TimerOptions,TimerRtss> factory) {
            this.dispatcher=owner;
            this.rtssFactory=factory;
            this.Status="";
            // Idle interval of 50 ms; Refresh switches to UpdateIntervalMs while the display is
            // visible.
            this.displayTimer.Interval=50;
            this.displayTimer.Tick+=this.Tick;
            // This is a static event, so Dispose must unsubscribe or SystemEvents keeps this
            // instance reachable.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged+=this.DisplaysChanged;
        }
        internal void Apply(TimerOptions value) {
            if(this.disposed)return;
            // Null input falls back to default options; the value is normalized before the
            // comparisons below so they compare normalized values.
            TimerOptions source=(value??new TimerOptions()).Clone();
            source.Normalize();
            // Rendering or backend changes rebuild the RTSS backend and the frame cache, while
            // placement-only changes just reposition RTSS.
            bool rendering=!this.options.SameRendering(source),backend=this.options.Backend!=source.Backend;
            bool placement=this.options.X!=source.X||this.options.Y!=source.Y||this.options.MonitorDevice!=source.MonitorDevice;
            bool visibility=this.options.Enabled!=source.Enabled||this.options.Visible!=source.Visible;
            bool intervalChanged=this.options.UpdateIntervalMs!=source.UpdateIntervalMs;
            this.options=source;
            this.displayTimer.Interval=this.options.UpdateIntervalMs;
            // Zeroing nextFrame lets the next tick draw at once under the new interval.
            if(intervalChanged)this.nextFrame=0;
            // If nothing that affects appearance, backend, position or visibility changed, the new
            // options are kept without a redraw.
            if(!rendering&&!backend&&!placement&&!visibility)return;
            if(rendering||backend) {
                if(this.rtss!=null) {this.rtss.Dispose();this.rtss=null;}
                if(this.frames!=null) {this.frames.Dispose();this.frames=null;}
            } else if(this.rtss!=null) {this.rtss.UpdatePlacement(this.options);}
            // Clearing lastText and nextRetry makes the Refresh below present immediately, even
            // during a pending RTSS retry delay.
            this.lastText=null;
            this.nextRetry=DateTime.MinValue;
            this.Refresh();
        }
        internal void StartPause() {
            if(this.engine.IsRunning)this.Pause();
            else this.Start();
        }
        internal void Start() {
            if(this.disposed)return;
            this.engine.Start();
            this.hasStarted=true;
            this.Refresh();
        }
        internal void Pause() {
            if(this.disposed)return;
            this.engine.Pause();
            this.Refresh();
        }
        internal void Reset() {
            if(this.disposed)return;
            this.engine.Reset();
            this.hasStarted=false;
            this.lastText=null;
            this.Refresh();
        }
        internal void Execute(TimerControlStep step) {
            if(this.disposed||step==null)return;
            // TimerControls.Visibility derives the new Visible value from the step and the current
            // value.
            this.options.Visible=TimerControls.Visibility(step,this.options.Visible);
            // Reset runs before the run command, so a step carrying both Reset and Start restarts
            // from zero.
            if(step.Reset) {
                this.engine.Reset();
                this.hasStarted=false;
            }
            // Toggle starts a stopped engine and pauses a running one; Start and Pause apply
            // regardless of the current state.
            if(step.Run==TimerRunCommand.Start||(step.Run==TimerRunCommand.Toggle&&!this.engine.IsRunning)) {
                this.engine.Start();
                this.hasStarted=true;
            } else if(step.Run==TimerRunCommand.Pause||step.Run==TimerRunCommand.Toggle) this.engine.Pause();
            this.lastText=null;
            this.Refresh();
        }
        internal void SetVisible(bool visible) {
            if(this.disposed)return;
            this.options.Visible=visible;
            this.lastText=null;
            this.Refresh();
        }
        internal void ToggleVisible() {
            this.SetVisible(!this.options.Visible);
        }
        private void Tick(object sender,EventArgs e) {
            this.RefreshScheduled();
        }
        /// <summary>
        /// When the display is hidden or stopped, every tick refreshes, which retries a pending
        /// RTSS hide; while running and visible, a tick waits for nextFrame.
        /// </summary>
        private void RefreshScheduled() {
            // Frame cadence follows the monotonic clock rather than the timer's tick count.
            if(!this.Visible||!this.engine.IsRunning||Stopwatch.GetTimestamp()>=this.nextFrame)this.Refresh();
        }
        internal void Refresh() {
            if(this.disposed)return;
            // For example, UpdateIntervalMs 100 with a 10,000,000 Hz Stopwatch sets the deadline
            // 1,000,000 ticks ahead.
            this.nextFrame=Stopwatch.GetTimestamp()+(long)(options.UpdateIntervalMs*(double)Stopwatch.Frequency/1000.0);
            bool visible=this.Visible;
            this.displayTimer.Interval=visible?this.options.UpdateIntervalMs:50;
            // The timer ticks only while visible and running, so a paused display is drawn once
            // and then left static.
            this.displayTimer.Enabled=visible&&this.engine.IsRunning;
            if(!visible) {
                if(this.window!=null)this.window.Hide();
                if(this.rtss!=null&&!this.rtss.Hide()) {
                    // Keep the failed removal pending and retry it shortly.
                    this.displayTimer.Interval=50;
                    this.displayTimer.Enabled=true;
                    this.Status=this.rtss.Status;
                } else {
                    // After a successful hide, clearing lastText ensures the next show redraws.
                    this.lastText=null;
                    this.Status="";
                }
                return;
            }
            TimeSpan elapsed=this.engine.Elapsed;
            string text=TimerText.Format(elapsed,this.options);
            if(this.options.Backend==TimerBackend.Rtss) {
                if(this.window!=null)this.window.Hide();
                // No presentation is attempted inside the retry delay that follows a failure.
                if(DateTime.UtcNow<this.nextRetry)return;
                // Created lazily from the current options, so after Apply disposes it on a
                // rendering or backend change, it is rebuilt here.
                if(this.rtss==null)this.rtss=this.rtssFactory(this.options);
                // With Parts set, the TimeSpan itself is passed for compound rendering; otherwise
                // the formatted text is passed.
                if((this.options.Parts==null)?this.rtss.Present(text):this.rtss.Present(elapsed)) {
                    this.Status="";
                    this.lastText=text;
                } else {
                    this.Status=this.rtss.Status;
                    // An RtssBusy status retries on the next refresh; any other failure waits one
                    // second.
                    this.nextRetry=this.Status=="RtssBusy"?DateTime.MinValue:DateTime.UtcNow.AddSeconds(1);
                }
                return;
            }
            // Using the window backend releases any RTSS instance left from an earlier backend.
            if(this.rtss!=null) {this.rtss.Dispose();this.rtss=null;}
            // Skips the redraw when the same text is already showing in a visible window.
            if(text==this.lastText&&this.window!=null&&this.window.Visible)return;
            Screen screen=null;
            // The last screen whose device name matches case-insensitively is chosen; with no
            // match the primary screen is used, and with no screen nothing is drawn.
            foreach(Screen candidate in Screen.AllScreens) {
                if(string.Equals(candidate.DeviceName,this.options.MonitorDevice,StringComparison.OrdinalIgnoreCase))screen=candidate;
            }
            if(screen==null)screen=Screen.PrimaryScreen;
            if(screen==null)return;
            if(this.window==null)this.window=new TimerOverlay();
            if(this.frames==null)this.frames=new TimerFrameCache(this.options);
            // The rendered frame is disposed as soon as Present returns.
            using(var frame=(this.options.Parts==null)?this.frames.Render(text):this.frames.Render(elapsed)) {
                // X and Y are offsets from the screen's top-left, so a screen at (1920,0) with
                // X=20 and Y=10 gives (1940,10).
                this.window.Present(frame,new System.Drawing.Point(screen.Bounds.Left+this.options.X,
                    screen.Bounds.Top+this.options.Y),this.options.Opacity);
            }
            this.lastText=text;
            this.Status="";
        }
        /// <summary>
        /// On the RTSS backend a keep-on-top request becomes a scheduled refresh; otherwise the
        /// overlay window handles it.
        /// </summary>
        internal void KeepOnTop() {
            if(this.options.Backend==TimerBackend.Rtss&&this.Visible)this.RefreshScheduled();
            else if(this.window!=null)this.window.KeepOnTop();
        }
        private void DisplaysChanged(object sender,EventArgs e) {
            // Ignores the change when the dispatcher has no handle yet or is already disposed.
            if(this.disposed||this.dispatcher==null||!this.dispatcher.IsHandleCreated||this.dispatcher.IsDisposed)return;
            // BeginInvoke can still throw InvalidOperationException if the handle goes away after
            // the check; the change is then dropped.
            try {
                this.dispatcher.BeginInvoke((MethodInvoker)delegate {
                    this.lastText=null;
                    this.Refresh();
                });
            } catch(InvalidOperationException) {
            }
        }
        public void Dispose() {
            if(this.disposed)return;
            // Set first so the guarded methods return early from here on.
            this.disposed=true;
            this.displayTimer.Stop();
            this.displayTimer.Tick-=this.Tick;
            this.displayTimer.Dispose();
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged-=this.DisplaysChanged;
            if(this.window!=null) {this.window.Dispose();this.window=null;}
            if(this.rtss!=null) {this.rtss.Dispose();this.rtss=null;}
            if(this.frames!=null) {this.frames.Dispose();this.frames=null;}
        }
    }
}
