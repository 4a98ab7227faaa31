/*
 * Runs the launcher's game view end to end against a server process started per test through
 * Stand, and checks the helpers that view relies on: GameSync's manifest checks, resumable fetch
 * and pack planning, GraphicsIni, Gamepads and Updater. The UI tests log in through Ui.Login, call
 * private members by name and wait with W. They read results from the message line (Said), the big
 * button's text and the server's log lines. Several tests change process-wide state
 * (GameSync.Base, the O3_TEST_PAD variable, registry keys under the joystick OEM path) and put it
 * back in finally blocks, relying on the assembly running tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Install, patches and repair, play, Engine11, gear menu, and the rules they rest on.
public class GameTests
{
    /// <summary>
    /// Registry path, under the current user, of the per-device joystick entries; a pad ID is
    /// appended, and its OEMName value is what Gamepads.Fix rewrites and Restore puts back.
    /// </summary>
    const string Oem = @"System\CurrentControlSet\Control\MediaProperties\PrivateProperties\Joystick\OEM\";
    /// <summary>
    /// The controller name the tests expect Fix to write as OEMName when the game's button ini
    /// lists it as an alias.
    /// </summary>
    const string Xbox = "Controller (XBOX 360 For Windows)";

    // every text the game view's message line shows, in order
    static List<string> Said(MainForm m)
    {
        // Records only from this call on, so it must come before the action whose messages are
        // checked; the list grows while the UI is pumped, and said.Last() is the latest text. The
        // handler stays attached for the form's life.
        List<string> said = new List<string>();
        Label l = Ui.Get<Label>(m, "msgLbl");
        l.TextChanged += (s, e) => said.Add(l.Text);
        return said;
    }

    // waits for cond; a timeout tells the view's state and the server's output
    static void W(MainForm m, Stand s, Func<bool> cond, string what, int ms = 30000)
    {
        // Only TimeoutException is rewrapped; an exception thrown by cond passes through as is.
        // The 30 s default is above Pump's own 20 s default.
        try { Ui.Pump(cond, ms, what); }
        catch (TimeoutException) { throw new TimeoutException(what + ": '" + Ui.Get<Label>(m, "msgLbl").Text + "' [" + Btn(m) + "]\n" + string.Join("\n", s.Lines)); }
    }

    static string Btn(MainForm m) { return Ui.Get<PillButton>(m, "bigBtn").Text; }

    static string Copy(string from, string to)
    {
        // Mirrors every file under from into to, creating folders as needed, but empty folders are
        // not copied. The relative path is cut at from.Length + 1, so from must have no trailing
        // separator. File.Copy throws if a target exists, so to must be new. Returns to, so a copy
        // can be made and named in one expression.
        foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string t = Path.Combine(to, f.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(t));
            File.Copy(f, t);
        }
        return to;
    }

    /// <summary>
    /// Example: Ext(d, ".json") gives d/data/ui/external/LANGUAGESTRING_THA.json, the active file
    /// that tests compare with per-language copies such as ".vi.json" and ".en.json".
    /// </summary>
    static string Ext(string dir, string name) { return Path.Combine(dir, "data", "ui", "external", "LANGUAGESTRING_THA" + name); }

    static void Idle(MainForm m, Stand s)
    {
        // Both the check and the sync flags must be down, so a test doesn't read the big button or
        // touch files while the view is still working.
        W(m, s, () => !Ui.Get<bool>(m, "checking") && !Ui.Get<bool>(m, "syncing"), "idle game view");
    }

    [Fact]
    public void InstallStopResume()
    {
        // --make-game builds the served game under {tmp}/game; no game_dir is configured, so the
        // view starts with nothing installed.
        using (Stand s = new Stand("--game {tmp}/game --make-game 2100 --user alice:alice123"))
        {
            MainForm m = Ui.Login(s, "alice", "alice123");
            List<string> said = Said(m);
            string d = Directory.CreateDirectory(Path.Combine(s.Tmp, "inst")).FullName;
            // Installs into an empty folder; the download is stopped midway and later resumed into
            // the same folder.
            Ui.Call(m, "StartInstall", d);
            // Waits until the download has begun ("Đang cài đặt" in busy, which may be null before
            // then), so the stop below hits a running sync.
            W(m, s, () => Ui.Get<bool>(m, "syncing") && (Ui.Get<string>(m, "busy") ?? "").StartsWith("Đang cài đặt"), "download");
            // Armed before the click because the folder button opens this UpdateDialog modally;
            // the timer answers it from inside that dialog's loop by pressing "Dừng tải".
            Ui.Answer<UpdateDialog>(f => Ui.Click(Ui.Button(f, "Dừng tải")));
            Ui.Click(Ui.Get<PillButton>(m, "folderBtn")); // "Hủy" while syncing
            W(m, s, () => !Ui.Get<bool>(m, "syncing"), "stop");
            // After the stop the folder is kept as pendingInstall but not yet taken as gameDir,
            // the button offers to continue, and the shallow check still finds files missing.
            Assert.StartsWith("Đã dừng tải", said.Last());
            Assert.Equal(d, Ui.Get<string>(m, "pendingInstall"));
            Assert.Null(Ui.Get<string>(m, "gameDir"));
            Assert.Equal("Tiếp tục cài đặt", Btn(m));
            Assert.NotEmpty(GameSync.Missing(d, GameSync.Manifest(), false, null, null));

            // With an install pending, GameAction resumes it; the wait allows 60 s for the full
            // download.
            Ui.Call(m, "GameAction");
            W(m, s, () => said.Last().StartsWith("Đã cài xong Engine14") && !Ui.Get<bool>(m, "syncing"), "install", 60000);
            Assert.Equal(d, Ui.Get<string>(m, "gameDir"));
            Assert.Empty(GameSync.Missing(d, GameSync.Manifest(), true, null, null)); // every file as served
            s.Wait("install alice install done");
            // Once progress lines are filtered out, the server must log exactly start, cancel,
            // start, done for this user, in that order: one stopped run and one finished run.
            Assert.Equal(new[] { "start", "cancel", "start", "done" }, s.Lines.Select(l => Regex.Match(l, @"^install alice install (\w+)"))
                .Where(x => x.Success && x.Groups[1].Value != "progress").Select(x => x.Groups[1].Value));
            Ui.Close(m);
        }
    }

    [Fact]
    public void PatchesThenRepair()
    {
        // Patch sources get their own temp folder, deleted in finally; each pN folder holds one
        // data/patch/pN.txt containing "patch N".
        string p = Path.Combine(Path.GetTempPath(), "o3patch-" + Guid.NewGuid().ToString("N"));
        try
        {
            for (int i = 1; i <= 2; i++)
            {
                Directory.CreateDirectory(Path.Combine(p, "p" + i, "data", "patch"));
                File.WriteAllText(Path.Combine(p, "p" + i, "data", "patch", "p" + i + ".txt"), "patch " + i);
            }
            // Each --patch gives version:name:folder, so v1.1.0 and then v1.2.0 are offered on top
            // of the served game.
            using (Stand s = new Stand("--game {tmp}/game --make-game 30 --user alice:alice123 --patch v1.1.0:Một:" + p + "/p1 --patch v1.2.0:Hai:" + p + "/p2"))
            {
                // The player's folder starts as an exact copy of the served game, so only the
                // patches are outstanding.
                string game = Path.Combine(s.Tmp, "game"), d = Copy(game, Path.Combine(s.Tmp, "mine"));
                MainForm m = Ui.Login(s, "alice", "alice123", "game_dir=" + d);
                List<string> said = Said(m);
                // Only the patches are due, so the button offers an update with its size instead
                // of play.
                Assert.Equal("Cập nhật · 1 MB", Btn(m));
                Ui.Click(Ui.Get<PillButton>(m, "bigBtn"));
                W(m, s, () => said.Any(t => t.StartsWith("Đã cập nhật game lên")), "patches");
                // Both patches apply in one run: the final message names v1.2.0, the installed
                // version reads v1.2.0, and each patch's file is present with its content.
                Assert.Contains("Đã cập nhật game lên v1.2.0.", said);
                Assert.Equal("v1.2.0", Updater.GameVersion(d));
                Assert.Equal("patch 1", File.ReadAllText(Path.Combine(d, "data", "patch", "p1.txt")));
                Assert.Equal("patch 2", File.ReadAllText(Path.Combine(d, "data", "patch", "p2.txt")));
                // The deep check below starts from an idle view.
                Idle(m, s);

                // One file is deleted, and one keeps its size but has the low bit of its first
                // byte flipped, which only a content check can see.
                string gone = Path.Combine("data", "d", "00003.dat"), bad = Path.Combine("data", "d", "00007.dat");
                File.Delete(Path.Combine(d, gone));
                byte[] b = File.ReadAllBytes(Path.Combine(d, bad));
                b[0] ^= 1;
                File.WriteAllBytes(Path.Combine(d, bad), b);
                // BuildGearMenu returns a fresh menu that is never shown; its item is clicked in
                // code, and the strip is disposed at the end.
                ContextMenuStrip gear = (ContextMenuStrip)Ui.Call(m, "BuildGearMenu");
                gear.Items.Cast<ToolStripItem>().First(x => x.Text == "Kiểm tra và sửa file game").PerformClick();
                W(m, s, () => Btn(m).StartsWith("Sửa"), "deep check");
                // The deep check counts both damaged files, the deleted one and the flipped one.
                Assert.Equal("Sửa 2 file · 1 MB", Btn(m));
                Ui.Click(Ui.Get<PillButton>(m, "bigBtn"));
                W(m, s, () => said.Last() == "Đã cập nhật xong." && !Ui.Get<bool>(m, "syncing"), "repair");
                // Repair must restore both files byte for byte from the served tree.
                foreach (string f in new[] { gone, bad })
                    Assert.Equal(File.ReadAllBytes(Path.Combine(game, f)), File.ReadAllBytes(Path.Combine(d, f)));
                gear.Dispose();
                Ui.Close(m);
            }
        }
        finally { Directory.Delete(p, true); }
    }

    [Fact]
    public void PlayStartsGameAndReturns()
    {
        const string pad = "VID_045E&PID_028E";
        // Gamepads works on the key for this pad ID, as the check on Oem + pad below expects;
        // finally clears the variable and restores the registry.
        Environment.SetEnvironmentVariable("O3_TEST_PAD", pad);
        try
        {
            using (Stand s = new Stand("--game {tmp}/game --make-game 20 --user alice:alice123"))
            {
                // The game runs from a copy; fifazf.log in that folder appears once the game
                // starts and carries its command line, which the waits below read.
                string d = Copy(Path.Combine(s.Tmp, "game"), Path.Combine(s.Tmp, "mine")), log = Path.Combine(d, "fifazf.log");
                MainForm m = Ui.Login(s, "alice", "alice123", "game_dir=" + d);
                List<string> said = Said(m);
                Idle(m, s);
                Assert.Equal("Chơi Engine14", Btn(m));
                Ui.Click(Ui.Get<PillButton>(m, "bigBtn"));
                // The game counts as started when its log exists and the view's running flag is
                // set; the big button then says the game is running.
                W(m, s, () => File.Exists(log) && Ui.Get<bool>(m, "running"), "game start");
                Assert.Equal("Game đang chạy", Btn(m));
                string args = "";
                // The log is re-read until it holds __COMPAT_LAYER, and args keeps the last read
                // for the asserts.
                W(m, s, () => (args = File.ReadAllText(log)).Contains("__COMPAT_LAYER"), "fifazf.log");
                // The launch passes a 32-hex-digit token, and the Stand's own port as game server,
                // each followed by a space.
                Assert.Matches(@"token [0-9a-f]{32} ", args);
                Assert.Contains("gameserver 127.0.0.1:" + s.Port + " ", args);
                // Launching also leaves full screen on in graphics.ini, makes the active language
                // file a copy of the .vi.json one, and renames the pad to the expected controller
                // name.
                Assert.Contains("Fullscreen=1", File.ReadAllText(Path.Combine(d, "graphics.ini")));
                Assert.Equal(File.ReadAllBytes(Ext(d, ".vi.json")), File.ReadAllBytes(Ext(d, ".json")));
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Oem + pad))
                    Assert.Equal(Xbox, k.GetValue("OEMName"));

                // Ends the game by scanning the process table for a command line holding the
                // copy's fifazf.exe; errors are ignored because an entry can vanish or be
                // unreadable mid-scan.
                foreach (string pr in Directory.GetDirectories("/proc"))
                {
                    int pid;
                    if (!int.TryParse(Path.GetFileName(pr), out pid)) continue;
                    try { if (File.ReadAllText(Path.Combine(pr, "cmdline")).Contains(Path.Combine(d, "fifazf.exe"))) Process.GetProcessById(pid).Kill(); }
                    catch (Exception) { }
                }
                // The view notices the exit on its own, reports it and offers to play again.
                W(m, s, () => said.Last() == "Game đã thoát.", "game exit");
                Assert.Equal("Chơi Engine14", Btn(m));
                Ui.Close(m);
            }
        }
        finally
        {
            // Puts back the pad names the launch changed and drops the pad ID, so later tests see
            // neither.
            Gamepads.Restore();
            Environment.SetEnvironmentVariable("O3_TEST_PAD", null);
        }
    }

    [Fact]
    public void Engine11SoonForPlayerOpenForAdmin()
    {
        // One account is listed with --admins; no game is served.
        using (Stand s = new Stand("--admins boss --user alice:alice123 --user boss:boss123"))
        {
            MainForm m = Ui.Login(s, "alice", "alice123");
            GameIcon g11 = Ui.Get<GameIcon>(m, "g11");
            g11.Set("", Color.Empty); // blank the tile: the check's answer writes it again
            // Reruns the check directly for the player account, so the wait sees this call's
            // answer.
            Ui.Call(m, "CheckEngine11Async", "alice", "alice123");
            W(m, s, () => g11.Sub == "Coming soon", "Engine11 refused");
            s.Wait("login11 refused alice");
            Ui.Call(m, "Choose", "11");
            // For a player, Engine11 shows as coming soon and its button is disabled.
            Assert.Equal("Sắp ra mắt", Btn(m));
            Assert.False(Ui.Get<PillButton>(m, "bigBtn").Enabled);
            Ui.Close(m);

            // On the same server the admin account sees the tile as not installed, and the install
            // button is enabled.
            m = Ui.Login(s, "boss", "boss123");
            W(m, s, () => Ui.Get<GameIcon>(m, "g11").Sub == "Chưa cài đặt", "Engine11 open");
            Ui.Call(m, "Choose", "11");
            Assert.Equal("Cài đặt Engine11", Btn(m));
            Assert.True(Ui.Get<PillButton>(m, "bigBtn").Enabled);
            Ui.Close(m);
        }
    }

    [Fact]
    public void GearMenuLanguageAndFullscreen()
    {
        using (Stand s = new Stand("--game {tmp}/game --make-game 20 --user alice:alice123"))
        {
            // game is the served tree, and d is the player's install folder, compared against it
            // below.
            string game = Path.Combine(s.Tmp, "game"), d = Directory.CreateDirectory(Path.Combine(s.Tmp, "inst")).FullName;
            MainForm m = Ui.Login(s, "alice", "alice123");
            List<string> said = Said(m);
            Ui.Call(m, "StartInstall", d); // the game folder holds only what the server serves
            W(m, s, () => said.Any(t => t.StartsWith("Đã cài xong")) && !Ui.Get<bool>(m, "syncing"), "install");
            ContextMenuStrip gear = (ContextMenuStrip)Ui.Call(m, "BuildGearMenu");
            // Each row holds the menu label, the lang value saved in the settings file, and the
            // suffix of the served file that must become the active one: Thai uses the served
            // .json itself, English uses .en.json.
            foreach (string[] l in new[] { new[] { "ภาษาไทย", "th", ".json" }, new[] { "English", "en", ".en.json" } })
            {
                gear.Items.OfType<ToolStripMenuItem>().First(x => x.Text == "Ngôn ngữ trong game: " + l[0]).PerformClick();
                // Read back from the settings file on disk, so the choice must already be saved
                // when the click returns.
                Assert.Equal(l[1], new Settings(Program.SettingsFile(Ui.Dir)).Get("lang", ""));
                Assert.Equal(File.ReadAllBytes(Ext(game, l[2])), File.ReadAllBytes(Ext(d, ".json")));
            }
            gear.Items.Cast<ToolStripItem>().First(x => x.Text == "Kiểm tra cập nhật").PerformClick();
            Idle(m, s);
            Assert.Equal("Chơi Engine14", Btn(m)); // the language files written are not taken for an update

            // The full-screen switch sits in the menu's single hosted control, not in a menu item.
            Control host = gear.Items.OfType<ToolStripControlHost>().Single().Control;
            // Full screen starts on, so this click turns it off and saves 0.
            Ui.Click(Ui.All(host).OfType<CheckRow>().Single(c => c.Text == "Toàn màn hình"));
            Assert.Equal("0", new Settings(Program.SettingsFile(Ui.Dir)).Get("fullscreen", ""));
            // ScreenMode returns null on success and writes the off state and the given width into
            // graphics.ini.
            Assert.Null(Ui.Call(m, "ScreenMode", new Size(800, 600)));
            string gfx = File.ReadAllText(Path.Combine(d, "graphics.ini"));
            Assert.Contains("Fullscreen=0", gfx);
            Assert.Contains("Width=800", gfx);
            gear.Dispose();
            Ui.Close(m);
        }
    }

    [Fact]
    public void GameSyncChecksAndResumes()
    {
        // Only files are served; GameSync is called directly, without a form.
        using (Stand s = new Stand("--game {tmp}/game --make-game 20"))
        {
            // GameSync.Base is static, so this value stays for later tests in the process.
            GameSync.Base = s.Url + "/files/game/";
            string game = Path.Combine(s.Tmp, "game"), d = Copy(game, Path.Combine(s.Tmp, "mine"));
            List<GameSync.Item> man = GameSync.Manifest();
            // a and b are the manifest entries for two data files, and fa and fb are their paths
            // in the copy.
            GameSync.Item a = man.First(i => i.Path == "data/d/00001.dat"), b = man.First(i => i.Path == "data/d/00002.dat");
            string fa = Path.Combine(d, "data", "d", "00001.dat"), fb = Path.Combine(d, "data", "d", "00002.dat");
            byte[] server = File.ReadAllBytes(Path.Combine(game, "data", "d", "00001.dat"));
            Assert.Empty(GameSync.Missing(d, man, true, null, null));

            // same size, other bytes: only the deep check sees it; a missing file both do
            File.WriteAllBytes(fa, new byte[server.Length]);
            File.Delete(fb);
            // Missing returns entries in manifest order: the shallow check reports only the
            // deleted b, and the deep one reports both.
            Assert.Equal(new[] { b }, GameSync.Missing(d, man, false, null, null));
            Assert.Equal(new[] { a, b }, GameSync.Missing(d, man, true, null, null));

            // a .part is continued with Range: its first bytes are kept, not fetched again
            File.Delete(fa);
            File.WriteAllBytes(fa + ".part", Enumerable.Repeat((byte)'X', 100).ToArray());
            // An empty Md5 skips the hash check, so the 100 X bytes already in the .part are kept
            // and only the rest is requested; the progress callback is ignored.
            GameSync.Fetch(d, new List<GameSync.Item> { new GameSync.Item { Path = a.Path, Size = a.Size, Md5 = "" } }, (got, n) => { }, null);
            // Worked: the result is 100 X bytes followed by the server's bytes from offset 100,
            // and the .part is gone.
            Assert.Equal(Enumerable.Repeat((byte)'X', 100).Concat(server.Skip(100)), File.ReadAllBytes(fa));
            Assert.False(File.Exists(fa + ".part"));

            // with the MD5 the same wrong start is refused and the .part dropped; then a fresh fetch is right
            File.Delete(fa);
            File.WriteAllBytes(fa + ".part", Enumerable.Repeat((byte)'X', 100).ToArray());
            // With the real hash the joined file fails the check, so Fetch throws and neither the
            // file nor the .part remains; the next fetch starts from zero.
            Assert.ThrowsAny<Exception>(() => GameSync.Fetch(d, new List<GameSync.Item> { a }, (got, n) => { }, null));
            Assert.False(File.Exists(fa) || File.Exists(fa + ".part"));
            GameSync.Fetch(d, new List<GameSync.Item> { a, b }, (got, n) => { }, null);
            Assert.Empty(GameSync.Missing(d, man, true, null, null));
        }
    }

    [Fact]
    public void PlanPacksUsesHalfMissingPacks()
    {
        // All packs share one URL; only their file lists matter to the plan.
        Func<string[], GameSync.Pack> pack = f => new GameSync.Pack { Url = "p", Files = f.ToList() };
        List<GameSync.Pack> packs = new List<GameSync.Pack> { pack(new[] { "a", "b", "c", "d" }), pack(new[] { "e", "f", "g" }), pack(new[] { "h" }), pack(new string[0]) };
        List<GameSync.Item> todo = new[] { "a", "b", "e", "h", "x" }.Select(n => new GameSync.Item { Path = n }).ToList();
        List<GameSync.Pack> use;
        List<GameSync.Item> rest;
        GameSync.PlanPacks(todo, packs, out use, out rest);
        Assert.Equal(new[] { packs[0], packs[2] }, use);
        Assert.Equal(new[] { "e", "x" }, rest.Select(i => i.Path));
    }

    [Fact]
    public void GraphicsIniApply()
    {
        string d = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "o3gfx-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            string f = Path.Combine(d, "graphics.ini");
            // A missing file is created with a [Display] section, the three display values and the
            // engine's default Quality line; null means success.
            Assert.Null(GraphicsIni.Apply(f, false, new Size(800, 600), Engine.E14.GfxDefault));
            Assert.Equal(new[] { "[Display]", "Fullscreen=0", "Width=800", "Height=600", "Quality=3" }, File.ReadAllLines(f));

            // An existing file keeps its other keys. The full-screen key is matched despite its
            // case and spaces and rewritten as Fullscreen=1, Width and Height are appended, and no
            // Quality line is added.
            File.WriteAllLines(f, new[] { "[Display]", "Gamma=2", "fullscreen = 0" });
            Assert.Null(GraphicsIni.Apply(f, true, new Size(1920, 1080), Engine.E14.GfxDefault));
            Assert.Equal(new[] { "[Display]", "Gamma=2", "Fullscreen=1", "Width=1920", "Height=1080" }, File.ReadAllLines(f));

            // When the file can't be written, Apply returns a non-null result instead of throwing,
            // and the file keeps its old content.
            File.SetAttributes(f, FileAttributes.ReadOnly);
            Assert.NotNull(GraphicsIni.Apply(f, false, new Size(800, 600), Engine.E14.GfxDefault));
            Assert.Contains("Fullscreen=1", File.ReadAllLines(f));
            // Cleared so finally can delete the folder.
            File.SetAttributes(f, FileAttributes.Normal);
        }
        finally { Directory.Delete(d, true); }
    }

    [Fact]
    public void GamepadsFixAndRestore()
    {
        // A pad ID of the test's own, given through O3_TEST_PAD so Gamepads works on its own key;
        // the key and folder are removed in finally.
        const string pad = "VID_1234&PID_ABCD";
        string d = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "o3pad-" + Guid.NewGuid().ToString("N"))).FullName;
        string ini = Path.Combine(d, "buttonDataXenon.ini");
        Environment.SetEnvironmentVariable("O3_TEST_PAD", pad);
        try
        {
            // Seeds the pad's current name, which Fix may replace and Restore must bring back.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Oem + pad)) k.SetValue("OEMName", "Old Pad");
            Func<object> name = () => { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Oem + pad)) return k.GetValue("OEMName"); };
            // buttonDataXenon.ini in the game folder lists the aliases; with only another name
            // listed, Fix changes nothing and reports nothing.
            File.WriteAllText(ini, "AddAlias \"Wireless Gamepad\"\r\n");
            Assert.Empty(Gamepads.Fix(d));
            Assert.Equal("Old Pad", name());

            File.WriteAllText(ini, "AddAlias \"" + Xbox + "\"\r\n");
            // With the controller name listed, Fix renames the pad and returns the names it
            // replaced.
            Assert.Equal(new[] { "Old Pad" }, Gamepads.Fix(d));
            Assert.Equal(Xbox, name());
            Assert.Empty(Gamepads.Fix(d)); // now a known name
            Gamepads.Restore();
            Assert.Equal("Old Pad", name());
        }
        finally
        {
            Environment.SetEnvironmentVariable("O3_TEST_PAD", null);
            Registry.CurrentUser.DeleteSubKeyTree(Oem + pad, false);
            Directory.Delete(d, true);
        }
    }

    [Fact]
    public void UpdaterComparesVersionsByNumber()
    {
        // Runs once with v1.10.0 offered and once with the launcher's own version, each against
        // its own server.
        foreach (string v in new[] { "v1.10.0", Updater.Current })
            using (Stand s = new Stand("--launcher " + v + ":Server.exe"))
            {
                // With AutoLauncher off, Run returns false in both rounds; NewLauncher holds
                // v1.10.0, and stays null when the offered version equals Updater.Current.
                Updater u = new Updater(Ui.Dir, null, s.Url + "/files/update.json", null) { AutoLauncher = false };
                Assert.False(u.Run());
                Assert.Equal(v == Updater.Current ? null : v, u.NewLauncher);
            }
    }
}
