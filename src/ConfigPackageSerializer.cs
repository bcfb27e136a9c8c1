using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace InputStitch
{
    /// <summary>
    /// Reads and writes the config file, macro packages (*.mpmacro) and profiles (*.mpprofile),
    /// and repairs what a loaded file leaves out. Files are written through AtomicXmlFileStore.
    /// Older forms are accepted where the callers offer them: a plain config XML imports as a
    /// macro package or loads as a profile, and a profile imports as a macro package.
    /// </summary>
    internal static class ConfigPackageSerializer
    {
        internal static void SerializeMacroPackageToFile(MacroPackage value, string path)
        {
            if (value == null) throw new ArgumentNullException("value");
            value.FormatVersion = AppInfo.MacroPackageFormatVersion;
            new AtomicXmlFileStore<MacroPackage>(path).Save(value);
        }

        internal static void SerializeProfilePackageToFile(ProfilePackage value, string path)
        {
            if (value == null) throw new ArgumentNullException("value");
            value.FormatVersion = AppInfo.ProfileFormatVersion;
            if (value.Config != null) value.Config.FormatVersion = AppInfo.ConfigFormatVersion;
            new AtomicXmlFileStore<ProfilePackage>(path).Save(value);
        }

        /// <summary>
        /// Returns null when the file does not exist; a newer format version throws.
        /// </summary>
        internal static MacroConfig DeserializeConfigFromFile(string path)
        {
            MacroConfig config = new AtomicXmlFileStore<MacroConfig>(path).Load();
            if (config == null) return null;
            EnsureSupportedFormatVersion(config.FormatVersion, AppInfo.ConfigFormatVersion, ConfigLabel());
            NormalizeConfig(config);
            return config;
        }

        internal static MacroPackage DeserializeMacroPackageOrLegacyConfig(string path)
        {
            string root = RootElementName(path);
            List<MacroDefinition> macros;
            if (root == "MacroPackage")
            {
                MacroPackage package = new AtomicXmlFileStore<MacroPackage>(path).Load();
                EnsureSupportedFormatVersion(package.FormatVersion, AppInfo.MacroPackageFormatVersion,
                    Localizer.IsEnglish ? "Macro package" : "宏包");
                macros = package.Macros;
            }
            else if (root == "ProfilePackage")
            {
                MacroConfig config = DeserializeProfilePackageOrLegacy(path).Config;
                macros = config == null ? null : config.Macros;
            }
            else
            {
                macros = LoadLegacyConfig(path, root).Macros;
            }
            MacroPackage result = new MacroPackage();
            result.Macros = macros ?? new List<MacroDefinition>();
            NormalizeMacroDefinitions(result.Macros);
            return result;
        }

        internal static ProfilePackage DeserializeProfilePackageOrLegacy(string path)
        {
            string root = RootElementName(path);
            ProfilePackage package;
            if (root == "ProfilePackage")
            {
                package = new AtomicXmlFileStore<ProfilePackage>(path).Load();
                EnsureSupportedFormatVersion(package.FormatVersion, AppInfo.ProfileFormatVersion,
                    Localizer.IsEnglish ? "Profile" : "配置方案");
                if (package.Config != null)
                {
                    EnsureSupportedFormatVersion(package.Config.FormatVersion, AppInfo.ConfigFormatVersion, ConfigLabel());
                }
            }
            else
            {
                // A legacy profile is a bare config file: it is named after the file and bound to
                // no process.
                package = new ProfilePackage();
                package.ProfileName = Path.GetFileNameWithoutExtension(path);
                package.Config = LoadLegacyConfig(path, root);
            }
            package.ProfileName = package.ProfileName ?? "";
            package.BoundProcessName = (package.BoundProcessName ?? "").Trim();
            if (package.Config != null) NormalizeConfig(package.Config);
            return package;
        }

        /// <summary>
        /// Refuses a file written by a newer program. A missing version is an old file and is
        /// accepted; one that is not a number cannot be understood and is refused.
        /// </summary>
        internal static void EnsureSupportedFormatVersion(string found, string current, string label)
        {
            if (string.IsNullOrWhiteSpace(found)) return;
            int foundVersion, currentVersion;
            if (!int.TryParse(current, out currentVersion))
            {
                throw new ArgumentException("Invalid current format version: " + current, "current");
            }
            if (int.TryParse(found.Trim(), out foundVersion) && foundVersion <= currentVersion) return;
            throw new InvalidDataException(Localizer.IsEnglish
                ? label + " format version " + found.Trim() + " is newer than this version of InputStitch supports (" + current + "). Update InputStitch to open it."
                : label + "的格式版本 " + found.Trim() + " 高于当前程序支持的版本 " + current + "，请先更新 InputStitch。");
        }

        /// <summary>
        /// Fills everything a loaded or imported config may lack, so the rest of the program can
        /// rely on every part being present and in range.
        /// </summary>
        internal static void NormalizeConfig(MacroConfig value)
        {
            if (value == null) return;
            value.FormatVersion = AppInfo.ConfigFormatVersion;
            if (value.Macros == null) value.Macros = new List<MacroDefinition>();
            NormalizeMacroDefinitions(value.Macros);
            NormalizeMappingLayers(value);
            if (value.PanicTrigger == null) value.PanicTrigger = new MacroConfig().PanicTrigger;
            value.UiRunStartDelayMs = Math.Max(0, Math.Min(10000, value.UiRunStartDelayMs));
            value.Language = string.Equals(value.Language, Localizer.English, StringComparison.OrdinalIgnoreCase)
                ? Localizer.English
                : Localizer.Chinese;
            if (string.IsNullOrWhiteSpace(value.UpdateMode)) value.UpdateMode = "Automatic";
            value.GamepadDeviceType = VirtualGamepadTypes.Normalize(value.GamepadDeviceType);
            if (value.GamepadRouterSourcePolicy == null) value.GamepadRouterSourcePolicy = new RouterSourcePolicyConfig();
            RouterSourcePolicyConfig.Normalize(value.GamepadRouterSourcePolicy);
            if (value.IdleGamepad == null) value.IdleGamepad = new IdleGamepadOptions();
            if (value.Crosshair == null) value.Crosshair = new CrosshairOptions();
            value.Crosshair.Normalize();
            if (value.Timer == null) value.Timer = new TimerOptions();
            value.Timer.Normalize();
            if (value.NetworkControl == null) value.NetworkControl = new NetworkControlOptions();
            value.NetworkControl.Normalize();
            value.LastShownReleaseSummaryVersion = value.LastShownReleaseSummaryVersion ?? "";
            value.TargetProcessName = value.TargetProcessName ?? "";
            value.TargetWindowTitle = value.TargetWindowTitle ?? "";
            value.TargetWindowClass = value.TargetWindowClass ?? "";
        }

        /// <summary>
        /// Drops null macros and steps and gives every macro its parts: a name, a trigger, an
        /// activator, conditions, a layer and timings in range.
        /// </summary>
        internal static void NormalizeMacroDefinitions(List<MacroDefinition> macros)
        {
            if (macros == null) return;
            macros.RemoveAll(m => m == null);
            foreach (MacroDefinition macro in macros)
            {
                if (string.IsNullOrWhiteSpace(macro.Name)) macro.Name = Localizer.T("新宏");
                macro.Description = macro.Description ?? "";
                if (macro.Trigger == null) macro.Trigger = new TriggerSpec();
                macro.RepeatCount = Math.Max(1, macro.RepeatCount);
                if (macro.Activator == null) macro.Activator = new ActivatorConfig();
                ActivatorConfig.Normalize(macro.Activator);
                if (macro.Conditions == null) macro.Conditions = new MacroConditionConfig();
                MacroConditionConfig.Normalize(macro.Conditions);
                macro.MappingLayerId = string.IsNullOrWhiteSpace(macro.MappingLayerId) ? "base" : macro.MappingLayerId.Trim();
                if (macro.Steps == null) macro.Steps = new List<MacroStep>();
                macro.Steps.RemoveAll(s => s == null);
                foreach (MacroStep step in macro.Steps)
                {
                    // A wheel step has no held state, so it can only be a tap.
                    if (step.Kind == InputKind.WheelUp || step.Kind == InputKind.WheelDown) step.Action = MacroAction.Tap;
                    step.HoldMs = Math.Max(0, step.HoldMs);
                    step.DelayMs = Math.Max(0, step.DelayMs);
                    step.RandomDelayMinMs = Math.Max(0, step.RandomDelayMinMs);
                    step.RandomDelayMaxMs = Math.Max(step.RandomDelayMinMs, step.RandomDelayMaxMs);
                }
            }
        }

        /// <summary>
        /// Leaves the base layer first and unique, every other layer with its own id and a name,
        /// and every macro on a layer that exists.
        /// </summary>
        internal static void NormalizeMappingLayers(MacroConfig value)
        {
            if (value == null) return;
            List<MappingLayerDefinition> layers = new List<MappingLayerDefinition>();
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            MappingLayerDefinition baseLayer = null;
            foreach (MappingLayerDefinition layer in value.MappingLayers ?? new List<MappingLayerDefinition>())
            {
                if (layer == null) continue;
                if (layer.IsBase || string.Equals(layer.Id, "base", StringComparison.OrdinalIgnoreCase))
                {
                    if (baseLayer == null) baseLayer = layer;
                    continue;
                }
                if (string.IsNullOrWhiteSpace(layer.Id)) layer.Id = "layer-" + Guid.NewGuid().ToString("N");
                layer.Id = layer.Id.Trim();
                if (!ids.Add(layer.Id)) continue;
                if (string.IsNullOrWhiteSpace(layer.Name)) layer.Name = layer.Id;
                if (layer.ContextCondition != null) MacroConditionConfig.Normalize(layer.ContextCondition);
                layers.Add(layer);
            }
            if (baseLayer == null) baseLayer = new MappingLayerDefinition();
            baseLayer.Id = "base";
            baseLayer.IsBase = true;
            if (string.IsNullOrWhiteSpace(baseLayer.Name)) baseLayer.Name = "基础层";
            if (baseLayer.ContextCondition != null) MacroConditionConfig.Normalize(baseLayer.ContextCondition);
            layers.Insert(0, baseLayer);
            ids.Add("base");
            value.MappingLayers = layers;
            if (value.Macros == null) return;
            foreach (MacroDefinition macro in value.Macros)
            {
                if (macro != null && (string.IsNullOrWhiteSpace(macro.MappingLayerId) || !ids.Contains(macro.MappingLayerId)))
                {
                    macro.MappingLayerId = "base";
                }
            }
        }

        /// <summary>
        /// A deep copy through XML, so the copy is exactly what saving and loading would give.
        /// </summary>
        internal static MacroConfig CloneConfig(MacroConfig source)
        {
            if (source == null) return null;
            XmlSerializer serializer = new XmlSerializer(typeof(MacroConfig));
            using (MemoryStream buffer = new MemoryStream())
            {
                serializer.Serialize(buffer, source);
                buffer.Position = 0;
                return (MacroConfig)serializer.Deserialize(buffer);
            }
        }

        private static MacroConfig LoadLegacyConfig(string path, string root)
        {
            if (root != "MacroConfig")
            {
                throw new InvalidDataException((Localizer.IsEnglish ? "Not an InputStitch file: " : "不是 InputStitch 文件：") + Path.GetFileName(path));
            }
            MacroConfig config = new AtomicXmlFileStore<MacroConfig>(path).Load();
            EnsureSupportedFormatVersion(config.FormatVersion, AppInfo.ConfigFormatVersion, ConfigLabel());
            return config;
        }

        private static string RootElementName(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException(null, path);
            using (XmlReader reader = XmlReader.Create(path))
            {
                reader.MoveToContent();
                return reader.LocalName;
            }
        }

        private static string ConfigLabel()
        {
            return Localizer.IsEnglish ? "Configuration" : "配置文件";
        }
    }

    /// <summary>
    /// The profiles saved in the profiles folder, for switching profile with the foreground program.
    /// </summary>
    internal static class ProfileCatalog
    {
        /// <summary>
        /// The first profile, in file name order, bound to the process; names match without case
        /// and with or without ".exe". Unreadable profiles are skipped. Null when none is bound.
        /// </summary>
        internal static string FindBoundProfileForProcess(string profilesDir, string processName)
        {
            string wanted = ProcessKey(processName);
            if (wanted.Length == 0 || string.IsNullOrWhiteSpace(profilesDir) || !Directory.Exists(profilesDir)) return null;
            string[] files = Directory.GetFiles(profilesDir, "*.mpprofile");
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                try
                {
                    ProfilePackage package = ConfigPackageSerializer.DeserializeProfilePackageOrLegacy(file);
                    if (package != null && ProcessKey(package.BoundProcessName) == wanted) return file;
                }
                catch (Exception ex)
                {
                    AppLog.Write("Profile could not be read: " + file, ex);
                }
            }
            return null;
        }

        private static string ProcessKey(string name)
        {
            string key = (name ?? "").Trim().ToLowerInvariant();
            return key.EndsWith(".exe", StringComparison.Ordinal) ? key.Substring(0, key.Length - 4) : key;
        }
    }
}
