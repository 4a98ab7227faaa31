/*
 * Drives a real MainForm through the Ui helpers against a Stand server started with --user and
 * other options, then checks both the form's fields and the lines the server logs. A dialog the
 * form opens modally must have its Answer handler registered before the click or call that opens
 * it, because the handler runs inside that modal loop. A failure inside a handler is kept in fault
 * and rethrown by Check once the opening call returns. Some results are also checked through the
 * server's own answers (CanLogIn), not through the form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Log in, register, password, email, launcher update, news, log out.
public class AccountTests
{
    /// <summary>
    /// Set by a failing Answer handler and read by Check; xUnit makes a new test-class instance for
    /// each test, so one test's failure does not carry into another.
    /// </summary>
    Exception fault;

    // answers a modal dialog; a failure inside closes it so the test fails instead of hanging
    void Answer<T>(Action<T> act) where T : Form
    {
        // Closing the form ends its modal loop, so the call that opened it returns and the test
        // can reach Check instead of waiting forever.
        Ui.Answer<T>(f => { try { act(f); } catch (Exception ex) { fault = ex; f.Close(); } });
    }

    /// <summary>
    /// Wraps the handler's exception as the inner exception, so its own stack trace stays visible.
    /// </summary>
    void Check() { if (fault != null) throw new Exception("in dialog", fault); }

    static void LogIn(MainForm m, string name, string pw)
    {
        Ui.Get<Field>(m, "user").Box.Text = name;
        Ui.Get<Field>(m, "pass").Box.Text = pw;
        // Fills both fields first, since the play button reads them when clicked.
        Ui.Click(Ui.Get<PillButton>(m, "play"));
    }

    static bool CanLogIn(string name, string pw)
    {
        // Asks the server directly, without the form, so a changed password or new account is
        // shown to hold on the server side.
        return Api.Ok(Api.Call("/launcher/login", new Dictionary<string, object> { { "username", name }, { "password", pw } }, null));
    }

    /// <summary>
    /// First throws when no label has exactly this text, which fails the test at once.
    /// </summary>
    static Label Link(MainForm m, string text) { return Ui.All(m).OfType<Label>().First(l => l.Text == text); }

    static string Status(MainForm m) { return Ui.Get<Label>(m, "status").Text; }

    [Fact]
    public void LoginShowsGameView()
    {
        using (Stand s = new Stand("--user alice:alice123:alice@mail.example"))
        {
            MainForm m = Ui.Login(s, "alice", "alice123");
            Assert.Equal("alice", Ui.Get<Label>(m, "nameLbl").Text);
            Assert.False(Ui.Get<Field>(m, "user").Visible);
            s.Wait("login alice launcher v1.9.5");
            Ui.Close(m);
        }
    }

    // log-in refusals, and the rule that a server refusal for an old launcher asks for the update
    [Fact]
    public void LoginRefusals()
    {
        using (Stand s = new Stand("--user alice:alice123:alice@mail.example"))
        {
            MainForm m = Ui.Start(s);
            // An empty password is refused by the form itself: loggingIn is already false with no
            // wait, and no "login" line reaches the server log.
            LogIn(m, "alice", "");
            Assert.Equal("Nhập tên đăng nhập và mật khẩu.", Status(m));
            Assert.False(Ui.Get<bool>(m, "loggingIn"));
            LogIn(m, "alice", "wrong1");
            // A wrong password does go to the server, so this polls up to 20000 ms for the answer
            // before reading the status.
            Ui.Pump(() => !Ui.Get<bool>(m, "loggingIn"), 20000, "login answer");
            Assert.Equal("Sai tên đăng nhập hoặc mật khẩu.", Status(m));
            Assert.False(Ui.Get<bool>(m, "inGame"));
            Assert.DoesNotContain(s.Lines, l => l.StartsWith("login"));
            Ui.Close(m);
        }
        // The launcher under test reports v1.9.5 (see the log line in LoginShowsGameView), below
        // this minimum, so the server refuses the login and the form must offer the update.
        using (Stand s = new Stand("--user alice:alice123 --min-launcher v2.0.0"))
        {
            MainForm m = Ui.Start(s);
            string title = null;
            Answer<UpdateDialog>(d => { title = d.Text; Ui.Click(Ui.Button(d, "Đóng")); });
            LogIn(m, "alice", "alice123");
            // Stops when the dialog was answered or a handler failed, whichever comes first.
            Ui.Pump(() => title != null || fault != null, 20000, "launcher update dialog");
            Check();
            Assert.Equal("Cần cập nhật launcher", title);
            Assert.Equal("Chưa cập nhật launcher nên chưa vào game được.", Status(m));
            Assert.False(Ui.Get<bool>(m, "inGame"));
            Ui.Close(m);
        }
    }

    // the single-letter domain passes the server's check, so only the form's own check stops it
    [Fact]
    public void RegisterWithEmailedCode()
    {
        using (Stand s = new Stand(""))
        {
            MainForm m = Ui.Start(s);
            string bad = null;
            Answer<RegisterForm>(f =>
            {
                List<TextBox> b = Ui.Boxes(f);
                b[0].Text = "dave"; b[1].Text = "dave@mail.c";
                Ui.Click(Ui.Button(f, "Gửi mã"));
                // Read right after the first click, before the address is corrected, so it holds
                // the form's answer to the bad address.
                bad = Ui.Get<Label>(f, "msg").Text;
                b[1].Text = "dave@mail.example";
                Ui.Click(Ui.Button(f, "Gửi mã"));
                // s.Code gives the code the Stand issued for dave.
                b[2].Text = s.Code("dave");
                b[3].Text = b[4].Text = "dave123";
                Ui.Click(Ui.Button(f, "Tạo tài khoản"));
            });
            // Opens RegisterForm modally; the handler runs inside this call, so Check on the next
            // line sees its result.
            Ui.Click(Link(m, "Đăng ký"));
            Check();
            Assert.Equal("Email không hợp lệ.", bad);
            // Exactly one code was issued, which shows the bad address never reached the server.
            Assert.Single(s.Lines, l => l.StartsWith("code for"));
            Assert.StartsWith("Đã tạo tài khoản dave", Status(m));
            Assert.True(CanLogIn("dave", "dave123"));
            Ui.Close(m);
        }
    }

    // from the login link (alice), then from the account dialog (bob)
    [Fact]
    public void ChangePassword()
    {
        using (Stand s = new Stand("--user alice:alice123:alice@mail.example --user bob:bob123:bob@mail.example"))
        {
            MainForm m = Ui.Start(s);
            Answer<PasswordForm>(f =>
            {
                List<TextBox> b = Ui.Boxes(f);
                // Opened from the login link, the form asks for the user name and current
                // password, so the code and new password are boxes 2 to 4.
                b[0].Text = "alice"; b[1].Text = "alice123";
                Ui.Click(Ui.Button(f, "Gửi mã"));
                b[2].Text = s.Code("alice");
                b[3].Text = b[4].Text = "alice456";
                Ui.Click(Ui.Button(f, "Đổi mật khẩu"));
            });
            Ui.Click(Link(m, "Đổi mật khẩu"));
            Check();
            Assert.True(CanLogIn("alice", "alice456"));

            LogIn(m, "bob", "bob123");
            Ui.Pump(() => Ui.Get<bool>(m, "inGame"), 20000, "login of bob");
            // Two handlers: AccountForm's button opens PasswordForm inside its own modal loop, and
            // for a logged-in user that form has no name box, so every index is one lower than for
            // alice.
            Answer<AccountForm>(f => Ui.Click(Ui.Button(f, "Đổi mật khẩu")));
            Answer<PasswordForm>(f =>
            {
                List<TextBox> b = Ui.Boxes(f);
                b[0].Text = "bob123";
                Ui.Click(Ui.Button(f, "Gửi mã"));
                b[1].Text = s.Code("bob");
                b[2].Text = b[3].Text = "bob456";
                Ui.Click(Ui.Button(f, "Đổi mật khẩu"));
            });
            Ui.Call(m, "ShowAccount");
            Check();
            Assert.True(CanLogIn("bob", "bob456"));
            // The form keeps the new password for its later logins.
            Assert.Equal("bob456", Ui.Get<string>(m, "loginPw"));
            Ui.Close(m);
        }
    }

    [Fact]
    public void VerifyEmailAfterLogin()
    {
        // Environment variables are process-wide, so the finally block clears this one and later
        // tests do not see it.
        Environment.SetEnvironmentVariable("O3_TEST_EMAIL", "carol@mail.example");
        try
        {
            using (Stand s = new Stand("--user carol:carol123:carol@mail.example:unverified"))
            {
                // Registered before Login, because the email dialog opens during the login of the
                // unverified account.
                Answer<EmailForm>(f =>
                {
                    Ui.Click(Ui.Button(f, "Gửi mã"));
                    Ui.Boxes(f)[1].Text = s.Code("carol");
                    Ui.Click(Ui.Button(f, "Xác thực email"));
                });
                MainForm m = Ui.Login(s, "carol", "carol123");
                Check();
                Assert.True(Ui.Get<bool>(m, "mailOk"));
                s.Wait("email verified carol carol@mail.example");
                Ui.Close(m);
            }
        }
        finally { Environment.SetEnvironmentVariable("O3_TEST_EMAIL", null); }
    }

    // never Reload: it would replace the running exe
    [Fact]
    public void LauncherUpdateOfferedAtStart()
    {
        // v1.9.6 is newer than the launcher's v1.9.5, so the update dialog must come up at start,
        // before any login.
        using (Stand s = new Stand("--launcher v1.9.6:Launcher.exe.config"))
        {
            string title = null;
            Answer<UpdateDialog>(d => { title = d.Text; Ui.Click(Ui.Button(d, "Đóng")); });
            MainForm m = Ui.Start(s);
            Ui.Pump(() => title != null || fault != null, 20000, "launcher update dialog");
            Check();
            Assert.Equal("Cần cập nhật launcher", title);
            Assert.Equal("Chưa cập nhật launcher nên chưa vào game được.", Status(m));
            Ui.Close(m);
        }
    }

    [Fact]
    public void NewsBannerAndNoticesBell()
    {
        // Climbs from the test output folder to the shared stubs/news.json.
        using (Stand s = new Stand("--user alice:alice123 --news " + Path.Combine(Ui.Dir, "../../../../../stubs/news.json")))
        {
            MainForm m = Ui.Login(s, "alice", "alice123");
            Ui.Pump(() => Ui.Get<string[]>(m, "bannerInfo") != null, 20000, "news");
            NewsCard[] cards = Ui.Get<NewsCard[]>(m, "cards");
            Assert.Equal("Quà tân thủ cho HLV mới", cards[0].Title);
            Assert.Equal("Bản cập nhật Việt hóa", cards[3].Title);
            Assert.True(cards.All(c => c.Visible));
            Assert.Equal(new[] { "Quà tân thủ cho HLV mới", "Từ 16/11 đến hết 30/11" }, Ui.Get<string[]>(m, "bannerInfo").Take(2));
            BellChip bell = Ui.Get<BellChip>(m, "bell");
            // Three notices unseen before the bell is opened; opening it sets the count to 0 and
            // writes notices_seen=3 to the settings file.
            Assert.Equal(3, bell.Count);
            Ui.Click(bell);
            Assert.Contains(Application.OpenForms.OfType<NoticePanel>(), p => p.Visible);
            Assert.Equal(0, bell.Count);
            Assert.Contains("notices_seen=3", File.ReadAllLines(Program.SettingsFile(Ui.Dir)));
            Ui.Close(m);

            // A second form reads the same settings file, so the saved seen count must keep the
            // bell at 0 after logging in again.
            m = new MainForm(false);   // same launcher.ini
            m.Show();
            LogIn(m, "alice", "alice123");
            Ui.Pump(() => Ui.Get<string[]>(m, "bannerInfo") != null, 20000, "news again");
            Assert.Equal(0, Ui.Get<BellChip>(m, "bell").Count);
            Ui.Close(m);
        }
    }

    [Fact]
    public void LogoutReturnsToLogin()
    {
        using (Stand s = new Stand("--user alice:alice123"))
        {
            MainForm m = Ui.Login(s, "alice", "alice123");
            s.Wait("social login alice");
            // Waits until the social client holds a token, so the logout click has a social
            // session to end and the server can log its logout.
            Ui.Pump(() => !string.IsNullOrEmpty(Ui.Get<SocialClient>(m, "social").Token), 20000, "social token");
            // The logout IconButton is picked out by its Glyph.
            Ui.Click(Ui.All(m).OfType<IconButton>().First(b => Ui.Get<Glyph>(b, "glyph") == Glyph.Logout));
            Assert.True(Ui.Get<Field>(m, "user").Visible);
            Assert.False(Ui.Get<bool>(m, "inGame"));
            Assert.Null(Ui.Get<SocialClient>(m, "social"));
            s.Wait("social logout alice");
            Ui.Close(m);
        }
    }
}
