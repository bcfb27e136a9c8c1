/*
 * Merges several gamepad providers into one. Each Poll polls every child, swallowing any exception
 * it throws, and then rebuilds a shared map from device index to owning child under a lock
 * whenever any child's TopologyVersion has moved. State reads go to the owning child, and trigger
 * checks ask the children in order. Button events from every child are forwarded through this
 * object's own InputDown and InputUp. Poll must run once before any device is reported or
 * readable, because the map starts empty. Array order sets priority: the earliest child that lists
 * an index owns it.
 */
using System;
using System.Collections.Generic;

namespace InputStitch
{
    internal sealed class CompositeInputProvider : IGamepadInputProvider, IDisposable
    {
        /// <summary>
        /// Private copy of the constructor argument, so its order, which decides ownership
        /// priority, cannot be changed from outside.
        /// </summary>
        private readonly IGamepadInputProvider[] providers;
        /// <summary>
        /// Child TopologyVersion values seen at the last rebuild, parallel to providers; Poll
        /// compares against them to detect a change.
        /// </summary>
        private readonly long[] versions;
        private readonly object sync = new object();

        /// <summary>
        /// Replaced whole on each rebuild rather than edited in place, so a reader holding the lock
        /// always sees a complete map.
        /// </summary>
        private Dictionary<int, IGamepadInputProvider> ownerByIndex = new Dictionary<int, IGamepadInputProvider>();
        /// <summary>
        /// Kept sorted ascending; ConnectedDeviceIndices hands out a clone.
        /// </summary>
        private int[] indices = new int[0];
        private bool initialized;
        private Action<InputEventInfo> inputDown;
        private Action<InputEventInfo> inputUp;
        /// <summary>
        /// Sum of the children's versions at the last rebuild; for example, children at 3 and 5
        /// give 8.
        /// </summary>
        private long topologyVersion;

        public CompositeInputProvider(params IGamepadInputProvider[] providers)
        {
            if (providers == null || providers.Length == 0)
            {
                throw new ArgumentException("At least one provider is required.", "providers");
            }

            // The clone keeps later edits to the caller's array from reaching this object.
            this.providers = (IGamepadInputProvider[])providers.Clone();
            versions = new long[providers.Length];
            // Overwrites any InputDown and InputUp the children already had, so their events now
            // go only through this composite.
            AttachChildHandlers();
        }

        public string ProviderName
        {
            get { return "composite"; }
        }

        public IGamepadInputProvider[] Providers
        {
            // Returns a copy of the array; the provider objects themselves are shared.
            get { return (IGamepadInputProvider[])providers.Clone(); }
        }

        /// <summary>
        /// ForwardDown and ForwardUp read the field when each event fires, so a handler assigned
        /// after construction still receives child events.
        /// </summary>
        public Action<InputEventInfo> InputDown
        {
            get { return inputDown; }
            set { inputDown = value; }
        }

        public Action<InputEventInfo> InputUp
        {
            get { return inputUp; }
            set { inputUp = value; }
        }

        public long TopologyVersion
        {
            get
            {
                lock (sync)
                {
                    return topologyVersion;
                }
            }
        }

        public void Poll()
        {
            foreach (IGamepadInputProvider provider in providers)
            {
                try
                {
                    // A failing child is skipped so that the others are still polled and the
                    // topology check below still runs.
                    provider.Poll();
                }
                catch
                {
                }
            }

            lock (sync)
            {
                // The first Poll always rebuilds, even when every child still reports version 0.
                bool changed = !initialized;
                for (int index = 0; index < providers.Length; index++)
                {
                    if (providers[index].TopologyVersion != versions[index])
                    {
                        changed = true;
                    }
                }

                if (!changed)
                {
                    return;
                }

                // Children are walked in array order, and the first one that lists an index keeps
                // it. For example, if A lists {0,1} and B lists {1,2}, then 0 and 1 go to A, 2
                // goes to B, and indices becomes [0,1,2].
                Dictionary<int, IGamepadInputProvider> newOwner = new Dictionary<int, IGamepadInputProvider>();
                long[] newVersions = new long[providers.Length];
                long aggregate = 0;
                for (int index = 0; index < providers.Length; index++)
                {
                    IGamepadInputProvider provider = providers[index];
                    newVersions[index] = provider.TopologyVersion;
                    aggregate += newVersions[index];
                    foreach (int deviceIndex in provider.ConnectedDeviceIndices())
                    {
                        if (!newOwner.ContainsKey(deviceIndex))
                        {
                            newOwner[deviceIndex] = provider;
                        }
                    }
                }

                List<int> combined = new List<int>(newOwner.Keys);
                combined.Sort();
                indices = combined.ToArray();
                ownerByIndex = newOwner;
                // Copied into the existing array because the field is readonly.
                Array.Copy(newVersions, versions, versions.Length);
                topologyVersion = aggregate;
                initialized = true;
            }
        }

        public int[] ConnectedDeviceIndices()
        {
            lock (sync)
            {
                return (int[])indices.Clone();
            }
        }

        public bool TryGetState(int deviceIndex, out XInputPadState state)
        {
            IGamepadInputProvider owner;
            lock (sync)
            {
                // An unknown index, which includes every index before the first Poll, returns
                // false with a default state.
                if (!ownerByIndex.TryGetValue(deviceIndex, out owner))
                {
                    state = new XInputPadState();
                    return false;
                }
            }

            // The child is called outside the lock, so a slow read from it does not hold up Poll
            // or other readers.
            return owner.TryGetState(deviceIndex, out state);
        }

        public bool IsTriggerSatisfied(TriggerSpec trigger)
        {
            // Stops at the first child that reports true; later children are not asked.
            foreach (IGamepadInputProvider provider in providers)
            {
                if (provider.IsTriggerSatisfied(trigger))
                {
                    return true;
                }
            }

            return false;
        }

        public void Dispose()
        {
            // Child handlers are cleared before the children are disposed. A failure while
            // disposing one child is swallowed so the rest are still disposed.
            DetachChildHandlers();
            foreach (IGamepadInputProvider provider in providers)
            {
                try
                {
                    provider.Dispose();
                }
                catch
                {
                }
            }

            lock (sync)
            {
                // Clears the lookup so that TryGetState and ConnectedDeviceIndices report nothing
                // after disposal.
                ownerByIndex.Clear();
                indices = new int[0];
            }
        }

        private void AttachChildHandlers()
        {
            foreach (IGamepadInputProvider provider in providers)
            {
                provider.InputDown = ForwardDown;
                provider.InputUp = ForwardUp;
            }
        }

        private void DetachChildHandlers()
        {
            foreach (IGamepadInputProvider provider in providers)
            {
                try
                {
                    provider.InputDown = null;
                    provider.InputUp = null;
                }
                catch
                {
                }
            }
        }

        private void ForwardDown(InputEventInfo inputEvent)
        {
            // Copied to a local so that a concurrent reassignment to null between the check and
            // the call cannot cause a null reference.
            Action<InputEventInfo> handler = inputDown;
            if (handler != null)
            {
                handler(inputEvent);
            }
        }

        private void ForwardUp(InputEventInfo inputEvent)
        {
            Action<InputEventInfo> handler = inputUp;
            if (handler != null)
            {
                handler(inputEvent);
            }
        }
    }
}
