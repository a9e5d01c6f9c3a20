/*
 * Builds a dark-themed setup window that lists the instances found under a data folder and runs
 * install or uninstall on the chosen one. The folder text goes through ReloadInstances to
 * Installer.FindInstances. The combo box selection then decides which action buttons UpdateActions
 * enables and what UpdateSelectionStatus reports. RunOperation awaits the installer task with the
 * busy flag set, which locks the inputs, cancels closing and holds back selection status updates
 * until its finally block reloads the list and restores the controls. The body and brand fonts
 * come from one InstallerFonts helper and are released with it in Dispose.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Drift.Setup {
    internal sealed class SetupWindow : Form {
        readonly TextBox folder = new TextBox { Dock = DockStyle.Fill };
        readonly ComboBox instances = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        readonly Button browse = new Button { Text = "Browse...", AutoSize = true };
        readonly Button refresh = new Button { Text = "Find instances", AutoSize = true };
        readonly Button install = new Button { Text = "Install FLUO", AutoSize = true, Enabled = false };
        readonly Button uninstall = new Button { Text = "Uninstall FLUO", AutoSize = true, Enabled = false };
        readonly Label status = new Label { AutoSize = true, Text = "Choose a Minecraft 1.8.9 instance." };
        readonly TextBox details = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        readonly InstallProgress progress = new InstallProgress { Dock = DockStyle.Fill };
        /// <summary>
        /// Creates the two fonts below; Dispose releases it only after both fonts.
        /// </summary>
        readonly InstallerFonts fonts = new InstallerFonts();
        readonly Font bodyFont;
        readonly Font brandFont;
        /// <summary>
        /// True only while RunOperation awaits the installer. UpdateActions, the selection handler
        /// and FormClosing all read it, so a second operation cannot start and the window cannot
        /// close mid-run.
        /// </summary>
        bool busy;

        public SetupWindow() {
            Text = "FLUO Setup";
            bodyFont = fonts.Create(10.0f, false);
            brandFont = fonts.Create(32.0f, true);
            // Child controls inherit this font unless they are given their own, as the brand label
            // is.
            Font = bodyFont;
            BackColor = Color.FromArgb(16, 16, 16);
            ForeColor = Color.FromArgb(235, 235, 235);
            ClientSize = new Size(690, 550);
            MinimumSize = new Size(650, 570);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 10 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Every row sizes to its content except row 7, which takes all leftover height.
            // Controls fill rows in the order they are added: brand 0, notice 1, folder label 2,
            // folder row 3, instance label 4, combo 5, status 6, details 7, progress 8, footer 9.
            // So only the details box stretches when the window grows.
            for (int i = 0; i < layout.RowCount; i++) layout.RowStyles.Add(new RowStyle(i == 7 ? SizeType.Percent : SizeType.AutoSize, i == 7 ? 100 : 0));
            layout.Controls.Add(new Label { Text = "FLUO", AutoSize = true, Font = brandFont, UseCompatibleTextRendering = true, Margin = new Padding(0, 0, 0, 12) });
            layout.Controls.Add(new Label { Text = "Close Minecraft and FreeSM before installing or uninstalling.\r\nInstallation requires a vanilla Minecraft 1.8.9 FreeSM instance.", AutoSize = true, Margin = new Padding(0, 0, 0, 18) });
            layout.Controls.Add(new Label { Text = "FreeSM data folder", AutoSize = true });
            TableLayoutPanel rowPanel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3 };
            // The path box takes the leftover width, and the two buttons size to their text.
            rowPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            rowPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            rowPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            rowPanel.Controls.Add(folder); rowPanel.Controls.Add(browse); rowPanel.Controls.Add(refresh);
            layout.Controls.Add(rowPanel);
            layout.Controls.Add(new Label { Text = "Minecraft instance", AutoSize = true, Margin = new Padding(0, 10, 0, 4) });
            layout.Controls.Add(instances);
            status.Margin = new Padding(0, 14, 0, 8);
            // A height of 0 leaves the height unbounded, so the auto-sized label wraps long
            // messages at 560 pixels instead of widening the layout.
            status.MaximumSize = new Size(560, 0);
            layout.Controls.Add(status);
            layout.Controls.Add(details);
            progress.Margin = new Padding(0, 12, 0, 8);
            layout.Controls.Add(progress);
            install.Anchor = AnchorStyles.Right;
            install.Padding = new Padding(18, 5, 18, 5);
            uninstall.Padding = new Padding(18, 5, 18, 5);
            // Right-to-left flow puts the first-added install button at the right edge, with
            // uninstall to its left.
            FlowLayoutPanel footer = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            footer.Controls.Add(install); footer.Controls.Add(uninstall);
            layout.Controls.Add(footer);
            // Gives all four buttons one flat dark style; install is then overridden to a light
            // look with no border.
            foreach (Button button in new[] { browse, refresh, install, uninstall }) {
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = Color.FromArgb(68, 68, 68);
                button.FlatAppearance.MouseOverBackColor = Color.FromArgb(62, 62, 62);
                button.FlatAppearance.MouseDownBackColor = Color.FromArgb(80, 80, 80);
                button.BackColor = Color.FromArgb(34, 34, 34); button.ForeColor = Color.FromArgb(240, 240, 240); button.Cursor = Cursors.Hand;
            }
            install.BackColor = Color.FromArgb(240, 240, 240); install.ForeColor = Color.FromArgb(16, 16, 16);
            install.FlatAppearance.BorderSize = 0; install.FlatAppearance.MouseOverBackColor = Color.White;
            install.FlatAppearance.MouseDownBackColor = Color.FromArgb(205, 205, 205);
            foreach (TextBox box in new[] { folder, details }) { box.BackColor = Color.FromArgb(27, 27, 27); box.ForeColor = Color.FromArgb(220, 220, 220); box.BorderStyle = BorderStyle.FixedSingle; }
            instances.BackColor = Color.FromArgb(34, 34, 34); instances.ForeColor = Color.FromArgb(240, 240, 240);
            instances.FlatStyle = FlatStyle.Flat; instances.DrawMode = DrawMode.OwnerDrawFixed;
            // Owner drawing needs a fixed item height; 8 pixels above the font height give the
            // vertically centred text some room.
            instances.ItemHeight = Font.Height + 8;
            // Selected entries get a lighter fill. Text is inset 5 pixels on each side and cut
            // with an ellipsis when too long. With index -1 (nothing selected) only the background
            // is painted.
            instances.DrawItem += delegate(object sender, DrawItemEventArgs e) {
                bool selected = (e.State & DrawItemState.Selected) != 0;
                using (SolidBrush fill = new SolidBrush(selected ? Color.FromArgb(62, 62, 62) : instances.BackColor)) {
                    e.Graphics.FillRectangle(fill, e.Bounds);
                }
                if (e.Index >= 0) {
                    TextRenderer.DrawText(
                        e.Graphics,
                        instances.Items[e.Index].ToString(),
                        Font,
                        new Rectangle(e.Bounds.X + 5, e.Bounds.Y, e.Bounds.Width - 10, e.Bounds.Height),
                        instances.ForeColor,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                }
            };
            status.ForeColor = Color.FromArgb(184, 184, 184);
            Controls.Add(layout);
            AcceptButton = install;
            // The default folder sits under the roaming application data directory; the Shown
            // handler scans it once the window is visible.
            folder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FreesmLauncher");
            // Any edit to the path drops the listed instances at once, so both actions stay
            // disabled until the folder is scanned again.
            folder.TextChanged += delegate { instances.Items.Clear(); UpdateActions(); status.Text = "Click Find instances after changing the folder."; };
            // While busy, the status line belongs to RunOperation. The reload in its finally block
            // fires this handler before busy is cleared, and skipping the status update keeps the
            // result message.
            instances.SelectedIndexChanged += delegate { UpdateActions(); if (!busy) UpdateSelectionStatus(); };
            browse.Click += delegate {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Choose the FreeSM data folder containing instances and libraries.", ShowNewFolderButton = false, SelectedPath = folder.Text }) {
                    // Setting the text first fires the TextChanged handler, which clears the list;
                    // FindInstances then refills it from the new folder.
                    if (dialog.ShowDialog(this) == DialogResult.OK) { folder.Text = dialog.SelectedPath; FindInstances(); }
                }
            };
            refresh.Click += delegate { FindInstances(); };
            install.Click += async delegate { await RunOperation(false); };
            uninstall.Click += async delegate { await RunOperation(true); };
            // Any close attempt is cancelled while an operation is in progress, and the status
            // line explains why.
            FormClosing += delegate (object s, FormClosingEventArgs e) { if (busy) { e.Cancel = true; status.Text = "Please wait while setup finishes."; } };
            Shown += delegate {
                FindInstances();
                folder.Select(folder.TextLength, 0);
                // Focus goes to the first enabled action, falling back to the refresh button when
                // neither applies.
                ActiveControl = install.Enabled ? install : uninstall.Enabled ? uninstall : refresh;
            };
        }

        /// <summary>
        /// Rescans the folder and keeps the previous selection if its Id still appears. On success
        /// the details box is reset to the help text. If the scan throws, the list is emptied, the
        /// actions are disabled and the exception message is shown instead.
        /// </summary>
        void FindInstances() {
            try {
                Instance selected = instances.SelectedItem as Instance;
                // The Id is read before the reload, because ReloadInstances clears Items and loses
                // the current selection.
                ReloadInstances(selected == null ? null : selected.Id);
                UpdateSelectionStatus();
                details.Text = "FLUO installs inside Minecraft. Changes are backed up automatically.\r\n\r\nUninstall removes FLUO from the selected instance and keeps your worlds, settings, and backups.\r\n\r\nIf FreeSM is installed in a different location, use Browse to select its data folder.";
            } catch (Exception exception) {
                instances.Items.Clear();
                UpdateActions();
                status.Text = "Could not read the FreeSM folder.";
                details.Text = exception.Message;
            }
        }

        /// <summary>
        /// Reselects by Id string, so a freshly scanned entry with the same Id is picked up again;
        /// if two entries share it, the later one wins. With a null or missing Id the first entry
        /// is chosen, and an empty scan leaves nothing selected.
        /// </summary>
        void ReloadInstances(string selectedId) {
            instances.Items.Clear();
            foreach (Instance instance in Installer.FindInstances(folder.Text)) {
                instances.Items.Add(instance);
                if (instance.Id == selectedId) instances.SelectedItem = instance;
            }
            if (instances.SelectedIndex < 0 && instances.Items.Count > 0) instances.SelectedIndex = 0;
            UpdateActions();
        }

        /// <summary>
        /// Both buttons need no running operation and a selection. Install then depends on
        /// CanInstall and uninstall on HasFluo, so one instance may allow both, either or neither.
        /// </summary>
        void UpdateActions() {
            Instance selected = instances.SelectedItem as Instance;
            install.Enabled = !busy && selected != null && selected.CanInstall;
            uninstall.Enabled = !busy && selected != null && selected.HasFluo;
        }

        void UpdateSelectionStatus() {
            Instance selected = instances.SelectedItem as Instance;
            // Without a selection, the message points the user to another folder. Otherwise
            // HasFluo decides first, and CanInstall then separates the update-or-uninstall case
            // from the uninstall-only case.
            status.Text = selected == null ? "No supported instances found. Select a FreeSM folder with a vanilla 1.8.9 instance or an existing FLUO installation." : selected.HasFluo ? (selected.CanInstall ? "FLUO is installed. Ready to update or uninstall." : "FLUO was found. This instance supports uninstall only.") : "Ready to install FLUO in the selected instance.";
        }

        /// <summary>
        /// Re-checks the same conditions as UpdateActions and asks for confirmation only before
        /// uninstalling, with No as the default button. It then locks the window and awaits the
        /// installer. The returned text fills the details box; if the task throws, its message is
        /// shown there instead.
        /// </summary>
        async Task RunOperation(bool removing) {
            Instance selected = instances.SelectedItem as Instance;
            if (selected == null || busy || (removing ? !selected.HasFluo : !selected.CanInstall)) return;
            if (removing && MessageBox.Show(this, "Uninstall FLUO from " + selected.Name + "?\r\n\r\nYour worlds, settings, other components, and backups will be kept.", "Uninstall FLUO", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            busy = true;
            // Freezing the folder and selection keeps the values passed to the installer fixed.
            // Disabling install also stops the Enter key from triggering it through AcceptButton.
            install.Enabled = uninstall.Enabled = browse.Enabled = refresh.Enabled = folder.Enabled = instances.Enabled = false;
            progress.Active = true;
            status.Text = removing ? "Uninstalling FLUO. Please wait..." : "Installing FLUO. Please wait...";
            details.Clear();
            try {
                // GetFullPath resolves a relative folder against the current directory before the
                // installer receives it.
                details.Text = await (removing ? Installer.Uninstall(Path.GetFullPath(folder.Text), selected.Id) : Installer.Install(Path.GetFullPath(folder.Text), selected.Id));
                status.Text = removing ? "Uninstalled! You can launch " + selected.Name + " from FreeSM normally." : "Installed! Open FreeSM, launch " + selected.Name + ", then press Right Shift in-game.";
            } catch (Exception exception) {
                status.Text = (removing ? "Uninstallation" : "Installation") + " could not finish. See the details below, then retry.";
                details.Text = exception.Message;
            } finally {
                // This runs while busy is still true, so the selection handler leaves the outcome
                // message alone. A reload failure appends to the details instead of replacing the
                // operation output.
                try { ReloadInstances(selected.Id); } catch (Exception exception) { instances.Items.Clear(); details.AppendText("\r\nCould not refresh instances: " + exception.Message); }
                progress.Active = false;
                busy = false;
                // Inputs are re-enabled only after busy is cleared. UpdateActions then sets both
                // action buttons from the reloaded selection instead of their earlier state.
                browse.Enabled = refresh.Enabled = folder.Enabled = instances.Enabled = true;
                UpdateActions();
            }
        }

        /// <summary>
        /// The base call tears down the child controls before the fonts they use are released; the
        /// fonts and their helper are released only on explicit disposal.
        /// </summary>
        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
            if (disposing) { brandFont.Dispose(); bodyFont.Dispose(); fonts.Dispose(); }
        }
    }
}
