/*
 * Exercises the XML persistence layer end to end, with each test working in its own temporary
 * folder that the constructor creates and Dispose deletes. Most tests write a file with
 * AtomicXmlFileStore or a ConfigPackageSerializer writer, read it back through a
 * ConfigPackageSerializer reader and compare fields. Other tests cover importing older file
 * shapes, refusing newer format versions, finding a profile bound to a process, NormalizeConfig's
 * repairs and CloneConfig's deep copy. SampleMacro supplies the shared fixture data whose values
 * the round-trip assertions check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace InputStitch.Tests
{
    public class ConfigPackageSerializerTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form makes the folder name unique, so tests that xUnit runs on separate
        /// class instances never share or overwrite each other's files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "inputstitch-tests-" + Guid.NewGuid().ToString("N"));

        public ConfigPackageSerializerTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The recursive delete also removes the deliberately malformed profile and any other
            // files a test left behind.
            Directory.Delete(folder, true);
        }

        private string PathOf(string name)
        {
            return Path.Combine(folder, name);
        }

        /// <summary>
        /// Fills nested objects (trigger, activator, conditions with an analog zone) and three
        /// steps of different kinds, so a round trip that dropped any nested type would fail an
        /// assertion. CloneConfigIsDeepAndKeepsNames relies on the first step's VirtualKey being
        /// 0x41.
        /// </summary>
        private static MacroDefinition SampleMacro()
        {
            MacroDefinition macro = new MacroDefinition { Name = "Combo", RunMode = TriggerRunMode.Hold, RepeatCount = 3, MappingLayerId = "layer-1" };
            macro.Trigger = new TriggerSpec { Ctrl = true, Kind = InputKind.Keyboard, VirtualKey = 0x70 };
            macro.Activator = new ActivatorConfig { Mode = ActivatorModes.LongPress, LongPressMs = 700 };
            macro.Conditions = new MacroConditionConfig { ForegroundProcessName = "game.exe" };
            macro.Conditions.Analog = new AnalogZoneCondition { Enabled = true, Control = GamepadControl.RightStick, Direction = AnalogConditionDirection.NegativeY, MinimumPercent = 20, MaximumPercent = 80 };
            macro.Steps.Add(new MacroStep { Kind = InputKind.Keyboard, VirtualKey = 0x41, HoldMs = 40, DelayMs = 10 });
            macro.Steps.Add(new MacroStep { Kind = InputKind.Gamepad, Action = MacroAction.Down, GamepadControl = GamepadControl.LeftTrigger, GamepadValue = 60 });
            macro.Steps.Add(new MacroStep { Kind = InputKind.WheelDown, RandomDelay = true, RandomDelayMinMs = 5, RandomDelayMaxMs = 9 });
            return macro;
        }

        [Fact]
        public void ConfigWithMacrosAndLayersSurvivesSaveAndLoad()
        {
            MacroConfig config = new MacroConfig();
            config.Macros.Add(SampleMacro());
            // MappingLayers[1] is indexed without adding a layer, so the test depends on a fresh
            // MacroConfig already holding a second layer; the reload assertion expects the two ids
            // to be "base" and "layer-1".
            config.MappingLayers[1].SwitchTrigger = new TriggerSpec { VirtualKey = 0x71 };
            config.MappingLayers[1].MomentarySwitch = true;
            config.MappingLayers[1].ContextCondition = new MacroConditionConfig { ForegroundTitleContains = "Arena" };
            // The file is written by the atomic store but read by the serializer, so both must
            // produce and accept the same XML shape.
            new AtomicXmlFileStore<MacroConfig>(PathOf("config.xml")).Save(config);

            MacroConfig loaded = ConfigPackageSerializer.DeserializeConfigFromFile(PathOf("config.xml"));

            MacroDefinition macro = Assert.Single(loaded.Macros);
            Assert.Equal("Combo", macro.Name);
            Assert.Equal(TriggerRunMode.Hold, macro.RunMode);
            Assert.True(macro.Trigger.Ctrl);
            Assert.Equal(0x70, macro.Trigger.VirtualKey);
            Assert.Equal(ActivatorModes.LongPress, macro.Activator.Mode);
            Assert.Equal(700, macro.Activator.LongPressMs);
            Assert.Equal("game.exe", macro.Conditions.ForegroundProcessName);
            Assert.Equal(AnalogConditionDirection.NegativeY, macro.Conditions.Analog.Direction);
            Assert.Equal(80, macro.Conditions.Analog.MaximumPercent);
            // Comparing the kinds as an array checks the step order as well as the count.
            Assert.Equal(new[] { InputKind.Keyboard, InputKind.Gamepad, InputKind.WheelDown }, macro.Steps.ConvertAll(s => s.Kind).ToArray());
            Assert.Equal(MacroAction.Down, macro.Steps[1].Action);
            Assert.Equal(9, macro.Steps[2].RandomDelayMaxMs);
            Assert.Equal("layer-1", macro.MappingLayerId);
            Assert.Equal(new[] { "base", "layer-1" }, loaded.MappingLayers.ConvertAll(l => l.Id).ToArray());
            Assert.True(loaded.MappingLayers[1].MomentarySwitch);
            Assert.Equal(0x71, loaded.MappingLayers[1].SwitchTrigger.VirtualKey);
            Assert.Equal("Arena", loaded.MappingLayers[1].ContextCondition.ForegroundTitleContains);
        }

        [Fact]
        public void MacroPackageRoundTripsAndLegacyFormsImport()
        {
            MacroPackage package = new MacroPackage();
            package.Macros.Add(SampleMacro());
            ConfigPackageSerializer.SerializeMacroPackageToFile(package, PathOf("one.mpmacro"));
            MacroPackage read = ConfigPackageSerializer.DeserializeMacroPackageOrLegacyConfig(PathOf("one.mpmacro"));
            Assert.Equal("Combo", Assert.Single(read.Macros).Name);
            Assert.Equal(3, read.Macros[0].Steps.Count);

            // A whole legacy config file imports its macro list.
            MacroConfig legacy = new MacroConfig { FormatVersion = "" };
            // Null Activator, Conditions and Steps imitate an older file. The reader must fill
            // them, as the assertions expect a non-null Activator and an empty step list.
            legacy.Macros.Add(new MacroDefinition { Name = "Old", Activator = null, Conditions = null, Steps = null });
            new AtomicXmlFileStore<MacroConfig>(PathOf("legacy.xml")).Save(legacy);
            // The same reader accepts three inputs: a macro package, a whole legacy config and a
            // profile package. From each it returns the macro list.
            MacroDefinition old = Assert.Single(ConfigPackageSerializer.DeserializeMacroPackageOrLegacyConfig(PathOf("legacy.xml")).Macros);
            Assert.Equal("Old", old.Name);
            Assert.NotNull(old.Activator);
            Assert.Empty(old.Steps);

            // So does a profile.
            ProfilePackage profile = new ProfilePackage();
            profile.Config.Macros.Add(SampleMacro());
            ConfigPackageSerializer.SerializeProfilePackageToFile(profile, PathOf("p.mpprofile"));
            Assert.Equal("Combo", Assert.Single(ConfigPackageSerializer.DeserializeMacroPackageOrLegacyConfig(PathOf("p.mpprofile")).Macros).Name);
        }

        [Fact]
        public void ProfileRoundTripsAndLegacyConfigLoadsAsProfile()
        {
            ProfilePackage profile = new ProfilePackage { ProfileName = "Race", BoundProcessName = "race.exe" };
            profile.Config.Macros.Add(SampleMacro());
            profile.Config.UseScanCodeInput = false;
            ConfigPackageSerializer.SerializeProfilePackageToFile(profile, PathOf("race.mpprofile"));

            // The profile name and bound process must survive alongside the nested config.
            ProfilePackage read = ConfigPackageSerializer.DeserializeProfilePackageOrLegacy(PathOf("race.mpprofile"));
            Assert.Equal("Race", read.ProfileName);
            Assert.Equal("race.exe", read.BoundProcessName);
            Assert.False(read.Config.UseScanCodeInput);
            Assert.Equal("Combo", Assert.Single(read.Config.Macros).Name);

            MacroConfig legacy = new MacroConfig();
            legacy.Macros.Add(new MacroDefinition { Name = "Old" });
            new AtomicXmlFileStore<MacroConfig>(PathOf("old-setup.xml")).Save(legacy);
            // A legacy config read as a profile has no name of its own. The name comes from the
            // file name without its extension ("old-setup.xml" gives "old-setup"), and the bound
            // process becomes empty.
            ProfilePackage fromLegacy = ConfigPackageSerializer.DeserializeProfilePackageOrLegacy(PathOf("old-setup.xml"));
            Assert.Equal("old-setup", fromLegacy.ProfileName);
            Assert.Equal("", fromLegacy.BoundProcessName);
            Assert.Equal("Old", Assert.Single(fromLegacy.Config.Macros).Name);
        }

        [Fact]
        public void NewerFormatVersionIsRefusedWithItsVersion()
        {
            MacroPackage package = new MacroPackage();
            package.Macros.Add(SampleMacro());
            ConfigPackageSerializer.SerializeMacroPackageToFile(package, PathOf("new.mpmacro"));
            // The Replace only has an effect while the serializer writes the literal
            // "<FormatVersion>3<". Raising the written version to 4 must make the reader throw.
            File.WriteAllText(PathOf("new.mpmacro"), File.ReadAllText(PathOf("new.mpmacro")).Replace("<FormatVersion>3<", "<FormatVersion>4<"));
            InvalidDataException refused = Assert.Throws<InvalidDataException>(() => ConfigPackageSerializer.DeserializeMacroPackageOrLegacyConfig(PathOf("new.mpmacro")));
            // The refusal message must contain the rejected version number.
            Assert.Contains("4", refused.Message);

            // The current and older versions are accepted, a version that is not a number is not.
            ConfigPackageSerializer.EnsureSupportedFormatVersion("2", AppInfo.ConfigFormatVersion, "x");
            ConfigPackageSerializer.EnsureSupportedFormatVersion(AppInfo.ConfigFormatVersion, AppInfo.ConfigFormatVersion, "x");
            Assert.Throws<InvalidDataException>(() => ConfigPackageSerializer.EnsureSupportedFormatVersion("3b", AppInfo.ConfigFormatVersion, "x"));
        }

        [Fact]
        public void BoundProfileIsFoundForItsProcessOnly()
        {
            ConfigPackageSerializer.SerializeProfilePackageToFile(new ProfilePackage { BoundProcessName = "Race.exe" }, PathOf("b.mpprofile"));
            ConfigPackageSerializer.SerializeProfilePackageToFile(new ProfilePackage { BoundProcessName = "" }, PathOf("a.mpprofile"));
            // The malformed file must be passed over instead of ending the search with an
            // exception.
            File.WriteAllText(PathOf("0-broken.mpprofile"), "<not xml");

            // Matching ignores case and an absent ".exe", so "race" and "RACE.EXE" both find the
            // profile bound to "Race.exe". An unrelated name returns null, and so does an empty
            // name, even though a.mpprofile's bound process is empty.
            Assert.Equal(PathOf("b.mpprofile"), ProfileCatalog.FindBoundProfileForProcess(folder, "race"));
            Assert.Equal(PathOf("b.mpprofile"), ProfileCatalog.FindBoundProfileForProcess(folder, "RACE.EXE"));
            Assert.Null(ProfileCatalog.FindBoundProfileForProcess(folder, "notepad.exe"));
            Assert.Null(ProfileCatalog.FindBoundProfileForProcess(folder, ""));
        }

        [Fact]
        public void NormalizeRepairsWhatCallersRelyOn()
        {
            MacroConfig config = new MacroConfig();
            // Every value set here is null, out of range or non-canonical, so each assertion below
            // checks one repair.
            config.MappingLayersXml = null;
            config.PanicTrigger = null;
            config.Language = "EN-us";
            config.GamepadDeviceType = "weird";
            config.Timer = null;
            config.Macros.Add(null);
            config.Macros.Add(new MacroDefinition
            {
                Name = " ",
                Trigger = null,
                RepeatCount = 0,
                Activator = new ActivatorConfig { Mode = "whileheld" },
                Conditions = null,
                MappingLayerId = "gone",
                Steps = new List<MacroStep> { null, new MacroStep { Kind = InputKind.WheelUp, Action = MacroAction.Down, HoldMs = -5 } }
            });

            // Expected repairs: a null layer list becomes a single base layer, "EN-us" becomes
            // "en-US", an unknown gamepad type becomes Xbox360, and null objects are replaced.
            // Null macros and steps are dropped, a blank name is filled and RepeatCount 0 becomes
            // 1. The lowercase "whileheld" maps to ActivatorModes.WhileHeld. The unknown layer
            // "gone" falls back to "base", a WheelUp step's Down becomes Tap, and HoldMs -5
            // becomes 0.
            ConfigPackageSerializer.NormalizeConfig(config);

            Assert.Equal("base", Assert.Single(config.MappingLayers).Id);
            Assert.True(config.MappingLayers[0].IsBase);
            Assert.NotNull(config.PanicTrigger);
            Assert.Equal("en-US", config.Language);
            Assert.Equal(VirtualGamepadTypes.Xbox360, config.GamepadDeviceType);
            Assert.NotNull(config.Timer);
            MacroDefinition macro = Assert.Single(config.Macros);
            Assert.False(string.IsNullOrWhiteSpace(macro.Name));
            Assert.NotNull(macro.Trigger);
            Assert.Equal(1, macro.RepeatCount);
            Assert.Equal(ActivatorModes.WhileHeld, macro.Activator.Mode);
            Assert.True(ActivatorModes.IsHoldLifecycle(macro));
            Assert.NotNull(macro.Conditions);
            Assert.Equal("base", macro.MappingLayerId);
            MacroStep step = Assert.Single(macro.Steps);
            Assert.Equal(MacroAction.Tap, step.Action);
            Assert.Equal(0, step.HoldMs);
        }

        [Fact]
        public void CloneConfigIsDeepAndKeepsNames()
        {
            MacroConfig config = new MacroConfig();
            config.Macros.Add(SampleMacro());
            MacroConfig copy = ConfigPackageSerializer.CloneConfig(config);
            // Changing a step in the copy must leave the original's 0x41 unchanged, which shows
            // the clone shares no step objects.
            copy.Macros[0].Steps[0].VirtualKey = 0x42;
            Assert.Equal("Combo", copy.Macros[0].Name);
            Assert.Equal(0x41, config.Macros[0].Steps[0].VirtualKey);
        }
    }
}
