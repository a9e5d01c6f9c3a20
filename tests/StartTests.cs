/*
 * Runs the application's non-public Main through reflection. An Application.Idle handler reads the
 * setup window's title and fonts, then closes the window so that Main returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Drift.Setup.Tests {
    public class StartTests {
        [Fact]
        public void MainShowsTheSetupWindowInItsSyneFonts() {
            string title = null, bodyFont = null, brandFont = null;
            // Once the window that Main runs is on screen, its fonts are read and it is closed, which ends Main.
            EventHandler readAndClose = delegate {
                SetupWindow window = Application.OpenForms.OfType<SetupWindow>().FirstOrDefault();
                // Idle fires repeatedly, so this waits until the window is shown and makes the
                // reading happen only once.
                if (window == null || !window.Visible || title != null) return;
                title = window.Text;
                bodyFont = window.Font.FontFamily.Name;
                brandFont = AllControls(window).OfType<Label>().Single(label => label.Text == "FLUO").Font.FontFamily.Name;
                window.Close();
            };
            Application.Idle += readAndClose;
            // Removing the handler in finally keeps it from firing in later tests, even if Main
            // throws.
            try { typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); } finally { Application.Idle -= readAndClose; }
            Assert.Equal("FLUO Setup", title);
            Assert.Equal("Syne", bodyFont);
            Assert.Equal("Syne ExtraBold", brandFont);
        }

        static IEnumerable<Control> AllControls(Control parent) {
            // Depth-first: each child comes before its own descendants.
            return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(AllControls(child)));
        }
    }
}
