/*
 * Runs a controller takeover on the main form and keeps the virtual Xbox 360 controller used for
 * merging connected. BeginControlledReplacement checks a series of guards in order: backend,
 * router ready, source policy "all visible", distinct selected devices, connected XInput slots,
 * services, elevation, and runtime stopped. Each failed guard returns its own state and message.
 * After the guards it quiets the router and outputs and hands the devices to the takeover
 * pipeline. replacementExpectedControllerSlots holds the connected slots from the check and is
 * reset to empty on each later failure and on stop. EnsureGamepadRouterReady connects the virtual
 * pad, warns about hot-plug while the target runs, and reports which slot the pad landed on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace InputStitch
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Every early return before StopRuntimeForConfigChange succeeds leaves the router,
        /// ownership and outputs untouched. Only after the runtime stops does the method stop the
        /// router and neutralize outputs, and a failed pipeline start resumes the router.
        /// </summary>
        private ControlledReplacementResult BeginControlledReplacement(IEnumerable<GamingDeviceDescriptor> selectedDevices)
        {
            if (controlledReplacement == null)
            {
                return new ControlledReplacementResult
                {
                    State = ControlledReplacementState.BackendUnavailable,
                    Message = "Controlled replacement is unavailable."
                };
            }
            // The short-circuit skips EnsureGamepadRouterReady when merging is off. Passing false
            // makes it a non-startup call, so it always sets status text and may show driver
            // guidance on failure.
            if (!config.GamepadRouterEnabled || !EnsureGamepadRouterReady(false))
            {
                return new ControlledReplacementResult
                {
                    State = ControlledReplacementState.RouterNotReady,
                    Message = "Controller merging must be enabled and connected first."
                };
            }
            if (routerSourcePolicyEvaluator != null && !routerSourcePolicyEvaluator.IsAllVisible)
            {
                return new ControlledReplacementResult
                {
                    State = ControlledReplacementState.RouterNotReady,
                    Message = "Controller takeover currently requires Router source policy 'all visible'. Stop takeover/source filtering before starting controlled replacement."
                };
            }
            // Devices are deduplicated by DeviceInstancePath, ignoring case. Null entries, blank
            // paths and repeats are dropped, so three selections where two paths differ only in
            // casing yield two devices. A null sequence counts as empty.
            var devices = new List<GamingDeviceDescriptor>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var device in selectedDevices ?? Array.Empty<GamingDeviceDescriptor>())
            {
                if (device != null && !string.IsNullOrWhiteSpace(device.DeviceInstancePath) && seen.Add(device.DeviceInstancePath))
                {
                    devices.Add(device);
                }
            }
            if (devices.Count == 0)
            {
                return new ControlledReplacementResult
                {
                    State = ControlledReplacementState.NoSourceDevices,
                    Message = "No controller device was selected for takeover."
                };
            }
            // Polling first makes the connected-slot list reflect current state. The array is kept
            // and cleared on each failure below, so a failed start leaves no expected slots
            // behind.
            if (gamepadInput != null) gamepadInput.Poll();
            replacementExpectedControllerSlots = GetConnectedGamepadIndices();
            if (replacementExpectedControllerSlots.Length == 0)
            {
                return new ControlledReplacementResult
                {
                    State = ControlledReplacementState.NoSourceDevices,
                    Message = "No external XInput controller is currently visible to InputStitch."
                };
            }
            if (slotAcquisition == null || controlledTakeoverPipeline == null)
            {
                replacementExpectedControllerSlots = new int[0];
                return new ControlledReplacementResult
                {
                    State = ControlledReplacementState.SlotAcquisitionFailed,
                    Message = "Slot-acquisition service is unavailable."
                };
            }
            // Elevation is required only when the virtual pad is not on XInput 0 and
            // pnpDeviceControl reports no elevation. A null pnpDeviceControl skips this check
            // entirely.
            if (GamepadOutput.OwnXboxUserIndex != 0 && pnpDeviceControl != null && !pnpDeviceControl.IsElevated)
            {
                replacementExpectedControllerSlots = new int[0];
                return new ControlledReplacementResult
                {
                    State = ControlledReplacementState.ElevationRequired,
                    Message = "Administrator permission is required to safely acquire XInput slot 0. No original controller was hidden."
                };
            }
            if (!StopRuntimeForConfigChange())
            {
                replacementExpectedControllerSlots = new int[0];
                return new ControlledReplacementResult
                {
                    State = ControlledReplacementState.SlotAcquisitionFailed,
                    Message = "Active macro runs could not be stopped safely before slot acquisition."
                };
            }
            // Idle is marked busy, the router stopped, output ownership cleared and all virtual
            // outputs neutralized before the pipeline runs, passing 0 with the devices.
            if (idleGamepad != null) idleGamepad.SetBusy(true);
            if (gamepadRouter != null) gamepadRouter.Stop("slot-acquisition");
            outputOwnership.ClearAll("slot-acquisition");
            GamepadOutput.NeutralizeAll();
            ControlledReplacementResult result = controlledTakeoverPipeline.Begin(devices, 0);
            // Started or failed, the slots have settled: idle time counts again, as after a run.
            EndIdleBusyIfNoRuntime();
            // A null result is treated as failure, so the router resumes just as after any
            // non-Active state.
            if (result != null && result.State == ControlledReplacementState.Active)
            {
                controlledReplacementHealthStatus = "healthy: monitoring-started";
                if (controlledReplacementHealthMonitor != null) controlledReplacementHealthMonitor.Start();
                runtimeTrace.Add("takeover-health-monitor", "started");
            }
            else
            {
                ResumeGamepadRouterAfterTakeoverFailure();
            }
            return result;
        }

        /// <summary>
        /// The health monitor stops and the status becomes "inactive" before the null check, so
        /// both happen even without a backend. Expected slots are cleared only when Stop actually
        /// runs.
        /// </summary>
        private ControlledReplacementResult StopControlledReplacement()
        {
            if (controlledReplacementHealthMonitor != null) controlledReplacementHealthMonitor.Stop();
            controlledReplacementHealthStatus = "inactive";
            if (controlledReplacement == null)
            {
                return new ControlledReplacementResult
                {
                    State = ControlledReplacementState.Idle,
                    Message = "Controlled replacement is already off."
                };
            }
            ControlledReplacementResult result = controlledReplacement.Stop();
            replacementExpectedControllerSlots = new int[0];
            return result;
        }
        /// <summary>
        /// Returns true only when the pad was newly connected (not reused) and a process matching
        /// the configured target name is running. The name is trimmed and its extension and folder
        /// removed, so "game.exe" is looked up as "game". Any exception yields false. Trace and log
        /// failures are swallowed so they cannot change the result.
        /// </summary>
        private bool NoteVirtualGamepadHotplugIfTargetRunning(bool reusedExistingConnection)
        {
            if (reusedExistingConnection || config == null || string.IsNullOrWhiteSpace(config.TargetProcessName)) return false;
            string processName = Path.GetFileNameWithoutExtension(config.TargetProcessName.Trim());
            if (processName.Length == 0) return false;
            Process[] processes = new Process[0];
            try
            {
                processes = Process.GetProcessesByName(processName);
                if (processes == null || processes.Length == 0) return false;
                virtualGamepadHotplugStatus = "virtual controller connected/reconnected while target process was already running: " + processName;
                try { runtimeTrace.Add("virtual-gamepad-hotplug", virtualGamepadHotplugStatus); } catch { }
                try { AppLog.Write("Virtual gamepad hot-plug warning: " + virtualGamepadHotplugStatus); } catch { }
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Every Process object returned by the lookup is disposed here, including on the
                // early-return and exception paths.
                if (processes != null)
                {
                    foreach (Process process in processes)
                    {
                        if (process != null) { try { process.Dispose(); } catch { } }
                    }
                }
            }
        }

        /// <summary>
        /// The leading space lets this text be appended directly to an existing status sentence.
        /// </summary>
        private string VirtualGamepadHotplugWarningText()
        {
            return Localizer.IsEnglish
                ? " The virtual controller was just connected while the configured target was already running. Some games do not reacquire a hot-plugged XInput device; restart the game if controller input is ignored."
                : " 虚拟手柄是在目标程序已经运行时刚刚连接/重连的；部分游戏不会重新接管热插拔后的 XInput 设备。如果游戏收不到手柄输入，请重启游戏。";
        }

        /// <summary>
        /// Returns true at once when config is null or merging is off, so callers treat that as
        /// ready. Otherwise it records whether an Xbox 360 pad was already connected before forcing
        /// the type and connecting; that flag decides whether a hot-plug warning is raised.
        /// </summary>
        private bool EnsureGamepadRouterReady(bool startup)
        {
            if (config == null || !config.GamepadRouterEnabled) return true;
            try
            {
                bool wasConnectedBeforeRouterEnsure = GamepadOutput.IsConnected
                    && string.Equals(GamepadOutput.ConnectedType, VirtualGamepadTypes.Xbox360, StringComparison.OrdinalIgnoreCase);
                config.GamepadDeviceType = VirtualGamepadTypes.Xbox360;
                ConnectXbox360Gamepad();
                bool virtualControllerHotplugWarning = NoteVirtualGamepadHotplugIfTargetRunning(wasConnectedBeforeRouterEnsure);
                // The router is configured only after the virtual pad connects, so a connection
                // failure jumps to the catch block without configuring it.
                if (gamepadRouter != null) gamepadRouter.Configure(true);

                int ownUserIndex = GamepadOutput.OwnXboxUserIndex;
                string status;
                if (ownUserIndex == 0)
                {
                    status = Localizer.IsEnglish
                        ? "Controller merge is active on XInput 0. Other visible XInput controllers are routed into it."
                        : "手柄汇总已启用：InputStitch 虚拟手柄位于 XInput 0，其他可见 XInput 手柄会转发到这里。";
                }
                else
                {
                    // Any non-zero slot produces a warning, e.g. slot 2 reads "Controller merge is
                    // active on XInput 2. Games that only read XInput 0…".
                    status = (Localizer.IsEnglish
                        ? "Controller merge is active on XInput "
                        : "手柄汇总已启用，但 InputStitch 虚拟手柄位于 XInput ") + ownUserIndex + (Localizer.IsEnglish
                            ? ". Games that only read XInput 0 may still ignore routed output."
                            : "。只读取 0 号槽位的游戏仍可能看不到汇总后的输出。");
                }
                if (virtualControllerHotplugWarning) status += VirtualGamepadHotplugWarningText();
                // At startup the status is shown only when attention is needed: the pad is off
                // slot 0 or the hot-plug warning fired. Every other call shows it.
                if (!startup || ownUserIndex != 0 || virtualControllerHotplugWarning) SetStatusSafe(status);
                return true;
            }
            catch (GamepadOutputException ex)
            {
                if (gamepadRouter != null) gamepadRouter.Stop("virtual-controller-unavailable");
                AppLog.Write("Controller router virtual gamepad connection failed", ex);
                SetStatusSafe((Localizer.IsEnglish ? "Controller merge unavailable: " : "手柄汇总不可用：") + ex.Message);
                if (!startup) GamepadDriverGuidance.Show(this, ex);
                return false;
            }
        }
    }
}
