using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

// STAND-IN for the game program fifazf.exe: the real game is not here. A plain window that lists the
// arguments the launcher started it with; fifazf.log beside the exe records them and __COMPAT_LAYER.
// It exits when the window is closed.
static class Game
{
    [STAThread]
    static void Main(string[] args)
    {
        string line = string.Join(" ", args);
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        try
        {
            File.WriteAllText(Path.Combine(dir, "fifazf.log"), line + Environment.NewLine
                + "__COMPAT_LAYER=" + Environment.GetEnvironmentVariable("__COMPAT_LAYER") + Environment.NewLine);
        }
        catch (Exception) { } // thư mục chỉ đọc: vẫn mở cửa sổ
        Application.EnableVisualStyles();
        Form f = new Form { Text = "fifazf (stand-in)", Size = new Size(640, 420), StartPosition = FormStartPosition.CenterScreen };
        ListBox list = new ListBox { Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 10) };
        list.Items.Add("Stand-in for fifazf.exe, started in " + Environment.CurrentDirectory);
        list.Items.Add("__COMPAT_LAYER=" + Environment.GetEnvironmentVariable("__COMPAT_LAYER"));
        // từng cặp "tên giá trị" một dòng, như launcher truyền
        for (int i = 0; i < args.Length; i += 2)
            list.Items.Add(args[i] + (i + 1 < args.Length ? "  " + args[i + 1] : ""));
        f.Controls.Add(list);
        Application.Run(f);
    }
}
