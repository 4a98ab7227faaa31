/*
 * Runs Launcher.exe under mono as a child process for the command-line modes and checks what each
 * mode leaves behind: the PNG files (by pixel colours taken from Theme), the selftest's .txt
 * report, and stdout. Run fails the test on a nonzero exit and kills the child after two minutes.
 * Each test that writes files gets its own temporary folder, removed in finally. The last two
 * tests call Api and Settings in-process, one against a Stand server and one on a local
 * launcher.ini.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// The command-line modes (--snapshot, --selftest, --pads as their own processes) and the rules of Api and Settings.
public class CliTests
{
    // mono Launcher.exe ARGS in dir, the test run's DISPLAY inherited; stdout, after a zero exit
    static string Run(string dir, string args, string pad = null)
    {
        // Quotes the exe path so a folder with spaces stays one argument.
        ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "Launcher.exe") + "\" " + args)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
        // MONO_IOMAP=all has Mono resolve file paths without regard to case.
        si.EnvironmentVariables["MONO_IOMAP"] = "all";
        // Removed first so a value from the test run's own environment never reaches the child; it
        // is set only when a pad is given.
        si.EnvironmentVariables.Remove("O3_TEST_PAD");
        if (pad != null) si.EnvironmentVariables["O3_TEST_PAD"] = pad;
        using (Process p = Process.Start(si))
        {
            // Both streams are read asynchronously before waiting, so a child that fills a pipe
            // cannot block while the test waits for it to exit.
            Task<string> o = p.StandardOutput.ReadToEndAsync(), e = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(120000))
            {
                // Errors from Kill are ignored, since the child may exit on its own in the
                // meantime.
                try { p.Kill(); p.WaitForExit(5000); } catch (Exception) { }
                throw new TimeoutException("Launcher.exe " + args + " did not exit");
            }
            // The parameterless wait also waits for the redirected streams to finish, so o.Result
            // and e.Result are complete.
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, "exit " + p.ExitCode + " of " + args + ":\n" + o.Result + e.Result);
            return o.Result;
        }
    }

    static string TempDir()
    {
        // A new GUID per call keeps parallel or repeated tests out of each other's folders.
        string d = Path.Combine(Path.GetTempPath(), "o3cli-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>
    /// Copies the image into a new Bitmap and disposes the loaded one, since Image.FromFile keeps
    /// the file locked until disposal and the folder is deleted afterwards.
    /// </summary>
    static Bitmap Png(string path) { using (Image i = Image.FromFile(path)) return new Bitmap(i); }

    /// <summary>
    /// Compares RGB only; alpha is ignored.
    /// </summary>
    static bool Same(Color a, Color b) { return a.R == b.R && a.G == b.G && a.B == b.B; }

    static int Count(Bitmap b, Rectangle r, Func<Color, bool> f)
    {
        int n = 0;
        // Counts the pixels of r that match f; r must lie inside the bitmap or GetPixel throws.
        for (int y = r.Top; y < r.Bottom; y++) for (int x = r.Left; x < r.Right; x++) if (f(b.GetPixel(x, y))) n++;
        return n;
    }

    [Fact]
    public void SnapshotDrawsTheControls()
    {
        string tmp = TempDir();
        try
        {
            Run(Ui.Dir, "--snapshot login \"" + Path.Combine(tmp, "login.png") + "\"");
            Run(Ui.Dir, "--snapshot account \"" + Path.Combine(tmp, "account.png") + "\"");
            using (Bitmap b = Png(Path.Combine(tmp, "login.png")))
            {
                // x 712 and 956 lie 20 px inside the button's left edge (692) and right edge
                // (692+284=976), and y 459 is its middle (432+27), so text drawn in the centre
                // cannot cover them.
                Assert.Equal(new Size(1024, 656), b.Size);
                // the login PillButton (692,432 284x54) left and right of its text
                Assert.True(Same(b.GetPixel(712, 459), Theme.Accent) && Same(b.GetPixel(956, 459), Theme.Accent), "login button not drawn");
            }
            using (Bitmap b = Png(Path.Combine(tmp, "account.png")))
            {
                Assert.True(b.Width > 200 && b.Height > 300, "account size " + b.Size);
                // the rows of labels (name, email, state) and the Accent "Đóng" button at the bottom
                Assert.True(Count(b, new Rectangle(30, 150, b.Width - 60, 100), c => !Same(c, Theme.Bg)) > 300, "account fields are plain background");
                // Searches the left half of the bottom 90 px for over 500 Accent pixels.
                Assert.True(Count(b, new Rectangle(0, b.Height - 90, b.Width / 2, 90), c => Same(c, Theme.Accent)) > 500, "account button not drawn");
            }
        }
        finally { Directory.Delete(tmp, true); }
    }


    [Fact]
    public void SelfTestLogsInWithTheSavedPassword()
    {
        string tmp = TempDir();
        try
        {
            using (Stand s = new Stand("--user alice:alice123"))
            {
                // The exe is copied so this run reads the launcher.ini written next to it, not the
                // one in the shared test folder.
                foreach (string f in new[] { "Launcher.exe", "libuser32.so" }) File.Copy(Path.Combine(Ui.Dir, f), Path.Combine(tmp, f));
                // The password is stored as base64 of DPAPI-protected UTF-8 bytes in CurrentUser
                // scope, so only the same user can unprotect it.
                string pw = Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes("alice123"), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
                // s.Ini comes first, followed by the saved user name and password.
                File.WriteAllText(Path.Combine(tmp, "launcher.ini"), s.Ini + "username=alice\npassword=" + pw + "\n");
                string png = Path.Combine(tmp, "out.png");
                Run(tmp, "--selftest \"" + png + "\"");
                // Selftest writes a text report next to the PNG, and it must show the login
                // reached the game view.
                Assert.Contains("inGame=True", File.ReadAllText(png + ".txt"));
                using (Bitmap b = Png(png)) Assert.Equal(new Size(1024, 656), b.Size);
                s.Wait("login alice");
            }
        }
        finally { Directory.Delete(tmp, true); }
    }

    [Fact]
    public void PadsReportsAliasAndPad()
    {
        string tmp = TempDir();
        try
        {
            File.WriteAllText(Path.Combine(tmp, "buttonDataXenon.ini"), "AddAlias \"Controller (XBOX 360 For Windows)\"\n");
            // a pad id no other test has renamed in the registry
            string pad = "VID_" + Guid.NewGuid().ToString("N").Substring(0, 4).ToUpper() + "&PID_BEEF";
            string o = Run(Ui.Dir, "--pads \"" + tmp + "\"", pad);
            Assert.Contains("(Xbox 360 name listed)", o);
            Assert.Contains(pad, o);
            Assert.Contains("would be renamed", o);
        }
        finally { Directory.Delete(tmp, true); }
    }

    [Fact]
    public void ApiReadsResultsAndErrors()
    {
        // Values of mixed types: Str gives bool and int as their ToString text and "" for a
        // missing key or a null dictionary, while Ok is false for result false, for no result key
        // and for null.
        Dictionary<string, object> d = new Dictionary<string, object> { { "result", false }, { "email", true }, { "n", 3 } };
        Assert.Equal("False", Api.Str(d, "result"));
        Assert.Equal("True", Api.Str(d, "email"));
        Assert.Equal("3", Api.Str(d, "n"));
        Assert.Equal("", Api.Str(d, "none"));
        Assert.Equal("", Api.Str(null, "none"));
        Assert.False(Api.Ok(d));
        Assert.False(Api.Ok(new Dictionary<string, object>()));
        Assert.False(Api.Ok(null));
        string url;
        using (Stand s = new Stand("--user alice:alice123:alice@mail.example"))
        {
            url = s.Url;
            Dictionary<string, object> ok = Api.Call("/launcher/login", new Dictionary<string, object> { { "username", "alice" }, { "password", "alice123" } }, url);
            Assert.True(Api.Ok(ok));
            Assert.Equal("True", Api.Str(ok, "email"));
            Dictionary<string, object> bad = Api.Call("/launcher/login", new Dictionary<string, object> { { "username", "alice" }, { "password", "nope" } }, url);
            Assert.False(Api.Ok(bad));
            Assert.Equal("Sai tên đăng nhập hoặc mật khẩu.", Api.Str(bad, "reason"));
            // 404: the JSON body still comes back
            Dictionary<string, object> missing = Api.Call("/launcher/nothing", null, url);
            Assert.False(Api.Ok(missing));
            Assert.Contains("/launcher/nothing", Api.Str(missing, "reason"));
        }
        // The Stand has been disposed, so no server answers and the call throws instead of
        // returning a body.
        Assert.ThrowsAny<WebException>(() => Api.Call("/launcher/status", null, url));
    }

    [Fact]
    public void SettingsRoundTripKeepsOtherWriters()
    {
        string tmp = TempDir();
        try
        {
            string path = Path.Combine(tmp, "launcher.ini");
            Settings a = new Settings(path);
            Assert.Equal("def", a.Get("username", "def"));
            a.Set("username", "alice");
            // A value ending in '=' must come back whole, not cut at its last '='.
            a.Set("password", "QUJD==");   // base64 ends in '='
            // A key set to null reads back as "" rather than the default passed to Get.
            a.Set("lang", null);
            a.Save();
            Settings b = new Settings(path);
            Assert.Equal("alice", b.Get("username", ""));
            Assert.Equal("QUJD==", b.Get("password", ""));
            Assert.Equal("", b.Get("lang", "vi"));
            // another writer adds a key and changes one b read but did not set
            File.AppendAllText(path, "gamedir=/games/x\n");
            File.WriteAllText(path, File.ReadAllText(path).Replace("username=alice", "username=bob"));
            b.Set("lang", "en");
            b.Save();
            Settings c = new Settings(path);
            Assert.Equal("en", c.Get("lang", ""));
            Assert.Equal("/games/x", c.Get("gamedir", ""));
            // b never set username, so its save keeps the other writer's bob instead of the alice
            // it loaded.
            Assert.Equal("bob", c.Get("username", ""));
            Assert.Equal("QUJD==", c.Get("password", ""));
        }
        finally { Directory.Delete(tmp, true); }
    }
}
