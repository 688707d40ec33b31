// Nur net48: was Windows Forms von .NET Framework 4.8 gegenueber net10.0 fehlt.
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
    /// <summary>Die Skalierung, die das Tray verlangt; der Wert wie in net10.0.</summary>
    internal enum HighDpiMode
    {
        PerMonitorV2 = 3,
    }
}

/// <summary>Im globalen Namensraum: so geht es den gleichnamigen Ergänzungen von Polyfill vor.</summary>
internal static class FormsKompat
{
    extension(Application)
    {
        /// <summary>
        /// net48 setzt die Skalierung ueber Windows selbst (vor dem ersten Fenster). Ohne user32
        /// (Mono) bleibt es bei der des Systems, wie net10.0 es bei einem Fehlschlag auch tut.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode modus)
        {
            try { return SetProcessDpiAwarenessContext(new IntPtr(-4)); } // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
        }
    }

    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr kontext);

    extension(Environment)
    {
        /// <summary>
        /// Das Programm selbst. Polyfill gibt das Hauptmodul des Prozesses, unter Mono die Laufzeit
        /// (mono-sgen), nicht das Programm, das sie ausführt; auf Windows sind beide dasselbe.
        /// </summary>
        public static string ProcessPath => System.Reflection.Assembly.GetEntryAssembly().Location;
    }

    extension(TextBox box)
    {
        /// <summary>Ein grauer Hinweis im leeren Feld, solange es keinen Fokus hat.</summary>
        public string PlaceholderText
        {
            set
            {
                var hinweis = box.Controls.OfType<PlatzhalterText>().FirstOrDefault();
                if (hinweis is null) box.Controls.Add(hinweis = new PlatzhalterText(box));
                hinweis.Text = value;
            }
        }
    }

    private sealed class PlatzhalterText : Label
    {
        public PlatzhalterText(TextBox box)
        {
            AutoSize = true;
            Location = Point.Empty;
            ForeColor = SystemColors.GrayText;
            BackColor = box.BackColor;
            Font = box.Font;
            Cursor = Cursors.IBeam;
            Click += (_, _) => box.Focus();
            void Zeigen() => Visible = !box.Focused && box.TextLength == 0;
            box.TextChanged += (_, _) => Zeigen();
            box.GotFocus += (_, _) => Zeigen();
            box.LostFocus += (_, _) => Zeigen();
            box.BackColorChanged += (_, _) => BackColor = box.BackColor;
            Zeigen();
        }
    }
}
