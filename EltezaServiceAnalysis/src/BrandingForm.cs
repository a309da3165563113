/*
 * Shows a dialog for choosing the three report colours kept in BrandingSettings. The constructor
 * loads the saved settings. If they cannot be read, it falls back to defaults and puts a warning
 * at the start of the info label. Each colour lives only as the BackColor of its button, which a
 * colour picker or a palette button changes, and Contrast keeps the button text readable. Save
 * writes the button colours back as hex without copying logos, and closes with OK only when
 * writing succeeds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Elteza.ServiceAnalysis
{
    public class BrandingForm : Form
    {
        /// <summary>
        /// Loaded once in the constructor, and only its three colour fields are changed here. Names
        /// and logo paths are written back as loaded, or as defaults after a failed load.
        /// </summary>
        BrandingSettings settings;
        /// <summary>
        /// These three buttons double as the colour store: their BackColor is the value Save
        /// writes.
        /// </summary>
        readonly Button header = new Button { Text = "Header colour", AutoSize = true };
        readonly Button accent = new Button { Text = "Accent colour", AutoSize = true };
        readonly Button band = new Button { Text = "Alternating rows", AutoSize = true };

        public BrandingForm()
        {
            Text = "VALRIREX Quantity Plugin — Report settings";
            Width = 650;
            Height = 300;
            MinimumSize = new Size(600, 290);
            StartPosition = FormStartPosition.CenterParent;
            // Stays empty unless loading fails; it is put in front of the info label text so the
            // warning shows in the dialog.
            var status = "";
            // Load throws when a settings file exists but is unreadable or invalid. Defaults are
            // used so the dialog still opens, and saving then replaces the bad file.
            try { settings = BrandingSettings.Load(); }
            catch { settings = new BrandingSettings(); status = "Saved settings could not be read. Save to restore valid report colours. "; }
            // Stored colours have no '#', so it is added for FromHtml; Load has already checked
            // them as six hex digits.
            header.BackColor = ColorTranslator.FromHtml("#" + settings.HeaderColor);
            accent.BackColor = ColorTranslator.FromHtml("#" + settings.AccentColor);
            band.BackColor = ColorTranslator.FromHtml("#" + settings.BandColor);
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), FlowDirection = FlowDirection.TopDown, WrapContents = false };
            panel.Controls.Add(new Label { Text = "Excel colours", AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
            var colours = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            foreach (var button in new[] { header, accent, band })
            {
                colours.Controls.Add(button);
                // The lambda captures this iteration's button, so each handler edits its own
                // colour. The picker starts from the current colour, and a cancelled dialog
                // changes nothing.
                button.Click += (s, e) => {
                    using (var dialog = new ColorDialog { FullOpen = true, Color = button.BackColor })
                        if (dialog.ShowDialog(this) == DialogResult.OK) { button.BackColor = dialog.Color; Contrast(button); }
                };
                Contrast(button);
            }
            panel.Controls.Add(colours);
            var palettes = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            foreach (var name in new[] { "VALRIREX blue", "Red", "Slate" })
            {
                var button = new Button { Text = name, AutoSize = true };
                button.Click += (s, e) => {
                    // Each palette sets all three colours at once. Any name other than Red or
                    // Slate falls through to the blue set, which matches the BrandingSettings
                    // field defaults.
                    header.BackColor = ColorTranslator.FromHtml(name == "Red" ? "#C8102E" : name == "Slate" ? "#334155" : "#1E3A5F");
                    accent.BackColor = ColorTranslator.FromHtml(name == "Red" ? "#C8102E" : name == "Slate" ? "#64748B" : "#00A4E4");
                    band.BackColor = ColorTranslator.FromHtml(name == "Red" ? "#FFF1F2" : name == "Slate" ? "#F1F5F9" : "#EFF7FC");
                    foreach (var b in new[] { header, accent, band }) Contrast(b);
                };
                palettes.Controls.Add(button);
            }
            panel.Controls.Add(palettes);
            panel.Controls.Add(new Label {
                Text = status + "Colours are saved for your Windows account. The export contains Summary and Type totals. Summary shows only the document name, Created UTC, Selected Categories and Created by.\r\nBackground settings: " + BrandingSettings.SettingsPath,
                AutoSize = true, MaximumSize = new Size(590, 0), Padding = new Padding(0, 8, 0, 0)
            });
            // RightToLeft flow puts the first added control, Save, at the right edge.
            var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, Padding = new Padding(12) };
            var save = new Button { Text = "Save settings", AutoSize = true };
            save.Click += (s, e) => Save();
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            cancel.Click += (s, e) => Close();
            buttons.Controls.Add(save); buttons.Controls.Add(cancel);
            // Enter triggers Save and Esc triggers Cancel.
            AcceptButton = save; CancelButton = cancel;
            Controls.Add(panel); Controls.Add(buttons);
        }

        /// <summary>
        /// GetBrightness is HSL lightness from 0 to 1. Header 1E3A5F gives (0x5F+0x1E)/2/255 =
        /// 62.5/255 ≈ 0.25, so the text is white; band EFF7FC gives (0xFC+0xEF)/2/255 ≈ 0.96, so
        /// the text is black.
        /// </summary>
        static void Contrast(Button button) { button.ForeColor = button.BackColor.GetBrightness() < .55 ? Color.White : Color.Black; }
        /// <summary>
        /// Writes RGB as six upper-case hex digits with no '#' and drops alpha, so Color (30, 58,
        /// 95) becomes "1E3A5F", the form BrandingSettings checks.
        /// </summary>
        static string Hex(Color c) { return c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"); }
        void Save()
        {
            // Logo copying is off, so only the colours and names are checked and written. On any
            // failure the dialog stays open and shows the message, so the chosen colours are not
            // lost.
            try { settings.HeaderColor = Hex(header.BackColor); settings.AccentColor = Hex(accent.BackColor); settings.BandColor = Hex(band.BackColor); settings.Save(null, false); DialogResult = DialogResult.OK; Close(); }
            catch (Exception exception) { MessageBox.Show(this, exception.Message, "Report settings"); }
        }
    }
}
