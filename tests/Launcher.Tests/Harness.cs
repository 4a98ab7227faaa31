/*
 * Starts the server executable under mono on two free loopback ports, collects its stdout and
 * stderr line by line, and lets tests wait for a line (Stand). Ui builds and drives the launcher's
 * MainForm inside the test process: Start writes the settings from Stand.Ini, Login fills the
 * fields and waits for the private inGame flag, and reflection helpers read fields, call private
 * methods and raise clicks. Every wait pumps the WinForms message loop, so forms keep working
 * while tests block. Tests share process-wide state, so the assembly attribute runs them one at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// The stand-in server (stubs/Server) on free loopback ports, its output kept line by line.
sealed class Stand : IDisposable
{
    /// <summary>
    /// Both ports come from FreePort when a Stand is built: Port serves the main server and every
    /// HTTP URL, and Port11 is passed as --port11 and written as server11.
    /// </summary>
    public readonly int Port = FreePort(), Port11 = FreePort();
    /// <summary>
    /// A unique temp folder per Stand, substituted for {tmp} and deleted in Dispose.
    /// </summary>
    public readonly string Tmp = Path.Combine(Path.GetTempPath(), "o3test-" + Guid.NewGuid().ToString("N"));
    readonly Process proc;
    /// <summary>
    /// Filled from the two async reader callbacks, so every access locks it.
    /// </summary>
    readonly List<string> lines = new List<string>();

    // args may use {tmp}: a fresh folder of this server's own
    public Stand(string args)
    {
        // Created first because the arguments may tell the server to build files under it.
        Directory.CreateDirectory(Tmp);
        // The server runs under mono from the tests' base folder, the same folder that holds the
        // settings file.
        proc = Process.Start(new ProcessStartInfo("mono", "Server.exe --port " + Port + " --port11 " + Port11 + " " + args.Replace("{tmp}", Tmp))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Ui.Dir
        });
        // A null Data marks the end of a stream and is dropped.
        proc.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        proc.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        proc.BeginOutputReadLine(); proc.BeginErrorReadLine();
        // The constructor returns only once the server has printed "listening on", within 60 s.
        Wait("listening on", 60000);
    }

    public string Url { get { return "http://127.0.0.1:" + Port; } }

    // launcher.ini lines that point a launcher at this server
    public string Ini
    {
        get
        {
            // Start appends extra lines after these; the trailing newline keeps them on lines of
            // their own.
            return "server=127.0.0.1:" + Port + "\nserver11=127.0.0.1:" + Port11 + "\nupdate=" + Url + "/files/update.json\nnews="
                + Url + "/files/news.json\nsocial=" + Url + "/social/\nfiles=" + Url + "/files/game/\n";
        }
    }
    public string[] Lines { get { lock (lines) return lines.ToArray(); } }

    // the line that contains text, waiting (and pumping the UI) until it comes
    public string Wait(string text, int ms = 20000)
    {
        string hit = null;
        // Takes the latest matching line; a line printed before the call already counts, so Wait
        // does not wait for a new one.
        Ui.Pump(() => (hit = Lines.LastOrDefault(l => l.Contains(text))) != null, ms, "server line '" + text + "' in:\n" + string.Join("\n", Lines));
        return hit;
    }

    /// <summary>
    /// The first six-digit run in the latest "code for &lt;name&gt;:" line, or an empty string when
    /// that line has none.
    /// </summary>
    public string Code(string name) { return Regex.Match(Wait("code for " + name + ":"), @"\d{6}").Value; }

    static int FreePort()
    {
        // Port 0 lets the OS pick a free port, which is read back and released at once.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    public void Dispose()
    {
        // Errors are swallowed because the process may already have exited or the folder may still
        // be in use.
        try { proc.Kill(); proc.WaitForExit(5000); } catch (Exception) { }
        try { Directory.Delete(Tmp, true); } catch (Exception) { }
    }
}

// Drives the launcher's own forms in this process: settings, clicks, modal answers, private state.
static class Ui
{
    /// <summary>
    /// The tests' base folder: the server's working folder, the settings file's home and, in test
    /// mode, the avatars folder.
    /// </summary>
    public static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

    // a launcher window pointed at the stand-in, as launcher.ini in its folder says
    public static MainForm Start(Stand s, string ini = "")
    {
        // Resets what an earlier test may have left: test mode on, O3_TEST_NOBROWSER set, the
        // settings file overwritten, and both engines' game folders cleared.
        Program.TestMode = true;
        Environment.SetEnvironmentVariable("O3_TEST_NOBROWSER", "1");
        File.WriteAllText(Program.SettingsFile(Dir), s.Ini + ini);
        Engine.E14.GameDir = Engine.E11.GameDir = null;
        MainForm m = new MainForm(false);
        m.Show();
        return m;
    }

    public static MainForm Login(Stand s, string name, string pw, string ini = "")
    {
        MainForm m = Start(s, ini);
        // Fills the private user and pass fields, presses play and waits for the private inGame
        // flag.
        Get<Field>(m, "user").Box.Text = name;
        Get<Field>(m, "pass").Box.Text = pw;
        Click(Get<PillButton>(m, "play"));
        Pump(() => Get<bool>(m, "inGame"), 20000, "login of " + name);
        return m;
    }

    public static void Pump(Func<bool> until, int ms = 20000, string what = "condition")
    {
        // until is checked before any pumping, so a condition that is already true returns at
        // once; otherwise DoEvents runs about every 10 ms until the deadline.
        DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!until())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("timed out waiting for " + what);
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public static void Click(Control c)
    {
        // Raises Click through the protected OnClick, so it also works for labels and custom
        // controls that have no PerformClick.
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
    }

    // answers the next window of type T (a modal one too) once it is shown
    public static void Answer<T>(Action<T> act) where T : Form
    {
        // A WinForms timer ticks on the UI thread, also inside a modal dialog's loop, so it must
        // be armed before the call that shows the dialog. It polls every 100 ms for a visible form
        // of type T, then stops itself and runs act on the first one.
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (s, e) =>
        {
            T f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
            if (f == null) return;
            t.Stop(); t.Dispose();
            act(f);
        };
        t.Start();
    }

    public static PillButton Button(Control parent, string text)
    {
        // First match in depth-first order; throws when no button has that text.
        return All(parent).OfType<PillButton>().First(b => b.Text == text);
    }

    public static List<TextBox> Boxes(Control parent) { return All(parent).OfType<Field>().Select(f => f.Box).ToList(); }

    public static IEnumerable<Control> All(Control parent)
    {
        // Pre-order, depth first: each control, then its whole subtree.
        foreach (Control c in parent.Controls) { yield return c; foreach (Control d in All(c)) yield return d; }
    }

    /// <summary>
    /// Get and Set reach fields only, not properties, including private ones declared in base
    /// classes.
    /// </summary>
    public static T Get<T>(object o, string name) { return (T)Member(o.GetType(), name).GetValue(o); }
    public static void Set(object o, string name, object v) { Member(o.GetType(), name).SetValue(o, v); }

    public static object Call(object o, string name, params object[] args)
    {
        // Picks the first method with that name and argument count, so overloads with the same
        // count can't be told apart; exceptions thrown inside come back wrapped in
        // TargetInvocationException.
        return o.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
            .First(x => x.Name == name && x.GetParameters().Length == args.Length).Invoke(o, args);
    }

    static FieldInfo Member(Type t, string name)
    {
        // GetField on a type doesn't return its bases' private fields, so each base type is asked
        // in turn.
        for (; t != null; t = t.BaseType)
        {
            FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            if (f != null) return f;
        }
        throw new MissingFieldException(name);
    }

    public static void Close(Form f)
    {
        f.Close();
        f.Dispose();
        // Lets the messages queued by closing run before the next test step.
        Application.DoEvents();
    }
}
