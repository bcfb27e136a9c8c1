using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace InputStitch
{
    /// <summary>
    /// The interface language. Text is written in Chinese; in English T looks the Chinese up in
    /// the translation table, and Dynamic also translates status lines built from a known Chinese
    /// prefix and a variable tail. Text without a translation is shown as written.
    /// </summary>
    internal static class Localizer
    {
        internal const string Chinese = "zh-CN";
        internal const string English = "en-US";

        /// <summary>
        /// Chinese text to English: first the words status colouring looks for through
        /// ContainsMeaning, then every other text the interface passes to T, Dynamic or
        /// ApplyStaticControls. {0} and {1} mark parts filled in at run time (see Templates).
        /// </summary>
        private static readonly Dictionary<string, string> Table = new Dictionary<string, string>
        {
            { "状态：", "Status: " },
            { "紧急停止", "Emergency Stop" },
            { "已暂停", "paused" },
            { "等待", "waiting" },
            { "正在执行", "Running" },
            { "正在停止", "Stopping" },
            { "空闲", "Idle" },
            { "已导入", "Imported" },
            { "已导出", "Exported" },
            { "已保存", "Saved" },
            { "已载入", "Loaded" },
            { "出错", "error" },
            { "无法", "cannot" },
            { "失败", "failed" },
            { "录制", "record" },
            { "提示", "Tip" },
            { "开始执行", "Started" },
            { "重复的已启用触发键", "Duplicate enabled trigger" },
            { "已打开配置文件夹", "Opened the configuration folder" },
            { "提示：", "Tip: " },
            // Common words
            { "取消", "Cancel" },
            { "无", "None" },
            { "是", "Yes" },
            { "否", "No" },
            { "未知", "Unknown" },
            { "开启", "On" },
            { "已安装", "Installed" },
            { "未安装", "Not installed" },
            { "未设置", "Not assigned" },
            { "设置", "Settings" },
            { "新宏", "New macro" },
            { "基础层", "Base" },
            { " - 副本", " - Copy" },
            { "（当前 config.xml）", "(current config.xml)" },
            { "键鼠与手柄宏工具", "Keyboard, mouse and gamepad macro tool" },
            // Main window: buttons, labels, groups and check boxes
            { "＋ 新建宏", "＋ New macro" },
            { "复制", "Copy" },
            { "删除", "Delete" },
            { "导入与备份 ▾", "Import and backup ▾" },
            { "宏设置", "Macro settings" },
            { "名称：", "Name:" },
            { "启用触发键", "Enable shortcut" },
            { "备注：", "Notes:" },
            { "如何触发", "How it starts" },
            { "触发键：", "Shortcut:" },
            { "触发方式：", "Trigger mode:" },
            { "执行次数：", "Repeat count:" },
            { "次", "times" },
            { "当前映射层：", "Active layer: " },
            { "此宏属于：", "This macro belongs to:" },
            { "运行状态：", "Status:" },
            { "目标窗口", "Target window" },
            { "目标窗口：", "Target window:" },
            { "锁定刚才的目标窗口", "Lock the last target window" },
            { "清除目标", "Clear target" },
            { "执行步骤", "Steps" },
            { "▶ 执行所选宏", "▶ Run selected macro" },
            { "▷ 单步执行", "▷ Step through" },
            { "▷ 下一步", "▷ Next step" },
            { "▷ 正在执行…", "▷ Running…" },
            { "■ 正在停止…", "■ Stopping…" },
            { "● 录制宏", "● Record macro" },
            { "■ 停止录制", "■ Stop recording" },
            { "撤销", "Undo" },
            { "重做", "Redo" },
            { "操作", "Action" },
            { "按键 / 鼠标 / 手柄", "Key / mouse / gamepad" },
            { "每个步骤就是一次按键或鼠标操作。\r\n试着添加第一个步骤，设置要按的键和等待时间。", "Each step is one key or mouse action.\r\nAdd the first step and set the key to press and the wait." },
            { "＋ 添加第一个步骤", "＋ Add the first step" },
            { "＋ 添加步骤", "＋ Add step" },
            { "编辑", "Edit" },
            { "批量时间", "Batch timing" },
            { "上移", "Move up" },
            { "下移", "Move down" },
            { "全部停止", "Stop all" },
            { "准星…", "Crosshair…" },
            { "计时器…", "Timer…" },
            { "屏蔽触发键/鼠标事件", "Block trigger input" },
            { "保留 Shift 输入（固定开启）", "Keep Shift input (required)" },
            { "保留原手柄输入", "Controller input passes through" },
            { "更多设置 · 映射层与运行目标", "More options · Layers and run target" },
            { "○ （空宏）", "○ (empty macro)" },
            // Main window: tooltips (SetTip's source texts)
            { "导入宏、分享宏，或备份与载入整套方案。", "Import or share macros, or back up and load a whole profile." },
            { "打开安全、诊断、托盘和关于选项。", "Open safety, diagnostics, tray and about options." },
            { "将当前宏在列表中上移一位；多个已启用宏共用触发键时，列表靠上的宏优先触发。", "Move this macro up one place. When enabled macros share a shortcut, the higher one has priority." },
            { "将当前宏在列表中下移一位；多个已启用宏共用触发键时，列表靠上的宏优先触发。", "Move this macro down one place. When enabled macros share a shortcut, the higher one has priority." },
            { "关闭后，触发键不会启动这个宏；仍可点击“执行所选宏”。", "When off, the shortcut will not start this macro. You can still use Run." },
            { "给宏添加简短用途说明。备注会随宏包一起导出。", "Add a short note on what the macro is for. Notes are exported with macro packages." },
            { "持续重复整个宏，直到再次触发、松开按住型触发键、点击停止或使用紧急停止键。", "Repeat the whole macro until it is triggered again, a held shortcut is released, Stop is clicked or the Emergency Stop hotkey is used." },
            { "宏完整执行的次数。勾选无限循环后忽略此数值。", "How many times the whole macro runs. Ignored when Repeat until stopped is checked." },
            { "选择按下、松开、按住或连按触发键时如何运行宏。", "Choose when the shortcut starts and stops this macro." },
            { "调整短按、长按、双击的时间，或限制这个宏在哪些情况下生效。", "Adjust press timing or limit when this macro can run." },
            { "点击在键盘或鼠标图中选择；右侧箭头可改用实际按键录入。", "Choose on the keyboard or mouse diagram, or use the arrow to capture a physical input." },
            { "触发宏时阻止最后一个实际按键或鼠标事件继续传给当前程序；其他输入不受影响。", "When the macro triggers, keep the last physical key or mouse event from reaching the current program; other input is not affected." },
            { "这里已自动开启透传：按住 Shift 输出手柄的同时，Shift 仍会传给游戏并保留原本功能。切换到其他模式后仍使用原先的屏蔽偏好。", "Pass-through is automatically enabled here: Shift keeps its native game function while this held macro outputs gamepad input. The stored suppression preference is preserved for other modes." },
            { "这个测试版已经能读取手柄并追加键盘、鼠标或虚拟手柄输出，但暂时还不会让游戏看不到原来的实体/虚拟手柄。", "This Beta observes XInput and can add keyboard/mouse/gamepad output, but it does not yet hide the original controller from the game." },
            { "当前锁定的目标窗口。用于 UI 自动切换和保存方案时的进程绑定。", "The locked target window. Used to switch to it automatically and to bind a saved profile to its process." },
            { "先切到目标程序，再切回 InputStitch 后点击这里；程序会锁定最近有效的外部前台窗口。", "Switch to the target program, come back to InputStitch and click here; the most recent valid outside foreground window is locked." },
            { "清除当前目标窗口，不删除任何宏。", "Clear the target window without deleting any macro." },
            { "录制物理键盘、鼠标按钮和滚轮输入，自动换算为宏步骤；不记录鼠标移动。", "Record physical keyboard, mouse button and wheel input as macro steps; mouse movement is not recorded." },
            { "复制当前选中的一个或多个步骤，并插入到所选步骤之后。", "Copy the selected step or steps and insert them after the selection." },
            { "修改所选或全部步骤的按住时长、固定等待或随机等待。", "Edit hold duration, fixed waits or random waits for selected steps or all steps." },
            { "开始执行所选宏；所选宏正在运行时用于停止所选宏。", "Run the selected macro; while it runs, this stops it." },
            // What the editor protection pause names (RegisterUiSafetyControl)
            { "编辑步骤", "Editing steps" },
            { "添加宏步骤", "Add macro step" },
            { "编辑宏步骤", "Edit macro step" },
            { "复制宏步骤", "Copying macro steps" },
            { "删除宏步骤", "Deleting macro steps" },
            { "调整宏步骤顺序", "Reordering macro steps" },
            { "批量修改步骤间隔", "Batch editing step timing" },
            { "导入与备份", "Import and backup" },
            { "打开工具菜单", "Opening the tools menu" },
            { "对话框已打开", "A dialog is open" },
            { "选择宏", "Selecting a macro" },
            { "新增宏", "Adding a macro" },
            { "复制宏", "Copying a macro" },
            { "删除宏", "Deleting a macro" },
            { "调整宏列表顺序", "Reordering the macro list" },
            { "编辑名称", "Editing the name" },
            { "编辑备注", "Editing the notes" },
            { "修改全局触发设置", "Changing the global trigger setting" },
            { "录制触发键", "Recording the shortcut" },
            { "触发键设置", "Shortcut settings" },
            { "修改触发方式", "Changing the trigger mode" },
            { "修改时间与条件", "Changing timing and conditions" },
            { "修改触发屏蔽设置", "Changing trigger blocking" },
            { "修改执行次数", "Changing the repeat count" },
            { "修改循环设置", "Changing the repeat setting" },
            { "锁定目标窗口", "Locking the target window" },
            { "清除目标窗口", "Clearing the target window" },
            // Menus, tray and dialog titles
            { "设置...", "Settings..." },
            { "暂停全局宏触发", "Pause global macro triggers" },
            { "最小化到系统托盘", "Minimize to system tray" },
            { "语言 / Language", "Language" },
            { "诊断信息...", "Diagnostics..." },
            { "打开配置文件夹", "Open configuration folder" },
            { "打开日志文件夹", "Open log folder" },
            { "打开项目 GitHub", "Open project on GitHub" },
            { "关于 InputStitch...", "About InputStitch..." },
            { "显示 InputStitch", "Show InputStitch" },
            { "退出", "Exit" },
            { "导出 InputStitch 宏包", "Export InputStitch macro package" },
            { "InputStitch 宏包 (*.mpmacro)|*.mpmacro|所有文件 (*.*)|*.*", "InputStitch macro package (*.mpmacro)|*.mpmacro|All files (*.*)|*.*" },
            { "导入 InputStitch 宏", "Import InputStitch macros" },
            { "InputStitch 宏包 (*.mpmacro)|*.mpmacro|兼容配置 (*.xml;*.mpprofile)|*.xml;*.mpprofile|所有文件 (*.*)|*.*", "InputStitch macro package (*.mpmacro)|*.mpmacro|Compatible configuration (*.xml;*.mpprofile)|*.xml;*.mpprofile|All files (*.*)|*.*" },
            { "保存 InputStitch 配置方案", "Save InputStitch profile" },
            { "InputStitch 配置方案 (*.mpprofile)|*.mpprofile|所有文件 (*.*)|*.*", "InputStitch profile (*.mpprofile)|*.mpprofile|All files (*.*)|*.*" },
            { "载入 InputStitch 配置方案", "Load InputStitch profile" },
            { "InputStitch 配置方案 (*.mpprofile)|*.mpprofile|旧版 XML 配置 (*.xml)|*.xml|所有文件 (*.*)|*.*", "InputStitch profile (*.mpprofile)|*.mpprofile|Legacy XML configuration (*.xml)|*.xml|All files (*.*)|*.*" },
            { "绑定方案到目标进程", "Bind profile to target process" },
            { "载入配置方案", "Load profile" },
            // Status line
            { "状态：空闲", "Status: Idle" },
            { "正在执行：1 个宏", "Running: 1 macro" },
            { "状态：全局宏触发已暂停；紧急停止键仍有效。", "Status: Global macro triggers paused; the Emergency Stop hotkey still works." },
            { "状态：全局宏触发已恢复。", "Status: Global macro triggers resumed." },
            { "紧急停止：已向全部运行实例发送停止信号并释放受管输入。", "Emergency Stop: all runs were told to stop and managed input was released." },
            { "紧急停止：当前没有正在执行的宏。", "Emergency Stop: no macro is running." },
            { "提示：按住运行模式支持单键、修饰键组合和鼠标按钮；滚轮没有持续按下状态，不能作为按住触发键，请重新录制触发键。", "Tip: Hold modes support single keys, modifier combinations and mouse buttons. The wheel has no held state and cannot be a hold trigger; record the trigger again." },
            { "提示：按住运行模式支持修饰键组合；滚轮没有持续按下状态，不能作为按住触发键。", "Tip: Hold modes support modifier combinations. The wheel has no held state and cannot be a hold trigger." },
            { "提示：紧急停止键不建议使用滚轮，请选择键盘键或鼠标按钮。", "Tip: the wheel is not recommended for the Emergency Stop hotkey; choose a keyboard key or mouse button." },
            { "状态：已打开配置文件夹。", "Status: Opened the configuration folder." },
            { "状态：打开配置文件夹失败。", "Status: Opening the configuration folder failed." },
            { "状态：已导出宏包：{0}（{1} 个宏）", "Status: Exported macro package: {0} ({1} macros)" },
            { "状态：导出宏失败。", "Status: Macro export failed." },
            { "状态：导入宏失败。", "Status: Macro import failed." },
            { "状态：已导入 {0} 个宏；有 {1} 组已启用宏共享触发键，列表靠上的宏优先触发。", "Status: Imported {0} macro(s); {1} group(s) of enabled macros share a shortcut, and the higher macro in the list has priority." },
            { "状态：已导入 {0} 个宏，已追加到列表末尾。", "Status: Imported {0} macro(s), appended to the end of the list." },
            { "状态：未发现触发键重叠或紧急停止冲突。", "Status: No overlapping triggers or Emergency Stop conflicts found." },
            { "提示：触发键关系：{0}", "Tip: Trigger relations: {0}" },
            { "状态：已保存配置方案：{0}", "Status: Saved profile: {0}" },
            { "状态：已保存并绑定方案：{0}", "Status: Saved and bound profile: {0}" },
            { "状态：保存配置方案失败。", "Status: Saving the profile failed." },
            { "状态：已载入配置方案：{0}", "Status: Loaded profile: {0}" },
            { "状态：载入配置方案失败。", "Status: Loading the profile failed." },
            { "状态：操作失败：仍有宏在停止中。", "Status: Operation failed: macros are still stopping." },
            { "状态：已按前台程序自动切换方案：{0}", "Status: Switched profile for the foreground program: {0}" },
            { "状态：自动切换配置方案失败。", "Status: Automatic profile switch failed." },
            { "状态：已调整宏列表顺序。", "Status: Macro list order changed." },
            { "状态：正在录制触发键（按 Esc 取消）", "Status: Recording the trigger (press Esc to cancel)" },
            { "状态：请按下要使用的键/鼠标按钮/滚轮（Esc 取消）", "Status: Press the key, mouse button or wheel to use (Esc to cancel)" },
            { "状态：已保存的目标窗口当前未找到。请启动目标程序，或重新锁定目标窗口。", "Status: The saved target window was not found. Start the target program or lock the target window again." },
            { "状态：尚未锁定目标窗口。请先切到目标程序，再切回 InputStitch，点击“锁定刚才的目标窗口”。", "Status: No target window is locked. Switch to the target program, come back to InputStitch and click \"Lock the last target window\"." },
            { "状态：无法激活已锁定的目标窗口。请重新锁定目标或关闭界面运行时的目标切换。", "Status: Cannot activate the locked target window. Lock the target again or turn off switching to the target when running from the window." },
            { "虚拟手柄已连接：{0}", "Virtual gamepad connected: {0}" },
            { "虚拟手柄不可用：{0}", "Virtual gamepad unavailable: {0}" },
            // Message boxes
            { "欢迎使用 ", "Welcome to " },
            { "默认紧急停止键：", "Default Emergency Stop hotkey: " },
            { "宏录制只记录键盘、鼠标按钮和滚轮，不记录鼠标移动。", "Macro recording captures the keyboard, mouse buttons and the wheel, not mouse movement." },
            { "无法打开配置文件夹：\r\n{0}", "Cannot open the configuration folder:\r\n{0}" },
            { "当前没有可导出的宏。", "There are no macros to export." },
            { "导出宏失败：\r\n{0}", "Macro export failed:\r\n{0}" },
            { "导入宏失败，当前宏列表未改变：\r\n{0}", "Macro import failed; the macro list is unchanged:\r\n{0}" },
            { "所选文件中没有可导入的宏。", "The selected file holds no macros to import." },
            { "是否将此方案绑定到当前目标进程：\r\n{0}\r\n\r\n选择“是”后，开启“按前台程序自动切换方案”时可自动载入。\r\n选择“否”则保存为不自动绑定的普通方案。", "Bind this profile to the current target process?\r\n{0}\r\n\r\nChoose Yes to have it loaded automatically when \"Switch profiles by foreground program\" is on.\r\nChoose No to save it as an ordinary profile without a binding." },
            { "保存配置方案失败：\r\n{0}", "Saving the profile failed:\r\n{0}" },
            { "载入方案会停止全部活动宏和按住映射，并用所选方案替换当前宏列表和大部分程序设置。\r\n\r\n紧急停止键、自动方案切换和托盘设置保持不变；当前配置会先自动备份。是否继续？", "Loading a profile stops all active macros and held mappings and replaces the macro list and most settings with the chosen profile.\r\n\r\nThe Emergency Stop hotkey, automatic profile switching and tray settings stay as they are; the current configuration is backed up first. Continue?" },
            { "配置方案为空。", "The profile is empty." },
            { "载入配置方案失败，当前配置未被替换：\r\n{0}", "Loading the profile failed; the current configuration was not replaced:\r\n{0}" },
            { "一个或多个宏运行实例未能及时停止。为避免配置与执行线程状态不一致，本次操作已取消。", "One or more macro runs did not stop in time. The operation was cancelled so the configuration and the running threads do not disagree." },
            { "请先停止正在执行的宏。", "Stop the running macro first." },
            { "确定删除宏“{0}”吗？", "Delete macro \"{0}\"?" },
            { "驱动检测失败", "Driver check failed" },
            { "虚拟手柄需要 ViGEmBus 驱动。该上游项目已停止维护；InputStitch 不会静默安装驱动，只会打开原作者的官方 GitHub 下载页。", "The virtual gamepad needs the ViGEmBus driver. That upstream project is no longer maintained; InputStitch never installs the driver silently and only opens the original author's official GitHub download page." },
            { "安装完成后请重启 InputStitch。是否打开官方下载页？", "Restart InputStitch after installing it. Open the official download page?" },
            { "无法安装全局键盘/鼠标钩子。请尝试以管理员身份运行。\n", "Cannot install the global keyboard/mouse hooks. Try running as administrator.\n" },
            { "无法重新安装全局键盘钩子。", "Cannot reinstall the global keyboard hook." },
            // Input and gamepad names
            { "鼠标左键", "Left mouse button" },
            { "鼠标右键", "Right mouse button" },
            { "鼠标中键", "Middle mouse button" },
            { "滚轮向上", "Wheel up" },
            { "滚轮向下", "Wheel down" },
            { "虚拟手柄", "Virtual gamepad" },
            { "方向=", "angle=" },
            { "力度=", "strength=" },
            { "下方按键 (A / ×)", "South button (A / ×)" },
            { "右侧按键 (B / ○)", "East button (B / ○)" },
            { "左侧按键 (X / □)", "West button (X / □)" },
            { "上方按键 (Y / △)", "North button (Y / △)" },
            { "方向键上", "D-pad up" },
            { "方向键下", "D-pad down" },
            { "方向键左", "D-pad left" },
            { "方向键右", "D-pad right" },
            { "左肩键", "Left bumper" },
            { "右肩键", "Right bumper" },
            { "返回 / 分享", "Back / Share" },
            { "开始 / 选项", "Start / Options" },
            { "按下左摇杆", "Left stick press" },
            { "按下右摇杆", "Right stick press" },
            { "主页键", "Guide button" },
            { "左摇杆", "Left stick" },
            { "右摇杆", "Right stick" },
            { "左扳机", "Left trigger" },
            { "右扳机", "Right trigger" },
            { "任意 XInput 手柄", "Any XInput controller" },
            { "按一下", "Tap" },
            { "持续按住（直到松开或宏停止）", "Hold (until released or the macro stops)" },
            { "松开按键", "Release" },
            // Step dialog (ApplyStaticControls)
            { "操作：", "Action:" },
            { "按键/鼠标：", "Key/mouse:" },
            { "手柄控制：", "Gamepad control:" },
            { "摇杆方向：", "Stick angle:" },
            { "摇杆力度：", "Stick strength:" },
            { "扳机力度：", "Trigger strength:" },
            { "按住时长：", "Hold time:" },
            { "随机步骤间隔", "Random step interval" },
            { "步骤后间隔：", "Wait after step:" },
            { "随机范围：", "Random range:" },
            { "～", "~" },
            { "请先选择一个按键、鼠标或手柄输入。", "Choose a key, mouse or gamepad input first." },
            { "滚轮只支持“按一下”动作，因为滚轮没有持续按下/松开的状态。", "The wheel supports only Tap, because it has no held or released state." },
            { "随机间隔的最小值不能大于最大值。", "The random interval's minimum cannot be greater than its maximum." }
        };

        /// <summary>
        /// The table's entries with filled-in parts, as patterns over the Chinese: "已导入 {0} 个宏"
        /// matches "已导入 3 个宏" with 3 as part 0.
        /// </summary>
        private static readonly List<KeyValuePair<Regex, string>> Templates = Table.Keys
            .Where(key => key.Contains("{0}"))
            .Select(key => new KeyValuePair<Regex, string>(
                new Regex("^" + Regex.Replace(Regex.Escape(key), @"\\\{(\d)}", "(?<p$1>.*?)") + "$", RegexOptions.Singleline),
                Table[key]))
            .ToList();

        /// <summary>
        /// The text each control showed before its first translation, so switching back to
        /// Chinese restores it.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, string> SourceTexts = new ConditionalWeakTable<Control, string>();

        private static volatile string language = Chinese;

        internal static string Language
        {
            get { return language; }
        }

        internal static bool IsEnglish
        {
            get { return language == English; }
        }

        /// <summary>
        /// "en-US" in any case selects English; everything else, null included, selects Chinese.
        /// </summary>
        internal static void SetLanguage(string value)
        {
            language = string.Equals(value, English, StringComparison.OrdinalIgnoreCase) ? English : Chinese;
        }

        internal static string T(string chinese)
        {
            if (!IsEnglish || chinese == null)
            {
                return chinese;
            }
            string english;
            return Table.TryGetValue(chinese, out english) ? english : chinese;
        }

        /// <summary>
        /// Translates a whole known text, or else a text that fits an entry with filled-in parts,
        /// each part translated the same way, or else the longest known label ending in "：" that
        /// it starts with, the rest translated the same way: "状态：空闲" becomes "Status: Idle".
        /// </summary>
        internal static string Dynamic(string text)
        {
            if (!IsEnglish || string.IsNullOrEmpty(text))
            {
                return text;
            }
            string english;
            if (Table.TryGetValue(text, out english))
            {
                return english;
            }
            foreach (KeyValuePair<Regex, string> template in Templates)
            {
                Match match = template.Key.Match(text);
                if (match.Success)
                {
                    return Regex.Replace(template.Value, @"\{(\d)}", part => Dynamic(match.Groups["p" + part.Groups[1].Value].Value));
                }
            }
            string prefix = null;
            foreach (string key in Table.Keys)
            {
                if (key.EndsWith("：", StringComparison.Ordinal) && text.StartsWith(key, StringComparison.Ordinal)
                    && (prefix == null || key.Length > prefix.Length))
                {
                    prefix = key;
                }
            }
            return prefix == null ? text : Table[prefix] + Dynamic(text.Substring(prefix.Length));
        }

        /// <summary>
        /// True when text holds the Chinese phrase or its English translation, ignoring case, so a
        /// status line is recognised in either language.
        /// </summary>
        internal static bool ContainsMeaning(string text, string chinese)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(chinese))
            {
                return false;
            }
            if (text.IndexOf(chinese, StringComparison.Ordinal) >= 0)
            {
                return true;
            }
            string english;
            return Table.TryGetValue(chinese, out english)
                && text.IndexOf(english, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Translates the fixed text of a control and all its children into the current language.
        /// </summary>
        internal static void ApplyStaticControls(Control root)
        {
            if (root == null)
            {
                return;
            }
            string source;
            if (!SourceTexts.TryGetValue(root, out source))
            {
                source = root.Text;
                SourceTexts.Add(root, source);
            }
            if (!string.IsNullOrEmpty(source))
            {
                root.Text = Dynamic(source);
            }
            foreach (Control child in root.Controls)
            {
                ApplyStaticControls(child);
            }
        }
    }

    /// <summary>
    /// MessageBox with its text and caption in the interface language.
    /// </summary>
    internal static class LocalizedMessageBox
    {
        internal static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(owner, Localizer.Dynamic(text), Localizer.Dynamic(caption), buttons, icon);
        }
    }
}
