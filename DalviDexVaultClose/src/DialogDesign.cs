/*
 * Gives WinForms dialogs a shared look and English/Turkish text. Show calls Apply before
 * ShowDialog, so a form is styled just before it appears. Apply sets form-level options, then Walk
 * recurses depth-first through every nested control and restyles buttons, single-line text boxes
 * and labels. Header adds a dark banner panel across the top of a form.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DalviDex
{
    internal static class DialogDesign
    {
        internal static readonly Color Ink = Color.FromArgb(22, 43, 62);
        internal static readonly Color Accent = Color.FromArgb(11, 125, 137);
        internal static readonly Color Muted = Color.FromArgb(96, 112, 137);

        /// <summary>
        /// Callers pass both texts every time, and the Turkish one is returned only while
        /// UiLanguage.Turkish is true.
        /// </summary>
        internal static string T(string en, string tr) { return UiLanguage.Turkish ? tr : en; }

        internal static DialogResult Show(Form f, IWin32Window owner) { Apply(f); return f.ShowDialog(owner); }

        internal static void Apply(Form f)
        {
            f.BackColor = Color.FromArgb(247, 249, 251);
            f.ShowInTaskbar = false;
            f.MinimizeBox = false;
            // Sizable forms keep their maximize box so they can still be maximized.
            if (f.FormBorderStyle != FormBorderStyle.Sizable) f.MaximizeBox = false;
            // A missing or unreadable icon file is ignored, and the form keeps its default icon.
            try { f.Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalviDex.ico")); } catch { }
            Walk(f, f);
        }

        private static void Walk(Control parent, Form f)
        {
            foreach (Control child in parent.Controls)
            {
                Button b = child as Button;
                if (b != null)
                {
                    b.FlatStyle = FlatStyle.Flat;
                    b.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                    b.UseVisualStyleBackColor = false;
                    // The form's AcceptButton gets the accent fill with white text, and every
                    // other button is white with ink text. If AcceptButton is null, all buttons
                    // take the plain style.
                    bool primary = (b == f.AcceptButton);
                    b.BackColor = primary ? Accent : Color.White;
                    b.ForeColor = primary ? Color.White : Ink;
                    b.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(205, 216, 225);
                    b.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(9, 107, 119) : Color.FromArgb(235, 242, 246);
                    b.Cursor = Cursors.Hand;
                }
                TextBox t = child as TextBox;
                // Multiline text boxes keep their own border and font.
                if (t != null && !t.Multiline)
                {
                    t.BorderStyle = BorderStyle.FixedSingle;
                    t.BackColor = Color.White;
                    t.ForeColor = Ink;
                    t.Font = new Font("Segoe UI", 10f);
                }
                Label l = child as Label;
                // Only labels still at the default ControlText colour are recoloured, so labels
                // given explicit colours, such as the header's, keep them.
                if (l != null && l.ForeColor == SystemColors.ControlText) l.ForeColor = Ink;
                Walk(child, f);
            }
        }

        internal static void Header(Form f, string title, string description, int height)
        {
            Panel p = new Panel();
            p.Location = Point.Empty;
            // The width is taken from the client area at call time, and the anchors then stretch
            // the banner as the form resizes.
            p.Size = new Size(f.ClientSize.Width, height);
            p.BackColor = Ink;
            p.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            p.Controls.Add(new Label { Text = "DalviDex", Location = new Point(28, 18), Size = new Size(470, 24), ForeColor = Color.FromArgb(107, 219, 226), Font = new Font("Segoe UI", 10f, FontStyle.Bold) });
            p.Controls.Add(new Label { Text = title, Location = new Point(28, 49), Size = new Size(f.ClientSize.Width - 56, 36), ForeColor = Color.White, Font = new Font("Segoe UI", 19f, FontStyle.Bold) });
            // The description fills the banner below the title, so a height of 150 leaves it 48
            // pixels.
            if (!string.IsNullOrEmpty(description))
                p.Controls.Add(new Label { Text = description, Location = new Point(28, 94), Size = new Size(f.ClientSize.Width - 56, height - 102), ForeColor = Color.FromArgb(195, 213, 226), Font = new Font("Segoe UI", 9.5f) });
            f.Controls.Add(p);
        }
    }
}
