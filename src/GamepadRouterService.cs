using System;
using System.Collections.Generic;
using System.Linq;

namespace InputStitch
{
    /// <summary>
    /// Decides which physical controllers the router may merge, from the source policy and the
    /// device identity service's last inventory. "SelectedDevices" needs to know which device
    /// sits in which slot: while the inventory is older than the input topology, nothing is
    /// routed, so a controller left out cannot slip through after a reconnect. Devices without an
    /// XInput slot (SDL3's) cannot be told apart there and are routed only under "AllVisible".
    /// </summary>
    internal sealed class RouterSourcePolicyEvaluator
    {
        private const string SelectedDevices = "SelectedDevices";
        private readonly DeviceIdentityService identity;
        private volatile RouterSourcePolicyConfig policy;

        internal RouterSourcePolicyEvaluator(DeviceIdentityService identity, RouterSourcePolicyConfig policy)
        {
            this.identity = identity;
            Update(policy);
        }

        /// <summary>Whether every visible controller is routed, with no source filtering.</summary>
        internal bool IsAllVisible
        {
            get { return !string.Equals(policy.Mode, SelectedDevices, StringComparison.OrdinalIgnoreCase); }
        }

        internal void Update(RouterSourcePolicyConfig newPolicy)
        {
            RouterSourcePolicyConfig copy = newPolicy == null ? new RouterSourcePolicyConfig() : newPolicy.Clone();
            RouterSourcePolicyConfig.Normalize(copy);
            policy = copy;
        }

        /// <summary>
        /// The device indices that may be routed, and a short status of why others are not.
        /// </summary>
        internal List<int> Allowed(int[] indices, long topologyVersion, out string status)
        {
            RouterSourcePolicyConfig current = policy;
            if (IsAllVisible)
            {
                status = "all-visible";
                return indices.ToList();
            }
            if (identity == null || !identity.IsTopologyCurrent(topologyVersion))
            {
                status = "waiting-for-device-identity";
                return new List<int>();
            }
            HashSet<int> selected = new HashSet<int>(identity.Current.Items
                .Where(item => item.Present && item.XInputSlot >= 0 && current.DeviceKeys.Contains(item.DeviceKey))
                .Select(item => item.XInputSlot));
            status = "selected=" + selected.Count;
            return indices.Where(selected.Contains).ToList();
        }
    }

    /// <summary>
    /// Merges the allowed physical controllers into the program's virtual Xbox pad: each tick it
    /// reads their state, joins it (buttons of any pad, the furthest trigger and stick) and presses,
    /// moves or releases the virtual pad's controls through the output ownership manager under its
    /// own source, so macros and the router share the pad without fighting over it.
    /// </summary>
    internal sealed class GamepadRouterService : IDisposable
    {
        internal const string SourceId = "gamepad-router";
        private static readonly GamepadControl[] Analogs = { GamepadControl.LeftTrigger, GamepadControl.RightTrigger, GamepadControl.LeftStick, GamepadControl.RightStick };

        private readonly OutputOwnershipManager ownership;
        private readonly RouterSourcePolicyEvaluator policy;
        private readonly object sync = new object();
        /// <summary>What the router holds down on the virtual pad now, by control.</summary>
        private readonly Dictionary<GamepadControl, InputSpec> held = new Dictionary<GamepadControl, InputSpec>();
        private volatile bool enabled;
        private volatile string lastStatus = "not-started";
        private volatile string policyStatus = "";
        private volatile int routedControllerCount;

        internal GamepadRouterService(OutputOwnershipManager ownership, RouterSourcePolicyEvaluator policy)
        {
            this.ownership = ownership;
            this.policy = policy;
        }

        internal bool Enabled
        {
            get { return enabled; }
        }

        internal string LastStatus
        {
            get { return lastStatus; }
        }

        internal string PolicyStatus
        {
            get { return policyStatus; }
        }

        internal int RoutedControllerCount
        {
            get { return routedControllerCount; }
        }

        internal void Configure(bool enable)
        {
            if (!enable) Stop("disabled");
            else if (!enabled) lastStatus = "enabled";
            enabled = enable;
        }

        /// <summary>
        /// The program's own slot is never read back as a source. Without a virtual Xbox pad in a
        /// slot there is nowhere to route to, and whatever is held is let go.
        /// </summary>
        internal void Tick(IGamepadInputProvider input, int ownSlot)
        {
            lock (sync)
            {
                if (!enabled || input == null) return;
                if (ownSlot < 0)
                {
                    ReleaseAll();
                    routedControllerCount = 0;
                    lastStatus = "no-virtual-pad";
                    return;
                }
                string status = "none";
                List<int> sources = policy == null
                    ? input.ConnectedDeviceIndices().ToList()
                    : policy.Allowed(input.ConnectedDeviceIndices(), input.TopologyVersion, out status);
                policyStatus = status;
                XInputPadState merged = new XInputPadState();
                int routed = 0;
                foreach (int index in sources)
                {
                    XInputPadState state;
                    if (index == ownSlot || !input.TryGetState(index, out state)) continue;
                    routed++;
                    merged.Buttons |= state.Buttons;
                    merged.LeftTrigger = Math.Max(merged.LeftTrigger, state.LeftTrigger);
                    merged.RightTrigger = Math.Max(merged.RightTrigger, state.RightTrigger);
                    if (Magnitude(state.ThumbLX, state.ThumbLY) > Magnitude(merged.ThumbLX, merged.ThumbLY)) { merged.ThumbLX = state.ThumbLX; merged.ThumbLY = state.ThumbLY; }
                    if (Magnitude(state.ThumbRX, state.ThumbRY) > Magnitude(merged.ThumbRX, merged.ThumbRY)) { merged.ThumbRX = state.ThumbRX; merged.ThumbRY = state.ThumbRY; }
                }
                routedControllerCount = routed;
                try
                {
                    Apply(merged);
                    lastStatus = "routing";
                }
                catch (OutputOwnershipException ex)
                {
                    held.Clear();
                    lastStatus = "output-failed: " + ex.Message;
                    AppLog.Write("Gamepad router could not drive the virtual pad", ex);
                }
            }
        }

        /// <summary>
        /// Lets go of everything routed; the router stays enabled and the next tick routes again.
        /// </summary>
        internal void Stop(string reason)
        {
            lock (sync)
            {
                try
                {
                    ReleaseAll();
                }
                catch (OutputOwnershipException ex)
                {
                    held.Clear();
                    AppLog.Write("Gamepad router release failed", ex);
                }
                routedControllerCount = 0;
                lastStatus = "stopped: " + reason;
            }
        }

        public void Dispose()
        {
            Stop("disposed");
            enabled = false;
        }

        private void Apply(XInputPadState state)
        {
            for (int i = 0; i < Sdl3InputProvider.EdgeMasks.Length; i++)
            {
                InputSpec wanted = (state.Buttons & Sdl3InputProvider.EdgeMasks[i]) == 0 ? null : new InputSpec { Kind = InputKind.Gamepad, GamepadControl = Sdl3InputProvider.EdgeControls[i] };
                Set(Sdl3InputProvider.EdgeControls[i], wanted);
            }
            foreach (GamepadControl control in Analogs)
            {
                InputSpec wanted = new InputSpec { Kind = InputKind.Gamepad, GamepadControl = control, GamepadX = 0, GamepadY = 0, GamepadValue = 0 };
                switch (control)
                {
                    case GamepadControl.LeftTrigger: wanted.GamepadValue = state.LeftTrigger * 100 / byte.MaxValue; break;
                    case GamepadControl.RightTrigger: wanted.GamepadValue = state.RightTrigger * 100 / byte.MaxValue; break;
                    case GamepadControl.LeftStick: wanted.GamepadX = Percent(state.ThumbLX); wanted.GamepadY = Percent(state.ThumbLY); break;
                    default: wanted.GamepadX = Percent(state.ThumbRX); wanted.GamepadY = Percent(state.ThumbRY); break;
                }
                bool resting = wanted.GamepadValue == 0 && wanted.GamepadX == 0 && wanted.GamepadY == 0;
                Set(control, resting ? null : wanted);
            }
        }

        /// <summary>
        /// Presses a control that is wanted and not held, moves one whose value changed, and
        /// releases one no longer wanted.
        /// </summary>
        private void Set(GamepadControl control, InputSpec wanted)
        {
            InputSpec current;
            bool isHeld = held.TryGetValue(control, out current);
            if (wanted == null)
            {
                if (!isHeld) return;
                held.Remove(control);
                ownership.SetUp(SourceId, current);
            }
            else if (!isHeld || !MacroExecutor.SameGamepadState(current, wanted))
            {
                held[control] = wanted;
                ownership.SetDown(SourceId, wanted);
            }
        }

        private void ReleaseAll()
        {
            List<InputSpec> release = held.Values.ToList();
            held.Clear();
            foreach (InputSpec input in release) ownership.SetUp(SourceId, input);
        }

        private static int Percent(short axis)
        {
            return Math.Max(-100, Math.Min(100, (int)Math.Round(axis * 100.0 / short.MaxValue)));
        }

        private static double Magnitude(short x, short y)
        {
            return (double)x * x + (double)y * y;
        }
    }
}
