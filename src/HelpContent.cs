/*
 * Builds the help menu and the modal help dialogs. Each menu item's click calls Show, which builds
 * a dialog with CreateDialog, and that dialog fills its text box from TextFor, which reads UTF-8
 * text resources embedded in the assembly. Titles, resource variants and the Close caption are
 * chosen through L at the moment of each call, so a dialog opened after a language change uses the
 * new language. HelpButton is a borderless button that paints a circled question mark in place of
 * its text.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace SvgPdf {
    internal static class HelpContent {
        /// <summary>
        /// Each item's handler captures owner, so the dialog opens centred on and owned by that
        /// form. Item Name values stay the same in both languages. ShortcutKeyDisplayString only
        /// shows "F1" beside the item and binds no key.
        /// </summary>
        public static ContextMenuStrip CreateMenu(Form owner) {
            var menu = new ContextMenuStrip { Font = owner.Font };
            var guide = new ToolStripMenuItem(L.T("Návod")) { Name = "help-guide", ShortcutKeyDisplayString = "F1" };
            guide.Click += (s, e) => Show(owner, "guide");
            menu.Items.Add(guide);
            var license = new ToolStripMenuItem(L.T("Licenční podmínky")) { Name = "help-license" };
            license.Click += (s, e) => Show(owner, "license");
            menu.Items.Add(license);
            menu.Items.Add(new ToolStripSeparator());
            var about = new ToolStripMenuItem(L.T("Verze a informace")) { Name = "help-about" };
            about.Click += (s, e) => Show(owner, "about");
            menu.Items.Add(about);
            return menu;
        }
        /// <summary>
        /// The name must match the manifest resource name exactly. The whole stream is read as
        /// UTF-8.
        /// </summary>
        private static string Read(string name) {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
                using (StreamReader r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
            }
        }
        internal static string TextFor(string page) {
            if (page == "guide") return Read(L.English ? "HelpGuide.en.txt" : "HelpGuide.txt");
            if (page == "license") return Read(L.English ? "License.en.txt" : "License.txt") + "\r\n\r\n" +
                "────────────────────────────\r\n" + (L.English ? "FULL NUNITO FONT LICENSE" : "ÚPLNÁ LICENCE PÍSMA NUNITO") + "\r\n\r\n" + Read("NunitoOFL.txt");
            if (page == "about") return Read(L.English ? "About.en.txt" : "About.cs.txt")
                .Replace("{VERSION}", Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
            throw new ArgumentException(L.T("Neznámá stránka nápovědy."));
        }
        internal static Form CreateDialog(Form owner, string page) {
            // Any page other than "guide" or "license" gets the about title here, but TextFor
            // still throws for an unknown key before the dialog is returned.
            string title = page == "guide" ? L.T("Návod") : page == "license" ? L.T("Licenční podmínky") : L.T("Verze a informace");
            // The dialog gets its own copy of the owner's icon. Disposing the dialog then disposes
            // only that copy, and the owner's icon stays usable.
            System.Drawing.Icon dialogIcon = (System.Drawing.Icon)owner.Icon.Clone();
            Form dialog = new Form {
                Text = title + " | SVG-PDF converter",
                Font = owner.Font,
                ClientSize = new System.Drawing.Size(720, 600),
                MinimumSize = new System.Drawing.Size(540, 430),
                StartPosition = FormStartPosition.CenterParent,
                ShowInTaskbar = false,
                BackColor = System.Drawing.Color.FromArgb(246, 248, 251),
                AutoScaleMode = AutoScaleMode.Dpi,
                Icon = dialogIcon
            };
            dialog.Disposed += (s, args) => dialogIcon.Dispose();
            // There is one column and three rows. The title and button rows size to their content,
            // and the text row takes all remaining height.
            var layout = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                Padding = new Padding(20),
                ColumnCount = 1,
                RowCount = 3
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            dialog.Controls.Add(layout);
            layout.Controls.Add(new Label {
                Text = title,
                Font = new System.Drawing.Font("Segoe UI", 18, System.Drawing.FontStyle.Bold),
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 14)
            }, 0, 0);
            // The text is read-only, but ShortcutsEnabled keeps copying working. With DetectUrls
            // false, links in the help text stay plain text.
            layout.Controls.Add(new RichTextBox {
                Name = "help-text",
                Text = TextFor(page),
                Dock = DockStyle.Fill,
                ReadOnly = true,
                DetectUrls = false,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = System.Drawing.Color.White,
                ForeColor = System.Drawing.Color.FromArgb(30, 42, 60),
                Font = new System.Drawing.Font("Segoe UI", 10F),
                ScrollBars = RichTextBoxScrollBars.Vertical,
                Margin = new Padding(0),
                WordWrap = true,
                ShortcutsEnabled = true
            }, 0, 1);
            // DialogResult.Cancel closes the modal dialog when clicked. Because the button is both
            // AcceptButton and CancelButton, Enter and Esc close it as well.
            var close = new Button {
                Text = L.T("Zavřít"),
                AutoSize = true,
                MinimumSize = new System.Drawing.Size(90, 34),
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0, 12, 0, 0),
                DialogResult = DialogResult.Cancel
            };
            layout.Controls.Add(close, 0, 2);
            dialog.AcceptButton = close;
            dialog.CancelButton = close;
            return dialog;
        }
        /// <summary>
        /// The using block disposes the dialog once ShowDialog returns, and that disposal also
        /// releases the cloned icon.
        /// </summary>
        public static void Show(Form owner, string page) {
            using (Form dialog = CreateDialog(owner, page)) dialog.ShowDialog(owner);
        }
    }
    internal sealed class HelpButton : Button {
        public HelpButton() {
            Name = "helpButton";
            AccessibleName = L.T("Nápověda, licence a verze");
            Size = new System.Drawing.Size(36, 36);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
            Font = new System.Drawing.Font("Segoe UI", 12, System.Drawing.FontStyle.Bold);
        }
        /// <summary>
        /// The base painting is not called, so no button text or face is drawn; the client area is
        /// cleared to BackColor. The circle is 61% of the smaller side, centred: on 36×36 that is
        /// 21.96 wide at offset 7.02. The pen is scaled by DPI, and it is drawn thicker while the
        /// button has focus.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(BackColor);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            float mark = Math.Min(ClientSize.Width, ClientSize.Height) * .61f;
            var circle = new System.Drawing.RectangleF((ClientSize.Width - mark) / 2, (ClientSize.Height - mark) / 2, mark, mark);
            float scale = e.Graphics.DpiX / 96f;
            using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(52, 85, 128), (Focused ? 1.7f : 1.25f) * scale))
                e.Graphics.DrawEllipse(pen, circle);
            using (var path = new System.Drawing.Drawing2D.GraphicsPath())
            using (var format = System.Drawing.StringFormat.GenericTypographic)
            using (var transform = new System.Drawing.Drawing2D.Matrix())
            using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(40, 72, 116))) {
                // The glyph is added at an em size of 82% of the circle's diameter, with style
                // value 1 (bold). The translation then centres the glyph's measured outline
                // bounds, not its line box, inside the circle.
                path.AddString("?", Font.FontFamily, 1, mark * .82f, System.Drawing.PointF.Empty, format);
                var bounds = path.GetBounds();
                transform.Translate(circle.Left + (circle.Width - bounds.Width) / 2 - bounds.Left,
                    circle.Top + (circle.Height - bounds.Height) / 2 - bounds.Top);
                path.Transform(transform);
                e.Graphics.FillPath(brush, path);
            }
        }
    }
}
