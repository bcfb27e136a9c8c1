using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace InputStitch.Tests
{
    public class DeviceIdentityTests
    {
        [Fact]
        public void HidHideBackendHidesAllowsAndCloaksThroughTheTool()
        {
            IDeviceHidingBackend backend = HidHideStandIn.Backend();
            const string pad = @"HID\VID_045E&PID_028E&IG_00\7&1a2b3c&0&0000";
            const string program = @"C:\Program Files\Input Stitch\InputStitch.exe";
            Assert.True(backend.IsAvailable);
            try
            {
                Assert.True(backend.HideDevice(pad));
                Assert.True(backend.HideDevice(pad));
                Assert.True(backend.AllowApplication(program));
                Assert.True(backend.SetCloak(true));
                Assert.Equal(new[] { pad }, backend.ListHiddenDevices());
                Assert.Equal(new[] { program }, backend.ListAllowedApplications());
                Assert.True(backend.ReadCloakState());

                Assert.True(backend.UnhideDevice(pad));
                Assert.True(backend.DisallowApplication(program));
                Assert.True(backend.SetCloak(false));
                Assert.Empty(backend.ListHiddenDevices());
                Assert.Empty(backend.ListAllowedApplications());
                Assert.False(backend.ReadCloakState());
            }
            finally
            {
                backend.UnhideDevice(pad);
                backend.DisallowApplication(program);
            }
        }

        [Fact]
        public void HidHideBackendReportsAMissingToolAndABlankPath()
        {
            HidHideCliBackend missing = new HidHideCliBackend(Path.Combine(Path.GetTempPath(), "no-such-HidHideCLI"));
            Assert.False(missing.IsAvailable);
            Assert.False(missing.HideDevice(@"HID\VID_045E&PID_028E\1"));
            Assert.Contains("not found", missing.LastError);
            Assert.Null(missing.ListHiddenDevices());
            Assert.Null(missing.ReadCloakState());

            IDeviceHidingBackend backend = HidHideStandIn.Backend();
            Assert.False(backend.HideDevice(" "));
            Assert.NotEmpty(backend.LastError);
        }
    }
}
