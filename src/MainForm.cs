/*
 * Provides a Windows Forms window that queues SVG files and converts each one to a PDF in a chosen
 * folder. Files reach the list from file and folder dialogs, drag and drop, or startup options. A
 * size mode picks the page size: a fixed 95 × 100 mm page, a custom size that keeps the SVG's
 * aspect ratio, or the SVG's own size. RefreshDimensions keeps the width and height boxes in step
 * with the mode and the selected file. ConvertAllAsync runs the batch, awaiting each Converter
 * call on a pool thread while the list, status and progress update on the UI thread. The flags
 * running, stopRequested, updatingDimensions and applyingLanguage stop event handlers from acting
 * during runs or while the form changes its own controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SvgPdf {
  internal sealed class MainForm : Form {
    private readonly ListView files = new ListView(); private readonly TextBox destination = new TextBox();
    private readonly ComboBox size = new ComboBox(); private readonly NumericUpDown width = new NumericUpDown(), height = new NumericUpDown();
    private readonly ProgressBar progress = new ProgressBar(); private readonly Label status = new Label(), sizeHint = new Label();
    /// <summary>
    /// The handlers map index 0 to "cs" and index 1 to "en", so the order of Items must stay as it
    /// is.
    /// </summary>
    private readonly ComboBox languageSelector =
      new ComboBox { Name = "languageSelector", AccessibleName = "Jazyk / Language",
        DropDownStyle = ComboBoxStyle.DropDownList, Items = { "Čeština", "English" }, Width = 104,
        Anchor = AnchorStyles.Right, Margin = new Padding(12, 0, 0, 8) };
    /// <summary>
    /// applyingLanguage is true while ApplyLanguage rebuilds controls, so the selector and size
    /// handlers ignore the change events it raises.
    /// </summary>
    private ContextMenuStrip helpMenu; private HelpButton helpButton; private bool applyingLanguage;
    private readonly Button convert = new Button(), stop = new Button();
    /// <summary>
    /// Every control listed here is disabled when a conversion starts and re-enabled when it ends;
    /// ActionButton adds each button it creates.
    /// </summary>
    private readonly List<Control> idleControls = new List<Control>();
    private readonly ToolTip errorTip = new ToolTip { AutoPopDelay = 20000, InitialDelay = 400, ReshowDelay = 100, ShowAlways = true };
    /// <summary>
    /// stopRequested is only checked before each file, so the file being converted always finishes
    /// first.
    /// </summary>
    private bool running, stopRequested; private readonly UserSettings preferences;
    /// <summary>
    /// updatingDimensions blocks re-entry while RefreshDimensions writes the boxes. anchorWidth
    /// says which side (width or height) the user fixed; the other side is derived from each SVG.
    /// The custom sizes are in millimetres.
    /// </summary>
    private bool updatingDimensions, anchorWidth; private double customWidth, customHeight; private string inputFolder;
    public MainForm() : this(UserSettings.Load()) { }
    internal MainForm(UserSettings preferences) {
      // A non-null L.RequestedLanguage takes precedence over the language saved in preferences.
      this.preferences = preferences; L.Language = L.RequestedLanguage ?? preferences.Language;
      anchorWidth = preferences.AnchorWidth; customWidth = preferences.Width; customHeight = preferences.Height;
      inputFolder = preferences.InputFolder;
      Text = "SVG-PDF converter"; Font = new Font("Segoe UI", 10f);
      ClientSize = new Size(880, 620); MinimumSize = new Size(780, 600); StartPosition = FormStartPosition.CenterScreen;
      BackColor = Color.FromArgb(246, 248, 251); AutoScaleMode = AutoScaleMode.Dpi; AllowDrop = true;
      // The icon is cloned so the form keeps its own copy after the using block disposes the
      // stream and the loaded icon.
      using (Stream iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("App.ico"))
      using (Icon appIcon = new Icon(iconStream)) Icon = (Icon)appIcon.Clone();
      var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 9 };
      root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      // Row 3 holds the file list; it is the only percent row, so it takes all leftover height.
      for (int i = 0; i < 9; i++)
        root.RowStyles.Add(i == 3 ? new RowStyle(SizeType.Percent, 100f) : new RowStyle(SizeType.AutoSize));
      Controls.Add(root);
      var header = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 4 };
      header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      header.Controls.Add(new Label { Text = "SVG-PDF converter", Font = new Font("Segoe UI", 20f, FontStyle.Bold),
        AutoSize = true, Margin = new Padding(0, 0, 8, 8) }, 0, 0);
      header.Controls.Add(new Label { Text = "by Zalrotia", AutoSize = true, Anchor = AnchorStyles.Right,
        ForeColor = Color.FromArgb(65, 77, 95), Margin = new Padding(8, 0, 0, 8) }, 1, 0);
      // The index is set before the handler is attached, so construction does not call
      // ApplyLanguage or save preferences from here.
      languageSelector.SelectedIndex = L.English ? 1 : 0;
      languageSelector.SelectedIndexChanged += delegate {
        if (applyingLanguage) return;
        ApplyLanguage(languageSelector.SelectedIndex == 1 ? "en" : "cs"); SavePreferences(); };
      idleControls.Add(languageSelector); header.Controls.Add(languageSelector, 2, 0);
      helpMenu = HelpContent.CreateMenu(this);
      helpButton = new HelpButton { Anchor = AnchorStyles.Right, Margin = new Padding(12, 0, 0, 8), ContextMenuStrip = helpMenu };
      // Opens the menu below the button with their right edges aligned: x is the button width
      // minus the menu's preferred width.
      helpButton.Click += delegate { helpMenu.Show(helpButton, new Point(helpButton.Width - helpMenu.PreferredSize.Width, helpButton.Height)); };
      errorTip.SetToolTip(helpButton, L.T("Návod, licenční podmínky a verze"));
      header.Controls.Add(helpButton, 3, 0);
      // KeyPreview lets the form see F1 before the focused child control does.
      FormClosed += delegate { helpMenu.Dispose(); }; KeyPreview = true;
      // Marking F1 handled and suppressed keeps the focused control from also reacting to the key.
      KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode != Keys.F1) return; e.Handled = true; e.SuppressKeyPress = true; HelpContent.Show(this, "guide"); };
      root.Controls.Add(header, 0, 0);
      root.Controls.Add(new Label { Text = L.T("Přetáhněte SVG nebo složky do seznamu. Každý soubor → jedno vektorové PDF."),
        AutoSize = true, ForeColor = Color.FromArgb(65, 77, 95), Margin = new Padding(0, 0, 0, 10) }, 0, 1);
      var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, Padding = new Padding(0, 0, 0, 4) };
      buttons.Controls.Add(ActionButton(L.T("Přidat SVG…"), ChooseFiles));
      buttons.Controls.Add(ActionButton(L.T("Přidat složku…"), ChooseFolder));
      buttons.Controls.Add(ActionButton(L.T("Odebrat vybrané"), delegate { foreach (ListViewItem item in files.SelectedItems) files.Items.Remove(item); UpdateCount(); }));
      buttons.Controls.Add(ActionButton(L.T("Vyprázdnit"), delegate { files.Items.Clear(); UpdateCount(); }));
      root.Controls.Add(buttons, 0, 2);
      files.Dock = DockStyle.Fill; files.View = View.Details; files.FullRowSelect = true; files.GridLines = false; files.HideSelection = false;
      // A new selection re-reads the preview size from that file, except during a run.
      files.SelectedIndexChanged += delegate { if (!running) RefreshDimensions(); };
      files.Columns.Add(L.T("Soubor"), 195); files.Columns.Add(L.T("Stav"), 230); files.Columns.Add(L.T("Umístění"), 360);
      files.AllowDrop = true;
      // ToolTipText holds a row's error message, set by ConvertAllAsync. SetToolTip is called only
      // when the text under the mouse differs from the current one, not on every move.
      files.MouseMove += delegate(object sender, MouseEventArgs e) {
        ListViewItem item = files.HitTest(e.Location).Item; string text = item == null ? "" : item.ToolTipText;
        if (errorTip.GetToolTip(files) != text) errorTip.SetToolTip(files, text); };
      files.MouseLeave += delegate { errorTip.SetToolTip(files, ""); };
      // A double-click shows the full error text of the first selected row, but only when that row
      // has one.
      files.DoubleClick += delegate {
        if (files.SelectedItems.Count > 0 && !string.IsNullOrEmpty(files.SelectedItems[0].ToolTipText))
          MessageBox.Show(this, files.SelectedItems[0].ToolTipText, L.T("Detail chyby"),
            MessageBoxButtons.OK, MessageBoxIcon.Warning); };
      FormClosed += delegate { errorTip.Dispose(); };
      // Drops are accepted on the list and on the rest of the form, and both go through the same
      // handlers.
      files.DragEnter += OnDragEnter; files.DragDrop += OnDragDrop;
      DragEnter += OnDragEnter; DragDrop += OnDragDrop;
      root.Controls.Add(files, 0, 3);

      var output = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 3, RowCount = 1, Padding = new Padding(0, 6, 0, 0) };
      output.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      output.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
      output.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      output.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
      output.Controls.Add(new Label { Text = L.T("Cílová složka"), AutoSize = true, Margin = new Padding(0, 5, 0, 0) }, 0, 0);
      destination.Anchor = AnchorStyles.Left | AnchorStyles.Right; destination.AccessibleName = L.T("Cílová složka PDF");
      output.Controls.Add(destination, 1, 0);
      output.Controls.Add(ActionButton(L.T("Vybrat…"), ChooseDestination), 2, 0);
      idleControls.Add(destination);
      root.Controls.Add(output, 0, 4);

      var options = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, Padding = new Padding(0, 5, 0, 5) };
      options.Controls.Add(new Label { Text = L.T("Velikost PDF"), AutoSize = true, Margin = new Padding(0, 5, 8, 0) });
      size.DropDownStyle = ComboBoxStyle.DropDownList; size.Width = 240;
      // The item order must match the index checks. Index 0 is the fixed 95 × 100 mm page, index 1
      // the custom size that keeps the SVG ratio, and index 2 passes 0 for both sides to the
      // converter.
      size.Items.AddRange(new object[] { "IXMETIX · 95 × 100 mm", L.T("Vlastní rozměr · poměr SVG"), L.T("Rozměr podle SVG (96 dpi)") });
      // Refilling the items in ApplyLanguage raises this event, so it is skipped while
      // applyingLanguage is set.
      size.SelectedIndex = 0; size.SelectedIndexChanged += delegate { if (!applyingLanguage) RefreshDimensions(); }; options.Controls.Add(size);
      // RefreshDimensions clamps its values to this 1–2000 range and rounds them to these two
      // decimals.
      foreach (NumericUpDown box in new[] { width, height }) { box.Minimum = 1; box.Maximum = 2000; box.DecimalPlaces = 2; box.Width = 85; box.Enabled = false; idleControls.Add(box); }
      width.Value = 95; height.Value = 100;
      // An edit by the user in custom mode makes width the anchor, and RefreshDimensions then
      // derives the height from the SVG. Changes the code makes itself, changes during runs and
      // changes in other modes are ignored. The height handler below works the same way for the
      // other side.
      width.ValueChanged += delegate { if (updatingDimensions || running || size.SelectedIndex != 1) return; anchorWidth = true; customWidth = (double)width.Value; RefreshDimensions(); };
      height.ValueChanged += delegate { if (updatingDimensions || running || size.SelectedIndex != 1) return; anchorWidth = false; customHeight = (double)height.Value; RefreshDimensions(); };
      errorTip.SetToolTip(width, L.T("Šířka v mm. Po změně se výška dopočítá podle poměru každého SVG."));
      errorTip.SetToolTip(height, L.T("Výška v mm. Po změně se šířka dopočítá podle poměru každého SVG."));
      options.Controls.Add(width); options.Controls.Add(new Label { Text = "×", AutoSize = true, Margin = new Padding(3, 5, 3, 0) }); options.Controls.Add(height);
      idleControls.Add(size);
      root.Controls.Add(options, 0, 5);

      var hints = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
      sizeHint.AutoSize = true; sizeHint.Font = new Font("Segoe UI", 9f);
      sizeHint.ForeColor = Color.FromArgb(65, 77, 95); sizeHint.Margin = new Padding(0, 0, 0, 4); hints.Controls.Add(sizeHint);
      hints.Controls.Add(new Label { Text = L.T("Kontrola vložených fontů • Původní SVG se nemění • Existující PDF se nepřepisují"),
        AutoSize = true, ForeColor = Color.FromArgb(65, 77, 95), Font = new Font("Segoe UI", 9f), Margin = new Padding(0, 0, 0, 10) });
      root.Controls.Add(hints, 0, 6);

      var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, Padding = new Padding(0, 0, 0, 4) };
      convert.Text = L.T("Převést do PDF"); ConfigureButton(convert); convert.BackColor = Color.FromArgb(27, 81, 157); convert.ForeColor = Color.White; convert.FlatStyle = FlatStyle.Flat;
      convert.Click += async delegate { await ConvertAllAsync(); };
      actions.Controls.Add(convert);
      stop.Text = L.T("Zastavit"); ConfigureButton(stop); stop.Enabled = false;
      // Stopping only sets the flag and disables the button; the conversion loop reacts before the
      // next file.
      stop.Click += delegate { stopRequested = true; stop.Enabled = false; L.Caption(status, "Zastavuji po aktuálním souboru…"); };
      actions.Controls.Add(stop);
      actions.Controls.Add(ActionButton(L.T("Otevřít výstup"), delegate {
        // Opens the output folder through the shell, and only when it exists.
        if (Directory.Exists(destination.Text)) Process.Start(new ProcessStartInfo(destination.Text) { UseShellExecute = true }); }));
      root.Controls.Add(actions, 0, 7);

      var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, MinimumSize = new Size(0, 35), ColumnCount = 2 };
      bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200f));
      status.Text = L.T("Připraveno. Přidejte soubory."); status.Dock = DockStyle.Fill; status.AutoEllipsis = true;
      progress.Dock = DockStyle.Fill; progress.Margin = new Padding(4, 5, 0, 5); progress.Visible = false;
      bottom.Controls.Add(status, 0, 0); bottom.Controls.Add(progress, 1, 0); root.Controls.Add(bottom, 0, 8);
      // Closing during a run is cancelled and turned into a stop request, so the user has to close
      // again after the run ends. Preferences are saved only when the close goes ahead.
      FormClosing += delegate(object sender, FormClosingEventArgs e) {
        if (running) { stopRequested = true; stop.Enabled = false; e.Cancel = true;
          L.Caption(status, "Zastavuji převod. Poté lze okno zavřít."); return; }
        SavePreferences(); };
      // Setting SelectedIndex raises the size handler, which already calls RefreshDimensions once
      // before the explicit call below.
      destination.Text = preferences.Destination; size.SelectedIndex = preferences.SizeMode;
      RefreshDimensions();
      // Runs last, once every control exists, so that L.Apply and the relabelling reach all of
      // them.
      ApplyLanguage(L.Language);
    }

    /// <summary>
    /// Relabels the whole form for the given language while keeping its state. The size list is
    /// refilled and its index restored. Row statuses are re-rendered from the L.Message kept in
    /// each status cell's Tag. Help menu texts are mapped back through L.Original and passed to L.T
    /// again.
    /// </summary>
    private void ApplyLanguage(string language) {
      applyingLanguage = true; SuspendLayout();
      try {
        L.Language = language; languageSelector.SelectedIndex = L.English ? 1 : 0;
        L.Apply(this);
        string[] columns = { "Soubor", "Stav", "Umístění" };
        // Column headers are reset from fixed keys rather than from their current text.
        for (int i = 0; i < columns.Length; i++) files.Columns[i].Text = L.T(columns[i]);
        int selectedSize = size.SelectedIndex;
        size.Items.Clear();
        size.Items.AddRange(new object[] { "IXMETIX · 95 × 100 mm", L.T("Vlastní rozměr · poměr SVG"),
                                           L.T("Rozměr podle SVG (96 dpi)") });
        size.SelectedIndex = selectedSize;
        foreach (ListViewItem item in files.Items) {
          var message = item.SubItems[1].Tag as L.Message;
          if (message != null) item.SubItems[1].Text = message.Render(); }
        foreach (ToolStripItem menuItem in helpMenu.Items) menuItem.Text = L.T(L.Original(menuItem.Text));
        helpButton.AccessibleName = L.T("Nápověda, licence a verze");
        destination.AccessibleName = L.T("Cílová složka PDF");
        errorTip.SetToolTip(helpButton, L.T("Návod, licenční podmínky a verze"));
        errorTip.SetToolTip(width, L.T("Šířka v mm. Po změně se výška dopočítá podle poměru každého SVG."));
        errorTip.SetToolTip(height, L.T("Výška v mm. Po změně se šířka dopočítá podle poměru každého SVG."));
      } finally { ResumeLayout(true); applyingLanguage = false; }
      RefreshDimensions();
    }

    /// <summary>
    /// Works out the size to show in the width and height boxes. Mode 0 always shows 95 × 100.
    /// Other modes read the selected file, or the first file when none is selected, through
    /// SvgSource.Read. The anchored custom side is passed in and the other side as 0. With an empty
    /// list, the saved custom values are shown.
    /// </summary>
    private void RefreshDimensions() {
      if (updatingDimensions) return; updatingDimensions = true;
      try {
        width.Enabled = height.Enabled = !running && size.SelectedIndex == 1;
        sizeHint.Visible = size.SelectedIndex == 1;
        L.Caption(sizeHint, anchorWidth ? "Řídí šířka; výška se dopočítá pro každé SVG zvlášť." : "Řídí výška; šířka se dopočítá pro každé SVG zvlášť.");
        double previewWidth = customWidth, previewHeight = customHeight;
        if (size.SelectedIndex == 0) { previewWidth = 95; previewHeight = 100; }
        else if (files.Items.Count > 0) {
          ListViewItem item = files.SelectedItems.Count > 0 ? files.SelectedItems[0] : files.Items[0];
          try {
            var svg = SvgSource.Read((string)item.Tag, size.SelectedIndex == 1 && anchorWidth ? customWidth : 0d,
                                     size.SelectedIndex == 1 && !anchorWidth ? customHeight : 0d);
            previewWidth = svg.WidthMm; previewHeight = svg.HeightMm;
            // In custom mode both results are stored, so the derived side is remembered and saved
            // too.
            if (size.SelectedIndex == 1) { customWidth = previewWidth; customHeight = previewHeight; }
          } catch (Exception error) { if (!(error is System.IO.IOException || error is System.IO.InvalidDataException ||
            error is System.Xml.XmlException || error is ArgumentException || error is System.UnauthorizedAccessException ||
            error is FormatException || error is OverflowException)) throw; }
        }
        // Clamps and rounds to the boxes' limits. For example, a preview of 2500.456 becomes
        // 2000.00 and 0.4 becomes 1.00. Setting Value raises ValueChanged, which returns early
        // because updatingDimensions is set.
        decimal targetWidth = decimal.Round(Math.Min(width.Maximum, Math.Max(width.Minimum, (decimal)previewWidth)), 2);
        decimal targetHeight = decimal.Round(Math.Min(height.Maximum, Math.Max(height.Minimum, (decimal)previewHeight)), 2);
        if (width.Value != targetWidth) width.Value = targetWidth;
        if (height.Value != targetHeight) height.Value = targetHeight;
      } finally { updatingDimensions = false; }
    }

    /// <summary>
    /// Called when the language changes, when a conversion starts, and when the form closes.
    /// </summary>
    private void SavePreferences() {
      preferences.SizeMode = size.SelectedIndex; preferences.AnchorWidth = anchorWidth;
      preferences.Width = customWidth; preferences.Height = customHeight; preferences.Destination = destination.Text;
      preferences.InputFolder = inputFolder; preferences.Language = L.Language; preferences.Save();
    }
    /// <summary>
    /// Wraps the action so any exception it throws is shown as a warning box instead of escaping
    /// the Click event. The button is registered in idleControls so it is disabled during runs.
    /// </summary>
    private Button ActionButton(string text, Action action) {
      var button = new Button { Text = text, FlatStyle = FlatStyle.System };
      ConfigureButton(button);
      button.Click += delegate { try { action(); } catch (Exception error) { MessageBox.Show(this, error.Message, "SVG-PDF converter", MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
      idleControls.Add(button); return button;
    }
    private static void ConfigureButton(Button button) {
      button.AutoSize = true; button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
      button.MinimumSize = new Size(0, 34); button.Padding = new Padding(8, 3, 8, 3); button.Margin = new Padding(3);
    }
    /// <summary>
    /// Chooses the mode from the sizes given. Both 0 gives mode 2, exactly 95 and 100 gives mode 0,
    /// and anything else gives mode 1. For example, Width 50 and Height 0 gives mode 1, width
    /// anchored, customHeight 100 until RefreshDimensions derives the real height. Setting
    /// SelectedIndex raises the size handler with the new values already in place.
    /// </summary>
    internal void ApplyStartupOptions(CommandOptions options) {
      if (options.HasSize) {
        anchorWidth = options.Width > 0; customWidth = options.Width > 0 ? options.Width : 95;
        customHeight = options.Height > 0 ? options.Height : 100;
        size.SelectedIndex = options.Width == 0 && options.Height == 0 ? 2 : options.Width == 95 && options.Height == 100 ? 0 : 1;
      }
      if (options.Input != null) { AddPaths(CommandLine.CollectFiles(options.Input, options.Recursive));
        // For a file input, the remembered input folder is the file's directory.
        inputFolder = Directory.Exists(options.Input) ? options.Input : Path.GetDirectoryName(options.Input); }
      if (options.Output != null) destination.Text = options.Output;
      RefreshDimensions();
    }
    private void ChooseFiles() {
      // The dialog opens in the last input folder only when that folder still exists.
      using (var dialog = new OpenFileDialog { Filter = L.T("SVG soubory (*.svg)|*.svg"), Multiselect = true,
        InitialDirectory = Directory.Exists(inputFolder) ? inputFolder : "" })
        if (dialog.ShowDialog(this) == DialogResult.OK) AddPaths(dialog.FileNames);
    }
    private void ChooseFolder() {
      using (var dialog = new FolderBrowserDialog { Description = L.T("Složka s SVG (včetně podsložek)"), ShowNewFolderButton = false,
        SelectedPath = Directory.Exists(inputFolder) ? inputFolder : "" })
        if (dialog.ShowDialog(this) == DialogResult.OK) AddPaths(new[] { dialog.SelectedPath });
    }
    private void ChooseDestination() {
      using (var dialog = new FolderBrowserDialog { Description = L.T("Kam uložit výsledná PDF"), SelectedPath = destination.Text })
        if (dialog.ShowDialog(this) == DialogResult.OK) destination.Text = dialog.SelectedPath;
    }
    /// <summary>
    /// Offers Copy only for file-drop data and only when no conversion is running.
    /// </summary>
    private void OnDragEnter(object sender, DragEventArgs e) { e.Effect = !running && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; }
    private void OnDragDrop(object sender, DragEventArgs e) { if (running) return; try { AddPaths((string[])e.Data.GetData(DataFormats.FileDrop)); } catch (Exception error) { MessageBox.Show(this, error.Message, L.T("Nelze načíst složku")); } }
    /// <summary>
    /// Adds each folder (recursively) and each existing file with an .svg extension, matched
    /// case-insensitively. Each row's Tag holds the full path that RefreshDimensions and
    /// ConvertAllAsync read. Repeat calls on the same path add nothing new.
    /// </summary>
    private void AddPaths(IEnumerable<string> paths) {
      foreach (string path in paths) {
        // noDestination is captured before the recursive call, because that call fills the
        // destination from the first file's own folder. Afterwards it is replaced with a PDF
        // folder inside the dropped folder, but only if the list now has items.
        if (Directory.Exists(path)) { bool noDestination = string.IsNullOrWhiteSpace(destination.Text);
          AddPaths(EnumerateFolder(path)); inputFolder = Path.GetFullPath(path);
          if (noDestination && files.Items.Count > 0) destination.Text = Path.Combine(inputFolder, "PDF"); continue; }
        if (!File.Exists(path) || !string.Equals(Path.GetExtension(path), ".svg", StringComparison.OrdinalIgnoreCase)) continue;
        string full = Path.GetFullPath(path); inputFolder = Path.GetDirectoryName(full);
        // Paths already queued, compared case-insensitively, are skipped; inputFolder is still
        // updated for them.
        if (files.Items.Cast<ListViewItem>().Any(existing => string.Equals((string)existing.Tag, full, StringComparison.OrdinalIgnoreCase))) continue;
        var item = new ListViewItem(new[] { Path.GetFileName(full), L.T("Připraveno"), Path.GetDirectoryName(full) }) { Tag = full };
        L.Row(item, "Připraveno"); files.Items.Add(item);
        // With no destination yet, a PDF subfolder next to the first added file is proposed.
        if (string.IsNullOrWhiteSpace(destination.Text)) destination.Text = Path.Combine(Path.GetDirectoryName(full), "PDF");
      }
      // Runs once for each AddPaths call, including the recursive ones, to refresh the queue count
      // and the preview size.
      UpdateCount();
    }
    private void UpdateCount() { L.Caption(status, "Ve frontě: {0} SVG", files.Items.Count); RefreshDimensions(); }
    /// <summary>
    /// Yields lazily: first the .svg files directly in the folder, then each subfolder depth-first.
    /// Reparse points such as junctions and symbolic links are skipped so a link cannot make the
    /// walk revisit folders.
    /// </summary>
    internal static IEnumerable<string> EnumerateFolder(string folder) {
      foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly))
        if (string.Equals(Path.GetExtension(file), ".svg", StringComparison.OrdinalIgnoreCase)) yield return file;
      foreach (string child in Directory.EnumerateDirectories(folder)) {
        if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0) continue;
        foreach (string file in EnumerateFolder(child)) yield return file;
      }
    }
    /// <summary>
    /// Returns the first free name. For "a.svg" with a.pdf present it returns "a (2).pdf", then "a
    /// (3).pdf". Nothing reserves the name, so it is worked out just before each file is converted.
    /// </summary>
    internal static string FreeOutputPath(string directory, string input) {
      string name = Path.GetFileNameWithoutExtension(input), target = Path.Combine(directory, name + ".pdf"); int suffix = 2;
      while (File.Exists(target)) target = Path.Combine(directory, name + " (" + suffix++ + ").pdf");
      return target;
    }
    /// <summary>
    /// Converts every queued row in order, one at a time. A failed file is marked on its row and
    /// the loop goes on to the next one. A failure of the converter itself marks every row that has
    /// not finished.
    /// </summary>
    private async Task ConvertAllAsync() {
      if (files.Items.Count == 0) { MessageBox.Show(this, L.T("Nejdříve přidejte SVG soubory.")); return; }
      // An empty destination opens the folder dialog; cancelling it aborts the run.
      if (string.IsNullOrWhiteSpace(destination.Text)) { ChooseDestination(); if (string.IsNullOrWhiteSpace(destination.Text)) return; }
      string output;
      try { output = Path.GetFullPath(destination.Text.Trim()); Directory.CreateDirectory(output); }
      catch (Exception error) { MessageBox.Show(this, error.Message, L.T("Neplatná cílová složka")); return; }
      // The mode decides the millimetre sizes sent to the converter. Mode 0 sends 95 and 100. Mode
      // 1 sends only the anchored side and 0 for the other. Mode 2 sends 0 for both.
      destination.Text = output; double widthMm = size.SelectedIndex == 0 ? 95d : size.SelectedIndex == 1 && anchorWidth ? customWidth : 0,
        heightMm = size.SelectedIndex == 0 ? 100d : size.SelectedIndex == 1 && !anchorWidth ? customHeight : 0;
      // The rows are copied to an array so the run works on a fixed set of items.
      SavePreferences(); var rows = files.Items.Cast<ListViewItem>().ToArray();
      foreach (var row in rows) { L.Row(row, "Čeká"); row.ForeColor = Color.Black; row.ToolTipText = ""; }
      // Tooltips are cleared so the errors of a previous run do not show for rows being reset.
      files.ShowItemToolTips = false; errorTip.SetToolTip(files, "");
      running = true; stopRequested = false; convert.Enabled = false; stop.Enabled = true;
      // The language selector is disabled with the other idle controls, so the status texts
      // compared against L.T later cannot change language mid-run.
      foreach (var control in idleControls) control.Enabled = false; progress.Value = 0; progress.Maximum = rows.Length; progress.Visible = true;
      int succeeded = 0, failed = 0; var started = Stopwatch.StartNew();
      try {
        L.Caption(status, "Spouštím převodník…");
        var engine = new Converter();
        try {
          // Start-up and each conversion run on pool threads and are awaited, so the window keeps
          // painting and the row updates stay on the UI thread.
          await Task.Run(async delegate { await engine.StartAsync(); });
          foreach (var row in rows) {
            string input = (string)row.Tag;
            // The stop flag is checked before a row is marked, so rows after the stop keep their
            // waiting status.
            if (stopRequested) break; L.Row(row, "Převádím…"); row.EnsureVisible();
            L.Caption(status, "Převádím {0}/{1}: {2}", progress.Value + 1, rows.Length, Path.GetFileName(input));
            try {
              string target = FreeOutputPath(output, input);
              await Task.Run(async delegate { await engine.ConvertAsync(input, target, widthMm, heightMm); });
              L.Row(row, "Hotovo: {0}", Path.GetFileName(target)); row.ForeColor = Color.FromArgb(20, 116, 65); succeeded++;
            }
            catch (Exception error) { L.Row(row, "Chyba (detail myší / dvojklik)"); row.ToolTipText = error.Message; row.ForeColor = Color.Firebrick; failed++; }
            // Counts both successes and failures; the next status caption reads its file number
            // from this value.
            progress.Value++;
          }
          // Disposes the engine on a pool thread after a normal finish. The finally block disposes
          // it again to cover a break on stop and any exception.
          await Task.Run(engine.Dispose);
        } finally { engine.Dispose(); }
      } catch (Exception error) { foreach (var row in rows) if (row.SubItems[1].Text == L.T("Čeká") || row.SubItems[1].Text == L.T("Převádím…")) { L.Row(row, "Chyba převodníku (detail myší)"); row.ToolTipText = error.Message; row.ForeColor = Color.Firebrick; failed++; } }
      finally {
        running = false; convert.Enabled = true; stop.Enabled = false; progress.Visible = false;
        // Re-enabling the idle controls also re-enables the size boxes, so they are reset to be
        // enabled only in custom mode.
        foreach (var control in idleControls) control.Enabled = true; width.Enabled = height.Enabled = size.SelectedIndex == 1;
        // Rows still waiting after a stop or a converter failure are marked as not converted.
        foreach (var row in rows) if (row.SubItems[1].Text == L.T("Čeká")) L.Row(row, "Nepřevedeno");
        // The summary shows whether the run was stopped or finished, the success and failure
        // counts, and the elapsed time in seconds with one decimal.
        started.Stop(); L.Caption(status, "{0}: {1} PDF, {2} chyb · {3:0.0} s", new L.Message(stopRequested ? "Zastaveno" : "Dokončeno"), succeeded, failed, started.Elapsed.TotalSeconds);
      }
    }
  }
}
