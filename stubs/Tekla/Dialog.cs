// Stands in for the Tekla Structures Open API (Tekla.Structures.Dialog.dll): main window and progress bar.
using System;
using System.Windows.Forms;

namespace Tekla.Structures.Dialog
{
    public class MainWindow
    {
        // Stand-in setting: the Tekla main window (its handle owns the plug-in's modal windows).
        public static MainWindow Frame { get; set; } = new MainWindow();

        public IntPtr Handle { get; set; }
    }

    public class TeklaProgressBar : Form
    {
        public int Value { get; set; }

        public TeklaProgressBar(string text)
        {
            Text = text;
        }
    }
}
