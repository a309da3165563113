/*
 * Drives quantity extraction from the active document. The user narrows model sources and
 * categories, scans the checked categories for properties, ticks which properties become columns,
 * can preview rows, and then exports a workbook. Every button action passes through Run, which
 * blocks re-entry through the busy flag and Plugin.OperationActive and turns exceptions into
 * status text. A scan is reused only while scanKey still equals ScopeKey(), so a change of
 * selection scope, categories or model sources forces a rescan before columns are read.
 * Per-category column choices are saved as a JSON profile when the form closes and after each
 * export, and reloaded on load.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Elteza.ServiceAnalysis
{
    // Lets the user pick categories, discover their properties by a sample or a complete scan,
    // choose which properties become report columns, and export the result to Excel.
    public class QuantityPanel : UserControl
    {
        private readonly CheckedListBox categories = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, BorderStyle = BorderStyle.None, HorizontalScrollbar = true };
        /// <summary>
        /// Filled with SystemChoice items from the last scan. It stays disabled while All systems
        /// is checked, and in that case ExportOptions passes no system filter.
        /// </summary>
        private readonly CheckedListBox systems = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, BorderStyle = BorderStyle.None, HorizontalScrollbar = true };
        private readonly CheckBox selectedOnly = new CheckBox { Text = "Selected objects only", AutoSize = true };
        private readonly CheckBox allSystems = new CheckBox { Text = "All systems", Checked = true, AutoSize = true };
        private readonly CheckBox calculations = new CheckBox { Text = "Calculated pipe quantities", AutoSize = true };
        private readonly ComboBox preset = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
        private readonly ComboBox categoryPicker = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        private readonly ComboBox mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 175 };
        private readonly TextBox search = new TextBox { Width = 180 };
        private readonly DataGridView properties = Grid();
        private readonly DataGridView preview = Grid();
        private readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(12, 6, 12, 3) };
        private readonly Label discovery = new Label { Dock = DockStyle.Top, Height = 32, Padding = new Padding(10, 5, 0, 0) };
        private readonly Label updates = new Label { Dock = DockStyle.Bottom, Height = 23, Padding = new Padding(12, 0, 0, 0), ForeColor = Color.DimGray };
        private readonly FlowLayoutPanel filters = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
        private readonly FlowLayoutPanel exportBar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8) };
        private readonly SplitContainer work = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1150, 520), SplitterDistance = 260, FixedPanel = FixedPanel.Panel1 };
        private readonly Timer noticeTimer = new Timer { Interval = 3000 };
        /// <summary>
        /// Holds, for each category, the property keys chosen as columns. Category names match
        /// case-insensitively and keys match ordinally. Keys() creates missing entries on demand.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> choices = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Category names from a profile that was applied before the category list was filled.
        /// RefreshCategories uses them once and then sets this back to null.
        /// </summary>
        private List<string> restoredCategories;
        private List<ModelSourceChoice> modelSources = new List<ModelSourceChoice>();
        /// <summary>
        /// Ids of the model sources to include. Null means no choice has been made yet, and
        /// ChooseModels then shows every source as checked.
        /// </summary>
        private HashSet<string> sourceIds;
        /// <summary>
        /// scan is the last discovery result and scanKey the ScopeKey() taken with it. busy is
        /// owned by Run. cancel is polled through Stop(). filling makes event handlers ignore
        /// changes made by code. exported counts the elements written by the last export.
        /// </summary>
        private PropertyScan scan; private string scanKey = ""; private bool busy, cancel, filling; private int exported;
        /// <summary>
        /// The profile that is saved automatically on close and after export, and loaded in OnLoad.
        /// </summary>
        private readonly string preferences = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALRIREX", "QuantityPlugin", "properties-v1.json");

        public QuantityPanel()
        {
            categories.AccessibleName = "Categories"; systems.AccessibleName = "Systems"; categoryPicker.AccessibleName = "Property category"; preset.AccessibleName = "Category preset"; mode.AccessibleName = "Report mode"; search.AccessibleName = "Find property"; properties.AccessibleName = "Properties"; preview.AccessibleName = "Element preview";
            Dock = DockStyle.Fill; BackColor = Color.White; Font = new Font("Segoe UI", 10f); Padding = new Padding(6);
            // Only the Export checkbox column is editable, because every text column added below
            // is created with ReadOnly set.
            properties.ReadOnly = false;
            var export = new DataGridViewCheckBoxColumn { Name = "Export", HeaderText = "Export", Width = 65 };
            properties.Columns.Add(export);
            foreach (var title in new[] { "Property", "Group", "Unit", "Available", "Example", "Origin" })
                properties.Columns.Add(new DataGridViewTextBoxColumn { Name = title, HeaderText = title, ReadOnly = true, Width = title == "Example" ? 240 : title == "Property" ? 190 : 120 });
            // Commit the checkbox edit when the click lands, not when focus leaves the grid.
            properties.CellContentClick += (s, e) => { if (e.ColumnIndex == 0) properties.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            properties.CurrentCellDirtyStateChanged += (s, e) => { if (properties.IsCurrentCellDirty) properties.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            properties.CellValueChanged += (s, e) =>
            {
                // Rows added by BindProperties run with filling set, so only user clicks in the
                // checkbox column reach the choices.
                if (filling || e.RowIndex < 0 || e.ColumnIndex != 0) return;
                // The picker can be empty. Keys() then stores the choice under the empty-string
                // key, which Profile() leaves out.
                string category = Convert.ToString(categoryPicker.SelectedItem);
                if (!(properties.Rows[e.RowIndex].Tag is PropertyDefinition p)) return;
                bool chosen = Convert.ToBoolean(properties.Rows[e.RowIndex].Cells[0].Value);
                // Ticking a calculation key also checks the calculations box. Its handler then
                // adds every calculation key of the checked categories and rebinds the grid.
                if (chosen) { Keys(category).Add(p.Key); if (QuantityRules.IsCalculation(p.Key)) calculations.Checked = true; }
                else Keys(category).Remove(p.Key);
                // Only the Detailed properties mode (index 1) uses these columns, so any change to
                // them switches to that mode.
                mode.SelectedIndex = 1;
            };

            var header = new Panel { Dock = DockStyle.Top, Height = 55, Padding = new Padding(10, 6, 10, 6) };
            // The logo is copied into a new Bitmap because an image loaded by Image.FromStream
            // needs its stream kept open; the stream and the loaded image are disposed after the
            // using blocks.
            using (var stream = typeof(QuantityPanel).Assembly.GetManifestResourceStream("Elteza.ServiceAnalysis.Assets.valrirex-logo.png"))
            using (var logo = stream != null ? Image.FromStream(stream) : null)
            if (logo != null) header.Controls.Add(new PictureBox
            {
                Dock = DockStyle.Left,
                Width = 150,
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = new Bitmap(logo)
            });
            header.Controls.Add(new Label { Text = "Quantity Plugin  ·  0.7.0", AutoSize = true, Location = new Point(190, 16), Font = new Font("Segoe UI", 13f) });
            // The header is not disabled by Run, so Cancel stays clickable during an operation. It
            // only sets the flag that the Stop() callback returns on its next poll.
            var cancelButton = new Button { Text = "Cancel", Dock = DockStyle.Right, Width = 85, FlatStyle = FlatStyle.Flat }; cancelButton.Click += (s, e) => cancel = true; header.Controls.Add(cancelButton);

            // Index 0 is selected at start. Later, Apply and Add read whatever name is shown.
            preset.Items.AddRange(CategoryPresets.Names.Cast<object>().ToArray()); preset.SelectedIndex = 0;
            Button(filters, "Models", () => ChooseModels()); filters.Controls.Add(selectedOnly);
            Button(filters, "Refresh", RefreshCategories); filters.Controls.Add(preset); Button(filters, "Apply", () => ApplyPreset(false)); Button(filters, "Add", () => ApplyPreset(true));
            Button(filters, "All", () => SetChecks(c => true)); Button(filters, "Clear", () => SetChecks(c => false));
            Button(filters, "Scan sample", () => Discover(false)); Button(filters, "Scan all", () => Discover(true));
            // A change of selection scope makes the current scan stale, so it is dropped at once.
            selectedOnly.CheckedChanged += (s, e) => InvalidateScan();
            // ItemCheck fires before the checked state changes, so InvalidateScan is posted with
            // BeginInvoke to run after the change, when Chosen() already sees the new state.
            // Programmatic checks made while filling or busy are ignored.
            categories.ItemCheck += (s, e) => { if (!filling && !busy) BeginInvoke(new Action(InvalidateScan)); };
            var categoryHeader = new Label { Text = "Categories", Dock = DockStyle.Top, Height = 36, Padding = new Padding(8), Font = new Font(Font, FontStyle.Bold) };
            work.Panel1.Padding = new Padding(8);
            work.Panel1.Controls.Add(categories);
            work.Panel1.Controls.Add(categoryHeader);
            var tabs = new TabControl { Dock = DockStyle.Fill };
            var propertiesTab = new TabPage("Properties") { BackColor = Color.White };
            var previewTab = new TabPage("Preview") { BackColor = Color.White };
            tabs.TabPages.Add(propertiesTab); tabs.TabPages.Add(previewTab);
            var propertyTools = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
            propertyTools.Controls.Add(categoryPicker);
            propertyTools.Controls.Add(new Label { Text = "Find", AutoSize = true, Padding = new Padding(5, 6, 0, 0) }); propertyTools.Controls.Add(search);
            Button(propertyTools, "Recommended", Recommended); Button(propertyTools, "All properties", AllProperties);
            // Empties the set for the current category. The entry stays in choices, so Keys() does
            // not seed it again with recommended keys.
            Button(propertyTools, "Clear columns", () => { Keys(Convert.ToString(categoryPicker.SelectedItem)).Clear(); BindProperties(); mode.SelectedIndex = 1; });
            // BindProperties returns early while filling is set, so Discover can refill the picker
            // without rebinding once per item.
            categoryPicker.SelectedIndexChanged += (s, e) => { BindProperties(); }; search.TextChanged += (s, e) => { BindProperties(); };
            propertiesTab.Controls.Add(properties); propertiesTab.Controls.Add(discovery); propertiesTab.Controls.Add(propertyTools);
            var previewTools = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
            Button(previewTools, "Read preview", ReadPreview); previewTools.Controls.Add(new Label { Text = "First 20 matching elements · first 30 selected columns", AutoSize = true, Padding = new Padding(6) });
            previewTab.Controls.Add(preview); previewTab.Controls.Add(previewTools);
            var inventory = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(850, 520), Orientation = Orientation.Horizontal, FixedPanel = FixedPanel.Panel2, SplitterDistance = 340, Panel2MinSize = 90 };
            inventory.Panel1.Controls.Add(tabs);
            var systemTools = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
            systemTools.Controls.Add(allSystems);
            Button(systemTools, "Check all", () => { for (int i = 0; i < systems.Items.Count; i++) systems.SetItemChecked(i, true); });
            Button(systemTools, "Clear systems", () => { allSystems.Checked = false; for (int i = 0; i < systems.Items.Count; i++) systems.SetItemChecked(i, false); });
            // Run's finally applies this rule again, because disabling work during an operation
            // also greys out the systems list.
            allSystems.CheckedChanged += (s, e) => systems.Enabled = !allSystems.Checked;
            systems.Enabled = false;
            inventory.Panel2.Controls.Add(systems); inventory.Panel2.Controls.Add(systemTools);
            work.Panel2.Controls.Add(inventory);

            // Index 0 is Quantity report and index 1 is Detailed properties. Export, the profile
            // code and several handlers compare SelectedIndex against these two values.
            mode.Items.AddRange(new object[] { "Quantity report", "Detailed properties" }); mode.SelectedIndex = 1;
            exportBar.Controls.Add(mode); exportBar.Controls.Add(calculations);
            Button(exportBar, "Save profile", SaveProfile); Button(exportBar, "Open profile", OpenProfile); Button(exportBar, "Report settings", () => { using (var branding = new BrandingForm()) branding.ShowDialog(this); });
            Button(exportBar, "Account & updates", () => CommercialAccess.OpenAccount(this)); Button(exportBar, "Export Excel", Export);
            calculations.CheckedChanged += (s, e) =>
            {
                // With no scan the handler changes no choices. The checkbox state still filters
                // calculation keys later in Columns and AllProperties.
                if (scan == null) return;
                foreach (string category in Chosen())
                    if (scan.Categories.TryGetValue(category, out var schema))
                        foreach (var p in schema.Properties.Where(p => QuantityRules.IsCalculation(p.Key)))
                            if (calculations.Checked) Keys(category).Add(p.Key); else Keys(category).Remove(p.Key);
                BindProperties();
            };
            // Docking is resolved from the last added control to the first. The header and filters
            // therefore take the top edge before work fills the space left over, and reordering
            // these adds changes the layout.
            Controls.Add(work); Controls.Add(status); Controls.Add(updates); Controls.Add(exportBar); Controls.Add(filters); Controls.Add(header);
            // The update notice is read again every 3 seconds. The timer is disposed together with
            // the control.
            noticeTimer.Tick += (s, e) => updates.Text = CommercialAccess.UpdateNotice; noticeTimer.Start();
            Disposed += (s, e) => noticeTimer.Dispose();
        }

        /// <summary>
        /// Shared look for both grids: read-only, selection of whole rows, no row headers, and no
        /// adding or deleting of rows by the user.
        /// </summary>
        private static DataGridView Grid() => new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
            AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None, BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            EnableHeadersVisualStyles = false,
            ColumnHeadersDefaultCellStyle = { BackColor = Color.FromArgb(245, 245, 247), ForeColor = Color.FromArgb(81, 81, 84) },
            DefaultCellStyle = { SelectionBackColor = Color.FromArgb(232, 242, 248), SelectionForeColor = Color.Black }, GridColor = Color.FromArgb(230, 230, 234), RowTemplate = { Height = 28 },
            ColumnHeadersHeight = 34
        };

        /// <summary>
        /// Every button made here routes its click through Run, so it gets the busy guard, the
        /// disabled toolbars and the error reporting.
        /// </summary>
        private Button Button(Control parent, string text, Action action)
        {
            var button = new Button { Text = text, AutoSize = true, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(245, 245, 247), Margin = new Padding(4) };
            button.FlatAppearance.BorderColor = Color.FromArgb(225, 225, 230);
            button.Click += (s, e) => Run(action); parent.Controls.Add(button); return button;
        }

        /// <summary>
        /// Runs one user action at a time. OperationCanceledException becomes a status line, and
        /// any other exception is shown in a message box and in the status. The finally block
        /// restores the toolbars and the cursor even when the action throws.
        /// </summary>
        private void Run(Action action)
        {
            // Stop() pumps messages, so clicks can arrive while an action is running. This guard
            // drops them, and also drops them while another plugin operation holds
            // Plugin.OperationActive.
            if (busy || Plugin.OperationActive) return;
            busy = true; cancel = false; Plugin.OperationActive = true;
            filters.Enabled = false; work.Enabled = false; exportBar.Enabled = false; Cursor = Cursors.WaitCursor;
            try
            {
                action();
            }
            catch (OperationCanceledException)
            {
                status.Text = "Cancelled. No partial report was accepted.";
            }
            catch (Exception error)
            {
                MessageBox.Show(this, error.Message, "VALRIREX Quantity Plugin"); status.Text = error.Message;
            }
            finally
            {
                busy = false; Plugin.OperationActive = false; filters.Enabled = true; work.Enabled = true; exportBar.Enabled = true;
                systems.Enabled = !allSystems.Checked; Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// When the form closes during an operation, the close is refused and cancellation is
        /// requested, so the user has to close again once the work stops. An idle close saves the
        /// profile.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            var form = FindForm();
            if (form != null) form.FormClosing += (s, args) =>
            {
                if (busy) { cancel = true; args.Cancel = true; } else Persist();
            };
            // Preferences are loaded first so that restoredCategories is set before
            // RefreshCategories builds the list. The load notice is put in front afterwards
            // because the refresh overwrites the status text.
            Run(() => { string notice = LoadPreferences(); CommercialAccess.Start(); RefreshCategories(); if (notice != null) status.Text = notice + " " + status.Text; });
        }

        /// <summary>
        /// Returns the callback that long operations poll. At most once per 120 ms it shows
        /// Quantities.ProgressText and pumps messages, so the UI repaints and a Cancel click is
        /// processed. For example, if it is polled every 10 ms, about every twelfth call does this
        /// work.
        /// </summary>
        private Func<bool> Stop()
        {
            var clock = Stopwatch.StartNew();
            return () =>
            {
                if (clock.ElapsedMilliseconds >= 120)
                {
                    status.Text = Quantities.ProgressText;
                    Application.DoEvents();
                    clock.Restart();
                }
                return cancel;
            };
        }

        /// <summary>
        /// Names of the checked categories in list order. Callers that need an order-independent
        /// value sort them, as ScopeKey() does.
        /// </summary>
        private List<string> Chosen() { return categories.CheckedItems.Cast<CategoryInfo>().Select(c => c.Name).ToList(); }
        /// <summary>
        /// Returns the live set, so changes made by callers go straight into choices. A category
        /// seen for the first time starts with QuantityRules.Recommended, and a null category is
        /// stored under the empty-string key.
        /// </summary>
        private HashSet<string> Keys(string category)
        {
            if (!choices.TryGetValue(category ?? "", out var keys)) { keys = new HashSet<string>(QuantityRules.Recommended, StringComparer.Ordinal); choices[category ?? ""] = keys; }
            return keys;
        }
        /// <summary>
        /// Drops the scan and everything derived from it: property rows, systems and picker
        /// entries. Preview, the column buttons and export must then scan again.
        /// </summary>
        private void InvalidateScan() { scan = null; scanKey = ""; properties.Rows.Clear(); systems.Items.Clear(); categoryPicker.Items.Clear(); discovery.Text = "Scan properties for the checked categories."; status.Text = Chosen().Count + " categories selected. Choose Scan sample or Scan all."; }

        /// <summary>
        /// Rebuilds the category list for the current sources and keeps the check states. On a
        /// first load with no profile and an empty list, retained is false and every category
        /// starts checked. A restored profile checks only its named categories.
        /// </summary>
        private void RefreshCategories()
        {
            bool retained = restoredCategories != null || categories.Items.Count > 0;
            var selected = new HashSet<string>(restoredCategories ?? Chosen(), StringComparer.OrdinalIgnoreCase);
            restoredCategories = null;
            // If no choice was made, or every current source was selected, sourceIds is reset to
            // all sources of the refreshed document, so new sources are included. A narrowed
            // choice is kept, and sources outside it stay excluded.
            bool keepModelSelection = sourceIds == null || modelSources.All(m => sourceIds.Contains(m.Id));
            modelSources = Quantities.Sources(Autodesk.Navisworks.Api.Application.ActiveDocument);
            if (keepModelSelection)
                sourceIds = new HashSet<string>(modelSources.Select(x => x.Id));
            var list = Quantities.InventorySources(Autodesk.Navisworks.Api.Application.ActiveDocument, selectedOnly.Checked,
                sourceIds, Stop());
            // Adding items with filling set stops each ItemCheck from posting its own
            // InvalidateScan. A single call at the end does that work.
            filling = true;
            try
            {
                categories.Items.Clear();
                foreach (var category in list) categories.Items.Add(category, !retained || selected.Contains(category.Name));
            }
            finally { filling = false; }
            InvalidateScan(); status.Text = modelSources.Count + " model sources · " + list.Count + " categories. Select categories, then scan their properties.";
        }

        /// <summary>
        /// Applies the rule to every item with filling set, so the scan is invalidated once rather
        /// than once per item.
        /// </summary>
        private void SetChecks(Func<CategoryInfo, bool> rule)
        {
            filling = true;
            try { for (int i = 0; i < categories.Items.Count; i++) categories.SetItemChecked(i, rule((CategoryInfo)categories.Items[i])); }
            finally { filling = false; }
            InvalidateScan();
        }

        /// <summary>
        /// With add set, categories that are already checked stay checked next to the preset's
        /// categories. Without it, the preset replaces the checks. The Custom entry does nothing.
        /// </summary>
        private void ApplyPreset(bool add)
        {
            string name = Convert.ToString(preset.SelectedItem); if (name == "Custom") return;
            var keep = new HashSet<string>(Chosen(), StringComparer.OrdinalIgnoreCase);
            SetChecks(c => CategoryPresets.Includes(name, c.Name) || (add && keep.Contains(c.Name)));
        }

        /// <summary>
        /// The Apply button carries DialogResult.OK, so clicking it closes the dialog. Closing the
        /// dialog any other way leaves sourceIds unchanged.
        /// </summary>
        private void ChooseModels()
        {
            using (var picker = new Form { Text = "Source models", Width = 650, Height = 420, StartPosition = FormStartPosition.CenterParent })
            using (var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true })
            using (var apply = new Button { Text = "Apply", Dock = DockStyle.Bottom, Height = 38, DialogResult = DialogResult.OK })
            {
                foreach (var source in modelSources) list.Items.Add(source, sourceIds == null || sourceIds.Contains(source.Id));
                picker.Controls.Add(list);
                picker.Controls.Add(apply);
                picker.AcceptButton = apply;
                if (picker.ShowDialog(this) == DialogResult.OK)
                {
                    // An empty selection gives an empty set, not null, and RefreshCategories keeps
                    // that narrowed choice.
                    sourceIds = new HashSet<string>(list.CheckedItems.Cast<ModelSourceChoice>().Select(x => x.Id));
                    RefreshCategories();
                }
            }
        }

        /// <summary>
        /// Builds the identity of a scan's scope. Category names and source ids are sorted, so the
        /// order in which items were checked does not matter. A null sourceIds gives an empty last
        /// segment.
        /// </summary>
        private string ScopeKey()
        {
            var document = Autodesk.Navisworks.Api.Application.ActiveDocument;
            return Quantities.ScopeStamp(document, selectedOnly.Checked) + "|" +
                   string.Join("|", Chosen().OrderBy(x => x)) + "|" +
                   string.Join(",", (sourceIds ?? new HashSet<string>()).OrderBy(x => x));
        }

        /// <summary>
        /// Scans the checked categories (all elements when full is set, otherwise a sample) and
        /// rebuilds the systems list and the category picker from the result. Checked systems are
        /// remembered by key and checked again afterwards. With All systems on, every discovered
        /// system starts checked.
        /// </summary>
        private void Discover(bool full)
        {
            var oldSystems = new HashSet<string>(systems.CheckedItems.Cast<SystemChoice>().Select(x => x.Key));
            scan = Quantities.Scan(Autodesk.Navisworks.Api.Application.ActiveDocument, Chosen(), selectedOnly.Checked,
                sourceIds, full, Stop());
            scanKey = ScopeKey();
            string category = Convert.ToString(categoryPicker.SelectedItem);
            filling = true;
            try
            {
                systems.Items.Clear();
                foreach (var choice in scan.Systems) systems.Items.Add(choice, allSystems.Checked || oldSystems.Contains(choice.Key));
                categoryPicker.Items.Clear();
                foreach (string c in Chosen().Where(c => scan.Categories.ContainsKey(c))) categoryPicker.Items.Add(c);
                // Keeps the category the user was looking at if the new scan still has it,
                // otherwise falls back to the first category.
                if (categoryPicker.Items.Contains(category)) categoryPicker.SelectedItem = category;
                else if (categoryPicker.Items.Count > 0) categoryPicker.SelectedIndex = 0;
            }
            finally { filling = false; }
            BindProperties(); status.Text = (full ? "Full scan" : "Sample scan (up to 25 elements per category per source)") + ": " + scan.Elements.ToString("N0") + " elements. System filter applies to preview and export.";
        }

        /// <summary>
        /// Refills the property grid for the picked category, keeping only properties whose group,
        /// name and unit text contains the search text, ignoring case. For example, searching for
        /// "mm" matches a property with unit "mm". Available shows Present against the scanned
        /// element count, such as "12 / 25".
        /// </summary>
        private void BindProperties()
        {
            if (filling) return;
            filling = true;
            try
            {
                properties.Rows.Clear();
                string category = Convert.ToString(categoryPicker.SelectedItem);
                // The early return still passes through finally, so filling is reset even when no
                // scan or schema exists.
                if (scan == null || !scan.Categories.TryGetValue(category, out var schema)) return;
                string filter = search.Text.Trim();
                foreach (var p in schema.Properties.Where(x => filter.Length == 0 ||
                    (x.Group + " " + x.Name + " " + x.Unit).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    int row = properties.Rows.Add(Keys(category).Contains(p.Key), p.Name, p.Group, p.Unit,
                        p.Present + " / " + schema.Elements, p.Example, p.Origin);
                    properties.Rows[row].Tag = p; properties.Rows[row].Cells[0].ToolTipText = p.Key;
                }
                discovery.Text = (scan.Complete ? "Full discovery" : "Sample discovery") + " · " + schema.Elements.ToString("N0") + " " + category +
                    " elements across all systems · " + Keys(category).Count + " column choices";
            }
            finally { filling = false; }
        }

        /// <summary>
        /// Rescans with a sample only if the scope changed. It then resets every checked category
        /// to the recommended keys, which discards manual choices.
        /// </summary>
        private void Recommended()
        {
            if (scan == null || scanKey != ScopeKey()) Discover(false);
            foreach (string category in Chosen()) choices[category] = new HashSet<string>(QuantityRules.Recommended, StringComparer.Ordinal);
            BindProperties(); mode.SelectedIndex = 1;
        }

        /// <summary>
        /// Needs a complete scan, so a sample scan or a stale one is replaced by a full scan. Every
        /// scanned category gets all its property keys, and calculation keys are included only when
        /// the calculations box is checked.
        /// </summary>
        private void AllProperties()
        {
            if (scan == null || !scan.Complete || scanKey != ScopeKey()) Discover(true);
            foreach (var schema in scan.Categories.Values)
                choices[schema.Category] = new HashSet<string>(schema.Properties.Where(p => calculations.Checked || !QuantityRules.IsCalculation(p.Key)).Select(p => p.Key), StringComparer.Ordinal);
            BindProperties(); mode.SelectedIndex = 1;
            status.Text = "All discovered source properties selected for every checked category. Adjust individual columns above.";
        }

        /// <summary>
        /// Snapshots the current UI into new sets. Null SourceIds means no source choice was made,
        /// and null SystemKeys means all systems. keep is passed through as KeepProperties.
        /// </summary>
        private QuantityExportOptions ExportOptions(bool keep)
        {
            return new QuantityExportOptions
            {
                SourceIds = sourceIds == null ? null : new HashSet<string>(sourceIds),
                SystemKeys = allSystems.Checked ? null : new HashSet<string>(systems.CheckedItems.Cast<SystemChoice>().Select(x => x.Key)),
                PipeCalculations = calculations.Checked, KeepProperties = keep,
                SelectedProperties = Chosen().ToDictionary(c => c, c => new HashSet<string>(Keys(c)), StringComparer.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// True when a checked category has a chosen key, other than one starting with "@", that
        /// the scan does not list, or when the category is missing from the scan.
        /// </summary>
        private bool MissingSavedProperties()
        {
            return Chosen().Any(c => Keys(c).Any(k => !k.StartsWith("@", StringComparison.Ordinal) &&
                                                      (!scan.Categories.ContainsKey(c) || !scan.Categories[c].Properties.Any(p => p.Key == k))));
        }

        /// <summary>
        /// Returns the chosen, scanned properties of the checked categories, with calculation keys
        /// dropped unless that box is checked. A key chosen in several categories appears once,
        /// taken from the first category in scan order.
        /// </summary>
        private List<PropertyDefinition> Columns()
        {
            if (scan == null || scanKey != ScopeKey()) throw new InvalidOperationException("The model or category scope changed. Scan properties again.");
            // A sample scan may simply not have met a saved key, so a full scan is tried once
            // before the choices are rejected.
            if (!scan.Complete && MissingSavedProperties()) Discover(true);
            if (MissingSavedProperties()) throw new InvalidOperationException("Some saved property choices are unavailable in these models. Choose Recommended or All properties to reset the choices, then select the columns you need.");
            return scan.Categories.Values.Where(c => Chosen().Contains(c.Category))
                .SelectMany(c => c.Properties.Where(p => Keys(c.Category).Contains(p.Key) && (calculations.Checked || !QuantityRules.IsCalculation(p.Key))))
                .GroupBy(p => p.Key).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Shows at most 20 elements and 30 columns, sorted by group and then name. Each header is
        /// prefixed with its position so that names stay unique in the DataTable, which rejects
        /// duplicate column names. Values are formatted in the invariant culture, and missing
        /// values show as empty cells.
        /// </summary>
        private void ReadPreview()
        {
            if (scan == null || scanKey != ScopeKey()) Discover(false);
            var selected = Columns().OrderBy(p => p.Group).ThenBy(p => p.Name).Take(30).ToList();
            var table = new DataTable();
            foreach (string header in new[] { "Category", "Element ID", "System name" }) table.Columns.Add(header, typeof(string));
            for (int i = 0; i < selected.Count; i++) table.Columns.Add((i + 1) + " · " + selected[i].Header, typeof(string));
            foreach (var row in Quantities.ReadElements(Autodesk.Navisworks.Api.Application.ActiveDocument, Chosen(), selectedOnly.Checked, ExportOptions(true), Stop()).Take(20))
            {
                var values = new List<object>{ row.Category, row.SourceElementId, row.SystemName };
                var data = row.Properties.ToDictionary(p => p.Key);
                foreach (var p in selected) values.Add(data.TryGetValue(p.Key, out ExportProperty value) ? Convert.ToString(value.Cell, System.Globalization.CultureInfo.InvariantCulture) : "");
                table.Rows.Add(values.ToArray());
            }
            preview.DataSource = table; foreach (DataGridViewColumn column in preview.Columns) column.Width = 185;
            status.Text = table.Rows.Count + " element previews. Availability above describes the discovery scope, not the system filter.";
        }

        /// <summary>
        /// The CommercialAccess scope is disposed on every path out of this method, including a
        /// cancelled file dialog and thrown errors.
        /// </summary>
        private void Export()
        {
            using (CommercialAccess.BeginExport())
            {
                var list = Chosen(); if (list.Count == 0) throw new InvalidOperationException("Choose categories.");
                // Columns() runs before the save dialog, so a stale scope or unavailable choices
                // fail before the user picks a file.
                List<PropertyDefinition> columns = mode.SelectedIndex == 1 ? Columns() : null;
                var options = ExportOptions(mode.SelectedIndex == 1);
                string file;
                using (var save = new SaveFileDialog { Title = "Quantity export", Filter = "Excel workbook|*.xlsx", FileName = mode.SelectedIndex == 1 ? "Element-properties.xlsx" : "Quantity-report.xlsx" })
                {
                    if (save.ShowDialog(this) != DialogResult.OK) return;
                    file = save.FileName;
                }
                var clock = Stopwatch.StartNew(); exported = 0;
                try
                {
                    if (mode.SelectedIndex == 0)
                    {
                        // Quantity report mode extracts the whole result first and then writes it,
                        // so exported is the extracted element count.
                        var result = Quantities.ExtractConfigured(Autodesk.Navisworks.Api.Application.ActiveDocument, list, selectedOnly.Checked, options, Stop()); Quantities.Export(result, file, Stop()); exported = result.Elements.Count;
                    }
                    else QuantityWorkbook.ExportDetailed(new QuantityResult { Document = Autodesk.Navisworks.Api.Application.ActiveDocument.FileName, SelectedCategories = list }, CountRows(Quantities.ReadElements(Autodesk.Navisworks.Api.Application.ActiveDocument, list, selectedOnly.Checked, options, Stop())), columns, file, BrandingSettings.Load(null), Stop());
                    // The elapsed time is clamped so the cast to int cannot overflow.
                    CommercialAccess.Report("export_completed", "", (int)Math.Min(int.MaxValue, clock.ElapsedMilliseconds), exported);
                    // The file size is shown in kilobytes. For example, 2,048,000 bytes shows as
                    // "2,000 KB". The profile is then saved, so a successful export also keeps its
                    // column choices.
                    status.Text = exported.ToString("N0") + " elements · " + (new FileInfo(file).Length / 1024d).ToString("N0") + " KB · " + file; Persist();
                }
                catch (OperationCanceledException) { CommercialAccess.Report("export_cancelled", "", 0, 0); throw; }
                catch (Exception error) { CommercialAccess.Report("export_failed", error.GetType().Name, 0, 0); throw; }
            }
        }

        /// <summary>
        /// Counts rows as the workbook writer pulls them, so exported matches the number of
        /// elements actually written, including when enumeration stops early.
        /// </summary>
        private IEnumerable<QuantityElement> CountRows(IEnumerable<QuantityElement> rows) { foreach (var row in rows) { exported++; yield return row; } }

        /// <summary>
        /// The empty-string key, which Keys() uses for a null category, is left out of the saved
        /// categories.
        /// </summary>
        private QuantityProfile Profile()
        {
            return new QuantityProfile
            {
                PipeCalculations = calculations.Checked,
                ReportMode = mode.SelectedIndex,
                SelectedCategories = Chosen().ToArray(),
                Categories = choices.Where(x => x.Key.Length > 0).ToDictionary(x => x.Key, x => x.Value.ToArray())
            };
        }
        /// <summary>
        /// Rejects files over 16,777,216 bytes before reading them, and rejects any profile that is
        /// not version 1 or that has no Categories. All current choices are replaced. Null key
        /// arrays become empty sets.
        /// </summary>
        private void ApplyProfile(string file)
        {
            if (new FileInfo(file).Length > 16777216)
                throw new InvalidOperationException("The property profile is too large.");
            var profile = new JavaScriptSerializer { MaxJsonLength = 16777216 }.Deserialize<QuantityProfile>(File.ReadAllText(file));
            if (profile == null || profile.Version != 1 || profile.Categories == null) throw new InvalidOperationException("Unsupported property profile.");
            choices.Clear();
            foreach (var category in profile.Categories) choices[category.Key] = new HashSet<string>(category.Value ?? new string[0], StringComparer.Ordinal);
            // Without SelectedCategories, every category named in the profile counts as checked.
            restoredCategories = (profile.SelectedCategories ?? profile.Categories.Keys.ToArray()).ToList();
            // If the list is already filled, the checks are applied now. Otherwise
            // RefreshCategories applies them when it builds the list.
            if (categories.Items.Count > 0)
            {
                var selected = new HashSet<string>(restoredCategories, StringComparer.OrdinalIgnoreCase);
                SetChecks(c => selected.Contains(c.Name));
                restoredCategories = null;
            }
            // When SetChecks ran above it cleared the scan, so the calculations handler returns
            // early and leaves the loaded keys as they are.
            calculations.Checked = profile.PipeCalculations;
            // Any report mode other than 0 is treated as Detailed properties.
            mode.SelectedIndex = profile.ReportMode == 0 ? 0 : 1;
            BindProperties();
        }
        private string LoadPreferences()
        {
            // A profile that cannot be read leaves the panel on recommended columns instead of
            // stopping the load. The notice is returned, so that OnLoad shows it after the
            // category refresh has written its own status.
            try { if (File.Exists(preferences)) ApplyProfile(preferences); return null; }
            catch { return "Saved profile could not be read. Recommended columns will be used."; }
        }
        /// <summary>
        /// Any failure to create the folder or write the file is ignored, so closing the form or
        /// finishing an export never fails because of preferences.
        /// </summary>
        private void Persist()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(preferences));
                File.WriteAllText(preferences, new JavaScriptSerializer { MaxJsonLength = 16777216 }.Serialize(Profile()));
            }
            catch { }
        }
        /// <summary>
        /// Writes the same JSON as Persist, but to a file the user chooses. Write errors propagate
        /// to Run and are shown there.
        /// </summary>
        private void SaveProfile() { using (var dialog = new SaveFileDialog { Title = "Save property profile", Filter = "Property profile|*.json", FileName = "Quantity-profile.json" }) if (dialog.ShowDialog(this) == DialogResult.OK) File.WriteAllText(dialog.FileName, new JavaScriptSerializer { MaxJsonLength = 16777216 }.Serialize(Profile())); }
        /// <summary>
        /// The chosen file goes through the same checks as the saved preferences, and a rejected
        /// file is reported by Run.
        /// </summary>
        private void OpenProfile() { using (var dialog = new OpenFileDialog { Title = "Open property profile", Filter = "Property profile|*.json" }) if (dialog.ShowDialog(this) == DialogResult.OK) ApplyProfile(dialog.FileName); }
    }
}
