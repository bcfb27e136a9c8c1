using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace InputStitch
{
    /// <summary>
    /// An entry of a list that stands for a stored id and shows a name: the mapping layer lists,
    /// and the device and macro lists of the main window's dialogs.
    /// </summary>
    internal sealed class LayerChoice
    {
        internal readonly string Id;
        internal readonly string Name;

        internal LayerChoice(string id, string name)
        {
            Id = id ?? "";
            Name = name ?? "";
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Picks the macros that go into an exported package. The macro selected in the main window
    /// starts checked; SelectedIndices are positions in the list passed in.
    /// </summary>
    internal sealed class MacroExportSelectionForm : Form
    {
        private readonly EditorCheckedListBox macroList;
        private readonly Button exportButton;
        private readonly Label count;

        internal List<int> SelectedIndices
        {
            get
            {
                List<int> indices = new List<int>();
                foreach (int index in macroList.CheckedIndices) indices.Add(index);
                return indices;
            }
        }

        private static string T(string zh, string en) { return EditorDialogs.T(zh, en); }

        internal MacroExportSelectionForm(IList<MacroDefinition> macros, int selectedIndex)
        {
            SuspendLayout();
            Font = EditorTheme.BodyFont();
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            Text = T("导出宏包", "Export macros");
            ClientSize = new Size(520, 480);
            MinimumSize = new Size(420, 360);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;

            macroList = new EditorCheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, Name = "macroList" };
            if (macros != null)
            {
                for (int index = 0; index < macros.Count; index++)
                {
                    MacroDefinition macro = macros[index];
                    // Empty entries keep their row, so each row's index is the macro's position.
                    // Each row is its own object: Mono's list tells checked rows apart by equality,
                    // and two macros may share a name.
                    macroList.Items.Add(new LayerChoice(index.ToString(), macro == null ? T("（空宏）", "(empty macro)") : macro.Name),
                        macro != null && index == selectedIndex);
                }
            }
            Button all = ToolFields.Button(T("全选", "Select all"));
            all.Name = "selectAll";
            all.Click += delegate { CheckAll(true, macros); };
            Button none = ToolFields.Button(T("全不选", "Select none"));
            none.Name = "selectNone";
            none.Click += delegate { CheckAll(false, macros); };
            count = ToolFields.Help("");
            count.Dock = DockStyle.None;
            count.Margin = new Padding(8, 8, 0, 0);
            TableLayoutPanel body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.Controls.Add(macroList, 0, 0);
            body.Controls.Add(ToolFields.Flow(all, none, count), 0, 1);

            exportButton = EditorDialogs.Button(T("导出…", "Export…"), DialogResult.OK);
            exportButton.Name = "exportButton";
            Button cancel = EditorDialogs.Button(T("取消", "Cancel"), DialogResult.Cancel);
            AcceptButton = exportButton;
            CancelButton = cancel;
            EditorDialogs.Frame(this, body, EditorDialogs.Actions(exportButton, cancel),
                T("勾选要放进宏包的宏。", "Check the macros to put in the package."), null);
            // ItemCheck fires before the check changes, so the count is taken once it has.
            macroList.ItemCheck += delegate(object sender, ItemCheckEventArgs e)
            {
                if (macros == null || macros[e.Index] == null) e.NewValue = CheckState.Unchecked;
                if (IsHandleCreated) BeginInvoke((MethodInvoker)Changed);
            };
            HandleCreated += delegate { Changed(); };
            Changed();
            EditorDialogs.ResumeChildLayouts(this);
            ResumeLayout(true);
        }

        private void CheckAll(bool check, IList<MacroDefinition> macros)
        {
            for (int index = 0; index < macroList.Items.Count; index++)
                macroList.SetItemChecked(index, check && macros[index] != null);
            Changed();
        }

        /// <summary>
        /// Export needs at least one macro checked.
        /// </summary>
        private void Changed()
        {
            if (IsDisposed) return;
            int checkedCount = macroList.CheckedIndices.Count;
            count.Text = Localizer.IsEnglish ? checkedCount + " selected" : "已选 " + checkedCount + " 个";
            exportButton.Enabled = checkedCount > 0;
        }
    }
}
