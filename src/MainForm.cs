/*
 * Runs the launcher's main borderless window. It holds two sets of controls, a login view and a
 * game view, and `inGame` decides which set is visible and how `OnPaint` draws the background.
 * Login checks the update manifest first, then calls the server. On success, `EnterGame` starts
 * the friend long-poll loop, the news timer and the game file check. Install, update, repair and
 * play are driven by the `syncing`/`checking`/`running` flags and by per-engine state that
 * `Choose` swaps. Worker threads return to the UI only through `Ui`. Social work is tagged with
 * `socialGen`, so results from a stopped session are dropped. Snapshot mode renders views from
 * sample data to PNG files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// All fields are read and written on the UI thread, except the ones marked volatile, which worker
/// threads also read or write. Every background thread posts its results back through `Ui`, which
/// calls `BeginInvoke`.
/// </summary>
class MainForm : Form
{
    /// <summary>
    /// `Drag` uses this pair together: it releases mouse capture, then sends a message to the
    /// form's own handle so the left-button press is handed on.
    /// </summary>
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, int w, int l);
    /// <summary>
    /// A Unicode overload that passes a string as the last argument. `Cue` uses it to send each
    /// text box its hint text.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);
    /// <summary>
    /// `FlashWin` calls this. It fills the struct below and sets `cbSize` to the struct's marshaled
    /// size before each call.
    /// </summary>
    [DllImport("user32.dll")] static extern bool FlashWindowEx(ref FLASHWINFO f);
    /// <summary>
    /// Sequential layout keeps the fields in declaration order, which is the order the native call
    /// reads them in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    /// <summary>
    /// `Side` is the fill of the right sidebar, `SideLine` its divider colour, and `Strip` the
    /// narrow game-icon column. Labels placed there use the same colour as `BackColor`, so they
    /// blend with the areas `PaintGame` fills.
    /// </summary>
    static readonly Color Side = Color.FromArgb(6, 15, 10);
    static readonly Color SideLine = Color.FromArgb(26, 34, 29);
    static readonly Color Strip = Color.FromArgb(4, 11, 7);

    internal const string HomeUrl = "https://launcher-home.example";
    internal const string ForumUrl = "https://chat.example/launcher-group";
    internal const string NewsUrl = "https://launcher-home.example/files/news.json";
    /// <summary>
    /// `W`×`H` is the client size. `X` is the left edge of the login fields. `FX` is the divider
    /// between the game strip and the friend list. `Gm` is the margin `OpenChat` keeps from the
    /// main window's right edge.
    /// </summary>
    const int W = 1024, H = 656, PanelX = 664, X = 692, Gm = 12, DetailW = 346, Gap = 16, ListW = 320;
    /// <summary>
    /// `SideX` is where the sidebar starts and `HeroH` is the height of the hero art. `Choose` and
    /// `FetchNewsAsync` repaint only `0..SideX` × `0..HeroH`. `BarY` is the line above the bottom
    /// buttons, and `ListY` is the friend list's top.
    /// </summary>
    const int PanelH = 632, SideX = 724, BarY = 571, HeroH = 268, StripW = 60, FX = 784, ListY = 168, FullX = 4;
    /// <summary>
    /// Shown when an update or patch would rewrite files while the game process is still open.
    /// </summary>
    const string CloseGameFirst = "Game đang mở: tắt game (fifazf) trước rồi bấm Cập nhật lại.";
    const string RequestNote = "Tin nhắn chờ: trả lời để chuyển vào Gần đây.";

    /// <summary>
    /// The launcher's own folder. It is used for the settings file, the updater, the shortcut's
    /// working directory and the `FindGameDir` fallback.
    /// </summary>
    readonly string dir;
    /// <summary>
    /// Persistent key/value settings. A `Set` has no lasting effect until `Save` is called, so
    /// every change in this class is followed by `Save`, except in `SnapshotGear`.
    /// </summary>
    readonly Settings ini;
    /// <summary>
    /// The engine shown now. `Choose` writes this engine's `gameDir` and pending lists back into it
    /// before switching, so each engine keeps its own state.
    /// </summary>
    Engine cur = Engine.E14;
    /// <summary>
    /// Set only by `CheckEngine11Async` (and by snapshot). While it is false, engine 11 shows
    /// "coming soon", `GameAction` ignores clicks and `Say` does not overwrite the visible message.
    /// </summary>
    bool e11Allowed;
    readonly string serverAddr;
    readonly bool snapshot;
    Field user, pass;
    CheckRow remember;
    PillButton play;
    Label status, langBtn;
    /// <summary>
    /// Every control created through `AddL` lands in `loginView`, and every control created through
    /// `G` in `gameView`. `EnterGame` and `Logout` flip the visibility of whole lists, which is how
    /// the window switches screens.
    /// </summary>
    readonly List<Control> loginView = new List<Control>();
    /// <summary>
    /// Stops `DoLogin` from starting a second attempt while one is in flight, for example when
    /// Enter and a click arrive together.
    /// </summary>
    bool loggingIn;
    readonly List<Control> gameView = new List<Control>();
    GameIcon g11, g14;
    FriendList flist;
    SearchBox fsearch;
    SocialClient social;
    /// <summary>
    /// Generation counter for the friend connection. `StartSocial` and `StopSocial` increment it. A
    /// loop or callback that captured an older value sees the mismatch and drops its result. It is
    /// volatile because `SocialLoop` reads it on its own thread.
    /// </summary>
    volatile int socialGen;
    /// <summary>
    /// Signalled by `StopSocial`, so a `SocialLoop` sleeping in a retry wait wakes at once instead
    /// of after its timeout.
    /// </summary>
    System.Threading.ManualResetEvent socialStop;
    SocialData sdata;
    /// <summary>
    /// True once a state snapshot or an event batch has arrived. `SetSelfStatus` shows
    /// online/in-game only while it holds.
    /// </summary>
    bool socialUp;
    /// <summary>
    /// At most one chat window per peer name. `OpenChat` reuses an entry and `ChatClosed` removes
    /// it.
    /// </summary>
    readonly Dictionary<string, ChatForm> chats = new Dictionary<string, ChatForm>();
    /// <summary>
    /// Recent friend events, replayed over a full state snapshot when it arrives, so events that
    /// came in while the snapshot was in flight are not lost. `OnSocialEvents` trims the list.
    /// </summary>
    readonly List<Dictionary<string, object>> recentEvents = new List<Dictionary<string, object>>();
    Toast toast;
    /// <summary>
    /// Both values are read by `Heartbeat` on pool threads, so they are volatile.
    /// `GameRunningChanged` sets them.
    /// </summary>
    volatile string socialStatus = "online";
    volatile string socialGame = "";
    int noticeEvents;
    Label nameLbl, onlineLbl, msgLbl, stateLbl, detailLbl;
    readonly NewsCard[] cards = new NewsCard[4];
    PillButton bigBtn, homeBtn, forumBtn, folderBtn;
    IconButton gearBtn;
    ContextMenuStrip gearMenu;
    bool inGame;
    /// <summary>
    /// Fraction 0..1 for the big button's progress bar, parsed in `Progress`. -1 means no bar, and
    /// `UpdateGameUi` resets it to -1 once syncing ends.
    /// </summary>
    float progress = -1f;
    string speed = "";
    /// <summary>
    /// "14" or "11". It names the engine whose state `cur` holds after `Choose`.
    /// </summary>
    string selected = "14";
    string account = "";
    /// <summary>
    /// Returned by the login reply and passed to `InstallReport` with the account name.
    /// </summary>
    string ikey = "";
    /// <summary>
    /// `mailKnown` stays false until a login reply carries an email field. `mailOk` is false only
    /// when that field is "False". The badge is hidden while `mailKnown` is false.
    /// </summary>
    bool mailKnown;
    bool mailOk = true;
    string mailAddr = "";
    /// <summary>
    /// The password from the last successful login. It feeds the friend client, the engine 11 probe
    /// and the email dialog, and `Logout` clears it.
    /// </summary>
    string loginPw = "";
    MailBadge badge;
    readonly ToolTip badgeTip = new ToolTip();
    string gameDir;
    /// <summary>
    /// Work flags. `UpdateGameUi` tests `running`, then `syncing`, then `checking`, so the first
    /// one set decides the button. `Choose`, `GameAction` and `Logout` refuse to act while any
    /// relevant flag is set.
    /// </summary>
    bool syncing, checking, running;
    /// <summary>
    /// Replaces the big button's label while syncing or checking. Null means the default busy text.
    /// </summary>
    string busy;
    /// <summary>
    /// Read from worker threads through `Stop()`, so both are volatile. `closing` also stops `Ui`
    /// from posting.
    /// </summary>
    volatile bool closing, cancelReq;
    /// <summary>
    /// Files found missing by the last `CheckGameAsync`. `pendingDeep` records whether that was a
    /// deep check, which turns the button label into "fix N files". `pendingInstall` holds the
    /// folder of an interrupted install so it can resume.
    /// </summary>
    List<GameSync.Item> pending;
    bool pendingDeep;
    string pendingInstall;
    /// <summary>
    /// The last successful updater run. Its `Pending` patch list takes priority over the file list
    /// for engine 14, and its `All` list feeds the fallback news cards.
    /// </summary>
    Updater upd;
    string lang;
    Image photo;
    List<string[]> news = new List<string[]>();
    List<string[]> notices = new List<string[]>();
    BellChip bell;
    /// <summary>
    /// Title, time and url from the news feed's banner. `PaintGame` shows the first two under the
    /// ENGINE heading.
    /// </summary>
    string[] bannerInfo;
    Image avatarImg;
    Timer newsTimer;
    /// <summary>
    /// Cursor of the last applied state snapshot. `ApplySocialState` ignores any snapshot whose
    /// cursor is lower, so a slow reply cannot overwrite a newer one. -1 accepts the first.
    /// </summary>
    long stateCursor = -1;

    /// <summary>
    /// Passed to `GameSync` as its cancel check, so either closing the window or the user's Cancel
    /// ends a scan or download.
    /// </summary>
    bool Stop() { return closing || cancelReq; }

    /// <summary>
    /// Read on every use, so editing the `update` key takes effect on the next check.
    /// </summary>
    string ManifestUrl { get { return ini.Get("update", "https://launcher-home.example/files/update.json"); } }

    public MainForm(bool snapshot)
    {
        dir = AppDomain.CurrentDomain.BaseDirectory;
        ini = new Settings(Program.SettingsFile(dir));
        string serverAddr = ini.Get("server", "");
        string addr11 = ini.Get("server11", "");
        if (serverAddr != "") { Engine.E14.GameAddr = serverAddr; Engine.E14.Api = Api.Base = "http://" + serverAddr; }
        if (addr11 != "") { Engine.E11.GameAddr = addr11; Engine.E11.Api = "http://" + addr11; Engine.E11.Files = "http://" + addr11 + "/files/"; }
        // Keeps the effective game address: the override when one is set, otherwise `Engine`'s own
        // value.
        this.serverAddr = Engine.E14.GameAddr;
        Engine.E14.Files = ini.Get("files", Engine.E14.Files);
        // `GameSync` reads its file root from this static field. `Choose` resets it on every
        // engine switch, so scans hit the right engine's files.
        GameSync.Base = Engine.E14.Files;
        lang = ini.Get("lang", "vi");
        // The background photo is optional. When the resource is missing, `photo` stays null and
        // both paint paths skip the image.
        try { photo = Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("bg.jpg")); }
        catch (Exception) { }
        Text = "O3 Memories Community"; FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(W, H); DoubleBuffered = true;
        BackColor = Theme.Bg; ForeColor = Theme.Fg; Font = Theme.F(400, 14);
        try
        {
            Stream ico = Assembly.GetExecutingAssembly().GetManifestResourceStream("o3.ico");
            // Uses the embedded icon when present, otherwise the icon associated with the
            // executable. The resource stream is disposed in both cases.
            try { Icon = ico != null ? new Icon(ico) : Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            finally { if (ico != null) ico.Dispose(); }
        }
        catch (Exception) { }
        this.snapshot = snapshot;
        MouseDown += Drag;
        // Shows the hand cursor over the avatar in the game view. It only switches between `Hand`
        // and `Default`, so a wait cursor set elsewhere is not replaced.
        MouseMove += (s, e) =>
        {
            Cursor hover = (inGame && AvatarRect.Contains(e.Location)) ? Cursors.Hand : Cursors.Default;
            if (Cursor != hover && (Cursor == Cursors.Hand || Cursor == Cursors.Default)) Cursor = hover;
        };
        // Both views are built up front. `G` hides every game-view control, so only the login view
        // shows at start.
        BuildLogin();
        BuildGameView();
        // Engine 14's folder is found here. Engine 11's comes only from its own ini key, and only
        // if `IsGame` accepts it, otherwise it stays null.
        gameDir = FindGameDir();
        string savedServer = ini.Get(Engine.E11.IniKey, "");
        Engine.E11.GameDir = Engine.E11.IsGame(savedServer) ? savedServer : null;
        // `closing` is set first so worker threads stop posting to the form. `StopSocial(true)`
        // then waits up to 2 seconds for the logout call.
        FormClosing += (s, e) => { closing = true; StopSocial(true); };
        // Bánh xe chuột phải tác động lên control dưới con trỏ (trình duyệt/Windows), không phải control đang focus
        Application.AddMessageFilter(new WheelToHover());
        // Startup network work waits for `Shown`, so the window appears before any request. A
        // self-test run replaces the normal startup entirely.
        if (!snapshot)
        {
            Shown += (s, e) =>
            {
                if (SelfTest != null) { RunSelfTest(); return; }
                if (!Program.TestMode) EnsureDesktopShortcut();
                CheckServerAsync();
                StartupCheck();
                (user.Box.Text == "" ? user.Box : pass.Box).Focus();
            };
        }
        else
        {
            // Snapshot mode draws a fixed server pill and makes no network call.
            pill = "Online · 798/800 HLV"; pillDot = Theme.Green; players = "798";
        }
    }

    void BuildLogin()
    {
        langBtn = TopButton(lang.ToUpper(), new Point(882, 10), 44);
        langBtn.Font = Theme.F(700, 13);
        langBtn.Click += (s, e) =>
        {
            // Cycles vi → en → th → vi. This only changes the field and the button. `DoLogin`
            // saves the choice on success, and the gear menu applies it to game files.
            lang = lang == "vi" ? "en" : (lang == "en" ? "th" : "vi");
            langBtn.Text = lang.ToUpper();
        };
        Label mn = TopButton("─", new Point(926, 10), 44); mn.Click += (s, e) => WindowState = FormWindowState.Minimized;
        Label x = TopButton("✕", new Point(970, 10), 44); x.Click += (s, e) => Close();

        AddL(new Label { Text = "Đăng nhập", Font = Theme.F(700, 26), ForeColor = Theme.Fg, AutoSize = false,
            Size = new Size(296, 40), Location = new Point(690, 137), BackColor = Color.Transparent });
        AddL(new Label { Text = "Dùng tài khoản O3 Memories Community của bạn", Font = Theme.F(400, 14),
            ForeColor = Theme.Muted, Location = new Point(691, 180), Size = new Size(290, 44), BackColor = Color.Transparent });

        user = new Field("Tên đăng nhập", false) { Location = new Point(X, 233) };
        user.Box.Text = ini.Get("username", "");
        pass = new Field("Mật khẩu", true) { Location = new Point(X, 311) };
        // The saved password is stored encrypted for the current Windows user. `Unprotect` returns
        // "" on any failure, so unreadable data just leaves the box empty.
        pass.Box.Text = Unprotect(ini.Get("password", ""));
        AddL(user); AddL(pass);
        Cue(user.Box, "Nhập tên đăng nhập"); Cue(pass.Box, "Nhập mật khẩu");

        // Checked when a password was saved, and also on a first run when there is no saved
        // username either.
        remember = new CheckRow("Ghi nhớ mật khẩu") { Checked = ini.Get("password", "") != "" || ini.Get("username", "") == "",
            Location = new Point(X, 390) };
        Label fgot = Link("Quên mật khẩu?", new Point(0, 397));
        // Right-aligns the link to x=976, then narrows the remember row so its clickable area
        // stops 8 px before the link.
        fgot.Left = 976 - fgot.PreferredWidth;
        remember.Width = Math.Min(remember.Width, fgot.Left - X - 8);
        fgot.BringToFront();
        fgot.Click += (s, e) => UpdateDialog.Ask(this, "Quên mật khẩu",
            "Tính năng lấy lại mật khẩu qua email sắp ra mắt. Trong lúc chờ, nhắn quản trị viên trong nhóm cộng đồng để được hỗ trợ.",
            "Đã hiểu", Glyph.None);
        AddL(remember);

        play = new PillButton("Đăng nhập") { Location = new Point(X, 432), Size = new Size(284, 54), Font = Theme.F(700, 17) };
        play.Click += (s, e) => DoLogin();
        AddL(play);

        user.Box.KeyDown += OnEnterKey; pass.Box.KeyDown += OnEnterKey;

        status = new Label { Text = "●  Nhấn Đăng nhập để vào game", ForeColor = Theme.Dim,
            Location = new Point(X, 496), Size = new Size(284, StripW), TextAlign = ContentAlignment.TopCenter,
            BackColor = Color.Transparent, Font = Theme.F(400, 13) };
        AddL(status);

        Label reg = Link("Đăng ký", new Point(X, 612));
        reg.Click += (s, e) =>
        {
            // `signupFull` is set by `CheckServerAsync` once the account count reaches the cap.
            // While it is set, the register link shows the reason instead of the form.
            if (signupFull != null) UpdateDialog.Ask(this, "Tạm ngừng đăng ký", signupFull, "Đã hiểu", Glyph.None);
            else new RegisterForm(this).ShowDialog(this);
        };
        AddL(new Label { Text = "·", ForeColor = Theme.Faint, AutoSize = true,
            Location = new Point(746, 612), BackColor = Color.Transparent, Font = Theme.F(400, 13) });
        Label fg = Link("Đổi mật khẩu", new Point(758, 612));
        fg.Click += (s, e) => new PasswordForm(this, null).ShowDialog(this);
        Label ver = new Label { Text = "v1.9.5", ForeColor = Theme.Faint, AutoSize = true, BackColor = Color.Transparent, Font = Theme.F(400, 12) };
        // Right-aligns the version text to x=976. The refresh button is placed 4 px to its left.
        ver.Location = new Point(976 - ver.PreferredWidth, 613);
        AddL(ver);
        IconButton refresh = new IconButton(Glyph.Refresh, Theme.Bg) { Location = new Point(ver.Left - 4 - 36, 603), Size = new Size(36, 36) };
        // A manual check reports both errors and "already latest". The startup check stays silent
        // unless a new launcher exists.
        refresh.Click += (s, e) => StartupCheck(true);
        AddL(refresh);
        ToolTip reftip = new ToolTip();
        reftip.SetToolTip(refresh, "Kiểm tra cập nhật launcher");
    }

    void AddL(Control c) { Controls.Add(c); loginView.Add(c); }

    /// <summary>
    /// The text can only be sent once the box has a window handle, so it is attached to
    /// `HandleCreated` rather than sent at once.
    /// </summary>
    static void Cue(TextBox t, string text)
    {
        t.HandleCreated += (s, e) => SendMessage(t.Handle, 0x1501, IntPtr.Zero, text);
    }

    void OnEnterKey(object s, KeyEventArgs e)
    {
        // Suppressing the key press keeps Enter from reaching the text box. Login then starts as
        // if the button had been clicked.
        if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DoLogin(); }
    }

    /// <summary>
    /// Only the left button counts. In the game view, a press on the avatar opens the account
    /// dialog and does not start a drag.
    /// </summary>
    void Drag(object s, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        if (inGame && AvatarRect.Contains(e.Location)) { ShowAccount(); return; }
        ReleaseCapture(); SendMessage(Handle, 0x00A1, 0x0002, 0);
    }

    /// <summary>
    /// Builds a flat label-button for the login title bar. Hover swaps the text and background
    /// colours, and the label joins the login view.
    /// </summary>
    Label TopButton(string text, Point p, int w)
    {
        Label l = new Label
        {
            Text = text, ForeColor = Theme.Muted, Font = Theme.F(400, 14), Size = new Size(w, 36), Location = p,
            TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand, BackColor = Color.Transparent
        };
        l.MouseEnter += (s, e) => { l.ForeColor = Color.White; l.BackColor = Color.FromArgb(28, 40, 33); };
        l.MouseLeave += (s, e) => { l.ForeColor = Theme.Muted; l.BackColor = Color.Transparent; };
        AddL(l);
        return l;
    }

    Label Link(string text, Point p)
    {
        Label l = new Label
        {
            Text = text, ForeColor = Theme.Body, AutoSize = true, Location = p, Cursor = Cursors.Hand,
            BackColor = Color.Transparent, Font = Theme.F(400, 13)
        };
        l.MouseEnter += (s, e) => l.ForeColor = Theme.Accent;
        l.MouseLeave += (s, e) => l.ForeColor = Theme.Body;
        AddL(l);
        return l;
    }

    /// <summary>
    /// Adds the control hidden and records it in `gameView`. It returns the same instance, so
    /// creation, registration and field assignment fit on one line.
    /// </summary>
    T G<T>(T c) where T : Control { c.Visible = false; Controls.Add(c); gameView.Add(c); return c; }

    void BuildGameView()
    {
        IconButton mn = G(new IconButton(Glyph.Min, Side) { Location = new Point(938, 8) });
        mn.Click += (s, e) => WindowState = FormWindowState.Minimized;
        IconButton x = G(new IconButton(Glyph.Close, Side) { Location = new Point(978, 8) });
        x.Click += (s, e) => Close();

        nameLbl = G(new Label { Font = Theme.F(700, 16), ForeColor = Theme.Fg, AutoSize = true, Location = new Point(854, 63), BackColor = Side });
        onlineLbl = G(new Label { Text = "●  Trực tuyến", Font = Theme.F(500, 12), ForeColor = Theme.Accent, AutoSize = true, Location = new Point(854, 89), BackColor = Side });
        // tên + huy hiệu xác thực email
        badge = G(new MailBadge(Side));
        badge.Click += (s, e) => ShowAccount();
        nameLbl.Cursor = Cursors.Hand;
        nameLbl.Click += (s, e) => ShowAccount();

        // Both icons go through `Choose`. `g11` starts dimmed with "Coming soon" until
        // `CheckEngine11Async` learns whether this account may use engine 11.
        g14 = G(new GameIcon("14", "Engine14", Strip) { Location = new Point(SideX, 62) });
        g11 = G(new GameIcon("11", "Engine11", Strip) { Location = new Point(SideX, 124), Dim = true });
        g11.Set("Coming soon", Theme.Dim);
        g11.Click += (s, e) => Choose("11");
        g14.Click += (s, e) => Choose("14");

        fsearch = G(new SearchBox(Side) { Location = new Point(794, 122), Size = new Size(220, 36) });
        // Search and friend-list events go straight to the social methods. `this` is the owner, so
        // confirmation dialogs centre on the main window.
        fsearch.Search += SearchFriends;
        flist = G(new FriendList { Location = new Point(FX, ListY), Size = new Size(240, 432) });
        flist.Open += OpenChat;
        flist.Act += (a, n) => SocialAct(a, n, this);
        flist.Menu += (n, p) => PeerMenu(n, p, this);

        // Kept in `gearBtn` so `SnapshotGear` can place the rendered menu above it.
        IconButton gear = gearBtn = G(new IconButton(Glyph.Gear, Side) { Location = new Point(736, 608), Size = new Size(40, 40) });
        gear.Click += (s, e) => GearMenu(gear);
        IconButton logout = G(new IconButton(Glyph.Logout, Side) { Location = new Point(778, 608), Size = new Size(40, 40) });
        logout.Click += (s, e) => Logout();
        ToolTip tip = new ToolTip();
        tip.SetToolTip(gear, "Cài đặt"); tip.SetToolTip(logout, "Đăng xuất");
        Label ver = G(new Label { Text = "Launcher v1.9.5", ForeColor = Theme.Faint, AutoSize = true, BackColor = Side,
            Font = Theme.F(400, 12) });
        ver.Location = new Point(1012 - ver.PreferredWidth, 620);

        bell = G(new BellChip { Location = new Point(H, 21) });
        bell.Click += (s, e) => ShowNotices();
        new ToolTip().SetToolTip(bell, "Thông báo");
        Label all = G(new Label
        {
            Text = "Xem tất cả  ›", ForeColor = Theme.Body, AutoSize = true, BackColor = Theme.Bg,
            Font = Theme.F(400, 13), Cursor = Cursors.Hand
        });
        // Right-aligns "see all" to x=700, the right edge of the news grid.
        all.Location = new Point(700 - all.PreferredWidth, 278);
        all.Click += (s, e) => Open(HomeUrl + "/#cap-nhat");
        all.MouseEnter += (s, e) => all.ForeColor = Theme.Accent;
        all.MouseLeave += (s, e) => all.ForeColor = Theme.Body;
        // 2×2 news grid with cards 331×92 and a 10 px gap. For example, card 3 sits at x =
        // 28+331+10 = 369 and y = 312+92+10 = 414.
        const int nw = 331, nh = 92, ng = 10;
        for (int i = 0; i < 4; i++)
        {
            // A copy of `i`. A `for` loop variable is shared by every lambda, so without the copy
            // every card would open the url of index 4.
            int j = i;
            cards[i] = G(new NewsCard
            {
                Location = new Point((i % 2 == 0 ? 28 : 28 + nw + ng), i < 2 ? 312 : 312 + nh + ng),
                Size = new Size(nw, nh)
            });
            cards[i].Click += (s, e) => { if (cards[j].Url != "") Open(cards[j].Url); };
        }
        msgLbl = G(new Label { Location = new Point(28, 516), Size = new Size(672, 48),
            ForeColor = Theme.Dim, BackColor = Theme.Bg, Font = Theme.F(400, 12), AutoEllipsis = true });

        // A running x position that `SmallBtn` advances. Three ghost buttons go left to right, and
        // the big button takes what is left up to x=700.
        int bx = 28;
        homeBtn = G(SmallBtn("Trang chủ", ref bx));
        homeBtn.Click += (s, e) => Open(HomeUrl);
        forumBtn = G(SmallBtn("Diễn đàn", ref bx));
        forumBtn.Click += (s, e) => Open(ForumUrl);
        folderBtn = G(SmallBtn("Thư mục", ref bx));
        // While syncing, this button is the Cancel button. `UpdateGameUi` swaps its label between
        // "Hủy" and "Thư mục".
        folderBtn.Click += (s, e) => { if (syncing) CancelSync(); else FolderMenu(folderBtn); };

        // These two labels are never added to `Controls`. Only `UpdateGameUi` writes them, and
        // only the self-test report reads them.
        stateLbl = new Label();
        detailLbl = new Label();
        bigBtn = G(new PillButton("") { Location = new Point(bx + 4, 588), Size = new Size(700 - bx - 4, 48),
            BackColor = Theme.Bg, Font = Theme.F(700, 16) });
        bigBtn.Click += (s, e) => GameAction();
    }

    /// <summary>
    /// Width is the measured text plus 36 px padding, and x moves by the width plus a 10 px gap.
    /// For example, text measuring 60 px gives w=96, and the next button starts 106 px further
    /// right.
    /// </summary>
    PillButton SmallBtn(string text, ref int x)
    {
        Font f = Theme.F(500, 14);
        int w = TextRenderer.MeasureText(text, f, Size.Empty, TextFormatFlags.NoPadding).Width + 36;
        PillButton b = new PillButton(text) { Style = BtnStyle.Ghost, Location = new Point(x, 588), Size = new Size(w, 48), BackColor = Theme.Bg, Font = f };
        x += w + 10;
        return b;
    }

    void PaintGame(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.Clear(Theme.Bg);

        // hero art: cover-scale into 724x268, center y 40%
        if (photo != null)
        {
            g.SetClip(new Rectangle(0, 0, SideX, HeroH));
            // Cover scaling: the larger ratio fills the 724×268 box with no gaps. For a 1920×1080
            // photo, s = max(0.377, 0.248) = 0.377, giving 724×407. The image is then shifted up
            // by 0.4×139 ≈ 56 px.
            float s = Math.Max((float)SideX / photo.Width, (float)HeroH / photo.Height);
            float w = photo.Width * s, h = photo.Height * s;
            g.DrawImage(photo, (SideX - w) / 2f, (HeroH - h) * 0.4f, w, h);
            g.ResetClip();
        }
        // overlay: dark on the left, fading to the right
        using (LinearGradientBrush scr = new LinearGradientBrush(new Rectangle(0, 0, SideX, HeroH), Color.Black, Color.Black, 0f))
        {
            ColorBlend cb = new ColorBlend();
            cb.Colors = new[] { Color.FromArgb(235, Theme.Bg), Color.FromArgb(140, Theme.Bg), Color.FromArgb(38, Theme.Bg) };
            cb.Positions = new[] { 0f, 0.5f, 1f };
            scr.InterpolationColors = cb;
            g.FillRectangle(scr, 0, 0, SideX, HeroH);
        }
        // vertical fade over the 269px band: light at top, clear at 35%, solid bg at the bottom
        using (LinearGradientBrush fade = new LinearGradientBrush(new Rectangle(0, 0, SideX, 269), Color.Black, Color.Black, 90))
        {
            ColorBlend cb3 = new ColorBlend();
            cb3.Colors = new[] { Color.FromArgb(77, Theme.Bg), Color.FromArgb(0, Theme.Bg), Theme.Bg };
            cb3.Positions = new[] { 0f, 0.35f, 1f };
            fade.InterpolationColors = cb3;
            g.FillRectangle(fade, 0, 0, SideX, 269);
        }

        // The font is created here because `DrawPill` disposes the font it receives.
        DrawPill(g, 28, 26, 30, Theme.F(700, 13), 8);

        // ENGINE[NN]: bold 52px, tight tracking, left edge at x=28
        GraphicsPath gp = new GraphicsPath();
        try
        {
            StringFormat sf = StringFormat.GenericTypographic;
            float tx = 0;
            using (Font bf = Theme.F(800, 52))
            {
                string num = "ENGINE" + selected;
                for (int i = 0; i < num.Length; i++)
                {
                    char ch = num[i];
                    gp.AddString(ch.ToString(), bf.FontFamily, (int)bf.Style, 52, new PointF(tx, 0), sf);
                    tx += g.MeasureString(ch.ToString(), bf, PointF.Empty, sf).Width - 1.5f;
                }
            }
            // The path's ink bounds are moved so the visible glyphs start exactly at (28,148),
            // whatever the font's side bearings are.
            RectangleF bb = gp.GetBounds();
            using (Matrix m = new Matrix())
            {
                m.Translate(28 - bb.X, 148 - bb.Y);
                gp.Transform(m);
            }
            using (SolidBrush ab = new SolidBrush(Theme.Accent)) g.FillPath(ab, gp);
        }
        finally { gp.Dispose(); }

        // Subtitle choice, in order: engine 11 open to this account, engine 11 not yet open, the
        // news banner, then the default text.
        string t1, t2;
        if (selected == "11" && e11Allowed) { t1 = "Old Engine"; t2 = "Bản thử nghiệm, mới mở cho admin"; }
        else if (selected == "11") { t1 = "Sắp ra mắt"; t2 = "Engine11 đang được phát triển"; }
        else if (bannerInfo != null) { t1 = bannerInfo[0]; t2 = bannerInfo[1]; }
        else { t1 = "O3 Memories Community"; t2 = "Máy chủ cộng đồng phi lợi nhuận"; }
        using (Font f17 = Theme.F(700, 20))
            TextRenderer.DrawText(g, t1, f17, new Point(28, 200), Theme.Fg, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        using (Font f13m = Theme.F(400, 14))
            TextRenderer.DrawText(g, t2, f13m, new Point(28, 229), Theme.Body, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

        Theme.Spaced(g, "TIN MỚI", Theme.F(600, 16), Theme.Fg, 28, 278, 1.5f);

        using (Pen bpen = new Pen(Color.FromArgb(22, 255, 255, 255))) g.DrawLine(bpen, 0, BarY, SideX, BarY);
        // Fills the sidebar from `SideX` to the right edge, then the 59 px game-icon strip between
        // y=53 and y=600, inside the horizontal dividers.
        using (SolidBrush sb = new SolidBrush(Side)) g.FillRectangle(sb, SideX, 0, W - SideX, H);
        using (SolidBrush ssb = new SolidBrush(Strip)) g.FillRectangle(ssb, SideX + 1, 53, 59, 547);
        using (Pen line = new Pen(SideLine))
        {
            g.DrawLine(line, SideX, 0, SideX, H);
            foreach (int yy in new[] { 52, 600 }) g.DrawLine(line, SideX, yy, W, yy);
            // divider between the game strip and the friend list
            g.DrawLine(line, FX, 52, FX, 600);
        }

        Theme.Logo(g, 740, 12f, 28);
        Theme.Wordmark(g, 776, 12f, 16, 800, 8, 3.5f, 1f);
        // `AvatarRect` is shared by this drawing, the hover cursor and the click test in `Drag`,
        // so all three stay aligned.
        Avatar.Draw(g, AvatarRect, avatarImg, account, 12, 20);
    }

    Rectangle AvatarRect { get { return new Rectangle(796, 62, 48, 48); } }
    public Image AvatarImage { get { return avatarImg; } }

    /// <summary>
    /// Repaints only the avatar square. Callers on other threads must marshal here first, since
    /// this touches the form.
    /// </summary>
    public void SetAvatar(Image img)
    {
        avatarImg = img;
        Invalidate(AvatarRect);
    }

    /// <summary>
    /// Switches to the game view, then `Choose(selected)` refreshes the engine UI. The network work
    /// follows only outside snapshot mode. An updater result from login is reused when no new
    /// launcher is pending; otherwise the game is checked afresh.
    /// </summary>
    void EnterGame(string name)
    {
        account = name;
        avatarImg = snapshot ? null : Avatar.Load(name); // snapshot: không tải ảnh người dùng
        inGame = true;
        foreach (Control c in loginView) c.Visible = false;
        foreach (Control c in gameView) c.Visible = true;
        nameLbl.Text = name;
        nameLbl.Location = new Point(854, 63);
        onlineLbl.Location = new Point(854, 89);
        PlaceBadge();
        Choose(selected);
        SetSelfStatus();
        Invalidate();
        if (snapshot) return;
        StartSocial(name, loginPw);
        FetchNewsAsync();
        StartNewsRefresh();
        if (upd != null && upd.NewLauncher == null) AfterUpdateList(); else RefreshGameAsync(false);
    }

    // tin tự cập nhật: tải lại card tin và thông báo theo chu kỳ
    void StartNewsRefresh()
    {
        if (newsTimer == null)
        {
            newsTimer = new Timer { Interval = 5 * 60 * 1000 };
            // The tick checks `inGame` and `closing`, so a tick that fires after logout or during
            // shutdown does nothing.
            newsTimer.Tick += (s, e) => { if (inGame && !closing) FetchNewsAsync(); };
        }
        newsTimer.Stop();
        newsTimer.Start();
    }

    void SetOnline()
    {
    }

    // tên + chip xác thực email: vừa trong hàng, cắt ngắn "…" nếu quá dài
    void PlaceBadge()
    {
        // Space left for the name between x=854 and the badge, with a 6 px gap. For example, a 20
        // px badge leaves 1012-20-6-854 = 132 px. A longer name is cut with an ellipsis.
        int avail = 1012 - badge.Width - 6 - 854;
        nameLbl.AutoSize = true;
        int nw = nameLbl.PreferredWidth;
        if (nw > avail)
        {
            nameLbl.AutoSize = false;
            nameLbl.AutoEllipsis = true;
            nameLbl.Size = new Size(avail, nameLbl.PreferredHeight);
            nw = avail;
        }
        badge.Ok = mailOk;
        // The badge shows only in the game view, and only after a login reply has said whether the
        // email is verified.
        badge.Visible = inGame && mailKnown;
        badge.Location = new Point(nameLbl.Left + nw + 4, nameLbl.Top + (nameLbl.PreferredHeight - badge.Height) / 2 + 1);
        badgeTip.SetToolTip(badge, mailOk ? "Email đã xác thực" : "Chưa xác thực email: bấm để xác thực");
        badge.Invalidate();
    }

    /// <summary>
    /// The account dialog's result picks the follow-up. Retry opens the password change. Abort runs
    /// email verification, and if that succeeds the badge turns to verified with the new address.
    /// </summary>
    void ShowAccount()
    {
        if (!inGame || snapshot) return;
        DialogResult r = AccountForm.Open(this, account, mailAddr, mailOk);
        if (r == DialogResult.Retry) { using (PasswordForm f = new PasswordForm(this, account)) f.ShowDialog(this); }
        else if (r == DialogResult.Abort && EmailForm.Ask(this, account, loginPw, mailAddr))
        {
            mailOk = true;
            if (!string.IsNullOrEmpty(EmailForm.LastEmail)) mailAddr = EmailForm.LastEmail;
            PlaceBadge();
        }
    }

    // dialog đổi mật khẩu vừa đổi OK: giữ mật khẩu mới để hàng đợi thư/tin nhắn đăng nhập vẫn đúng
    public void PasswordChanged(string name, string pw)
    {
        // Names are compared trimmed and case-insensitively. Each place that still holds the old
        // password is updated: the session, the friend client, the login box, and the saved ini
        // value when one was stored.
        name = (name ?? "").Trim();
        Func<string, bool> same = s => string.Equals(name, (s ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        if (account != "" && same(account)) loginPw = pw;
        if (social != null && same(social.Name)) social.SetPassword(pw);
        if (user != null && same(user.Box.Text)) pass.Box.Text = pw;
        // The ini is rewritten only when a password was remembered, so a user who unticked
        // "remember" does not get one stored.
        if (same(ini.Get("username", "")) && ini.Get("password", "") != "")
        {
            ini.Set("password", Protect(pw));
            ini.Save();
        }
    }

    void Choose(string id)
    {
        // Switching is refused while any work flag is set. Re-selecting the current engine is
        // always allowed and just refreshes the UI.
        if (id != selected && (syncing || checking || running))
        {
            Say(syncing ? "Đang tải game: đợi xong rồi hãy chuyển game."
                : running ? "Game đang chạy: tắt game rồi hãy chuyển."
                : "Đang kiểm tra, đợi chút rồi chuyển game.", true);
            return;
        }
        if (id != selected)
        {
            // Saves this engine's folder and pending lists into `cur`, then loads the other
            // engine's. For example, three pending engine 14 files wait in `E14.Pending` while
            // engine 11 is shown and come back on return.
            cur.GameDir = gameDir; cur.Pending = pending;
            cur.PendingDeep = pendingDeep; cur.PendingInstall = pendingInstall;
            cur = (id == "11") ? Engine.E11 : Engine.E14;
            gameDir = cur.GameDir; pending = cur.Pending;
            pendingDeep = cur.PendingDeep; pendingInstall = cur.PendingInstall;
            GameSync.Base = cur.Files;
        }
        selected = id;
        g11.Selected = id == "11"; g14.Selected = id == "14";
        FillNews();
        UpdateGameUi();
        if (id == "11" && !e11Allowed)
        {
            msgLbl.ForeColor = Theme.Muted;
            msgLbl.Text = "Engine11 sắp ra mắt. Theo dõi nhóm cộng đồng để biết tin mới nhất.";
        }
        else
        {
            // Shows the message stored for this engine by `Say`, with its error colour, so each
            // engine keeps its own last message.
            msgLbl.ForeColor = cur.SaidErr ? Theme.Red : Theme.Muted;
            msgLbl.Text = cur.Said;
        }
        Invalidate(new Rectangle(0, 0, SideX, HeroH));
        // When engine 11 is open, shown, and has no message yet, a quick file check starts so its
        // button state is real.
        if (id == "11" && e11Allowed && !snapshot && inGame && cur.Said == "") CheckGameAsync(false);
    }

    // Ping ngầm để biết Engine11 có đang mở cho tài khoản này không
    void CheckEngine11Async(string name, string pw)
    {
        if (snapshot) return;
        new System.Threading.Thread(() =>
        {
            Dictionary<string, object> d = null;
            try { d = Api.Call("/launcher/login", new Dictionary<string, object> { { "username", name }, { "password", pw }, { "launcher", Updater.Current }, { "game", "v1.0.0" } }, Engine.E11.Api); } catch (Exception) { }
            bool ok = Api.Ok(d);
            Ui(() =>
            {
                e11Allowed = ok;
                g11.Dim = !ok;
                if (ok) g11.Set(Engine.E11.GameDir != null ? "Sẵn sàng" : "Chưa cài đặt", Engine.E11.GameDir != null ? Theme.Accent : Theme.Label);
                else g11.Set("Coming soon", Theme.Dim);
                g11.Invalidate();
                if (selected == "11") Choose("11");
            });
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Refused during a download so the worker is not orphaned. It clears the session's password,
    /// email state and avatar, but the login boxes keep their text.
    /// </summary>
    void Logout()
    {
        if (syncing) { Say("Đang tải game: đợi xong rồi hãy đăng xuất.", true); return; }
        StopSocial(false);
        if (newsTimer != null) newsTimer.Stop();
        inGame = false;
        loginPw = ""; mailAddr = ""; mailKnown = false; mailOk = true; avatarImg = null;
        foreach (Control c in gameView) c.Visible = false;
        foreach (Control c in loginView) c.Visible = true;
        ResetLogin();
        Say("●  Nhấn Đăng nhập để vào game", false);
        Invalidate();
    }

    void GearMenu(Control at)
    {
        // Each click builds a new menu, so the previous one, closed by now, is released first.
        if (gearMenu != null) { gearMenu.Dispose(); gearMenu.Font.Dispose(); }
        ContextMenuStrip m = gearMenu = BuildGearMenu();
        m.Show(at, new Point(0, -m.PreferredSize.Height - 4));
    }

    /// <summary>
    /// The default is on; only an explicit "0" turns fullscreen off.
    /// </summary>
    bool Fullscreen { get { return ini.Get("fullscreen", "1") != "0"; } }

    ContextMenuStrip BuildGearMenu()
    {
        ContextMenuStrip m = new ContextMenuStrip
        {
            Renderer = new ToolStripProfessionalRenderer(new DarkColors()),
            ShowImageMargin = false,
            BackColor = Theme.Card, ForeColor = Theme.Fg, Font = Theme.F(400, 14)
        };
        m.Items.Add("Đổi thư mục game…", null, (s, e) => ChooseGameDir());
        m.Items.Add("Kiểm tra cập nhật", null, (s, e) => RefreshGameAsync(false));
        m.Items.Add("Kiểm tra và sửa file game", null, (s, e) => RefreshGameAsync(true));
        m.Items.Add(new ToolStripSeparator());
        // One checked item per in-game language. Picking one saves it, updates the login button
        // and copies the language file into the game at once.
        foreach (string[] l in new[] { new[] { "vi", "Ngôn ngữ trong game: Tiếng Việt" },
                                       new[] { "en", "Ngôn ngữ trong game: English" },
                                       new[] { "th", "Ngôn ngữ trong game: ภาษาไทย" } })
        {
            string code = l[0];
            ToolStripMenuItem mi = new ToolStripMenuItem(l[1]) { Checked = lang == code, ForeColor = Theme.Fg };
            mi.Click += (s, e) =>
            {
                lang = code;
                langBtn.Text = code.ToUpper();
                ini.Set("lang", code);
                ini.Save();
                ApplyLanguage(code);
                Say("Đã đổi ngôn ngữ trong game.", false);
            };
            m.Items.Add(mi);
        }
        // Applies the text colour to the items added so far. The fullscreen row added after this
        // sets its own colours.
        foreach (ToolStripItem it in m.Items) it.ForeColor = Theme.Fg;
        m.Items.Add(new ToolStripSeparator());
        // toàn màn hình: ô chọn kèm dòng gợi ý bên dưới
        Panel fs = new Panel { BackColor = Theme.Card, Size = new Size(250, 54) };
        CheckRow full = new CheckRow("Toàn màn hình") { Checked = Fullscreen, BackColor = Theme.Card, Location = new Point(4, 0), Size = new Size(246, 30) };
        Label sub = new Label { Text = "Chọn độ phân giải trong cài đặt game", Font = Theme.F(400, 12), ForeColor = Theme.Dim,
            AutoSize = false, Size = new Size(218, 18), Location = new Point(32, 30), BackColor = Theme.Card, Cursor = Cursors.Hand };
        // Clicking the hint line toggles the check as well. Both paths save the new state through
        // `SetFullscreen`.
        full.Click += (s, e) => SetFullscreen(full.Checked);
        sub.Click += (s, e) => { full.Checked = !full.Checked; SetFullscreen(full.Checked); };
        fs.Controls.Add(full); fs.Controls.Add(sub);
        // Hosts the panel as a single menu row with no margin, so the checkbox and its hint line
        // look like one item.
        m.Items.Add(new ToolStripControlHost(fs) { AutoSize = false, Size = fs.Size, Margin = Padding.Empty, Padding = Padding.Empty });
        return m;
    }

    /// <summary>
    /// Only writes the setting. `ScreenMode` applies it to the game's graphics.ini on the next
    /// launch.
    /// </summary>
    void SetFullscreen(bool on)
    {
        ini.Set("fullscreen", on ? "1" : "0");
        ini.Save();
        Say(on ? "Đã bật toàn màn hình: lần vào game sau sẽ mở toàn màn hình."
               : "Đã tắt toàn màn hình: lần vào game sau sẽ mở dạng cửa sổ.", false);
    }

    // Snapshot: build the gear menu as BuildGearMenu shows it and draw it above the gear icon into bmp.
    public void SnapshotGear(Bitmap bmp, bool on)
    {
        // Sets the value without `Save`, so the menu's checkbox reflects `on` for this render.
        ini.Set("fullscreen", on ? "1" : "0");
        ContextMenuStrip m = BuildGearMenu();
        m.CreateControl();
        Size sz = m.PreferredSize;
        m.Size = sz;
        m.PerformLayout();
        m.Show(-4000, -4000); // Mono draws the items only once the menu has been shown
        Application.DoEvents();
        using (Bitmap frame = new Bitmap(sz.Width, sz.Height))
        using (Graphics g = Graphics.FromImage(bmp))
        {
            // Draws the menu frame, draws the hosted panel's controls over it, then copies the
            // result 4 px above the gear, where `GearMenu` opens it.
            m.DrawToBitmap(frame, new Rectangle(Point.Empty, sz));
            using (Graphics g2 = Graphics.FromImage(frame))
                foreach (ToolStripControlHost h in m.Items.OfType<ToolStripControlHost>()) DrawTree(h.Control, g2, h.Bounds.Location);
            g.DrawImage(frame, gearBtn.Left, gearBtn.Top - sz.Height - 4);
        }
        m.Dispose();
    }

    // Form.DrawToBitmap leaves out the child controls on Mono: draw the visible ones over it, bottom first
    internal static void Render(Form f, Bitmap bmp)
    {
        // `Controls[0]` is the front of the z-order, so walking from the last index draws back to
        // front and later controls cover earlier ones.
        f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
        using (Graphics g = Graphics.FromImage(bmp))
            for (int i = f.Controls.Count - 1; i >= 0; i--) if (f.Controls[i].Visible) DrawTree(f.Controls[i], g, f.Controls[i].Location);
    }

    // DrawToBitmap does not render controls hosted in a ToolStrip: draw the control tree manually
    static void DrawTree(Control c, Graphics g, Point at)
    {
        // `Math.Max(1, …)` keeps a zero-sized control from creating a zero-sized `Bitmap`, which
        // throws. Children are drawn at the parent's offset plus their own `Left`/`Top`.
        using (Bitmap bb = new Bitmap(Math.Max(1, c.Width), Math.Max(1, c.Height)))
        {
            c.DrawToBitmap(bb, new Rectangle(Point.Empty, c.Size));
            g.DrawImage(bb, at);
        }
        foreach (Control ch in c.Controls) DrawTree(ch, g, new Point(at.X + ch.Left, at.Y + ch.Top));
    }

    /// <summary>
    /// In test mode, with the no-browser variable set, `Open` only records the url here for checks
    /// to read.
    /// </summary>
    public static string LastOpened;

    internal static void Open(string url)
    {
        if (Program.TestMode && Environment.GetEnvironmentVariable("O3_TEST_NOBROWSER") != null) { LastOpened = url; return; }
        // Starting a url relies on the system's shell association. Any failure just leaves nothing
        // opened.
        try { Process.Start(url); }
        catch (Exception) { /* sandbox or no default browser */ }
    }

    void FolderMenu(Control at)
    {
        if (syncing) { Say("Đang tải game: đợi xong rồi hãy đổi thư mục.", true); return; }
        ContextMenuStrip m = new ContextMenuStrip
        {
            Renderer = new ToolStripProfessionalRenderer(new DarkColors()),
            ShowImageMargin = false,
            BackColor = Theme.Card, ForeColor = Theme.Fg, Font = Theme.F(400, 14)
        };
        // The first row shows the current folder as disabled text. The actions below depend on
        // whether a folder is known.
        ToolStripMenuItem cur = new ToolStripMenuItem(gameDir ?? "Chưa có thư mục game") { Enabled = false };
        m.Items.Add(cur);
        m.Items.Add(new ToolStripSeparator());
        if (gameDir != null) m.Items.Add("Mở thư mục game", null, (s, e) => OpenGameFolder());
        m.Items.Add(gameDir != null ? "Chọn thư mục khác…" : "Chọn thư mục game…", null, (s, e) => ChooseGameDir());
        foreach (ToolStripItem it in m.Items) it.ForeColor = it.Enabled ? Theme.Fg : Theme.Faint;
        m.Show(at, new Point(0, -m.PreferredSize.Height - 4));
    }

    /// <summary>
    /// Only raises `cancelReq` after the user confirms. The worker sees it through `Stop()`, and
    /// `Fetch`'s completion reads it to report a cancel rather than an error.
    /// </summary>
    void CancelSync()
    {
        if (!syncing || cancelReq) return;
        if (UpdateDialog.Ask(this, "Dừng tải game?", "Phần đã tải được giữ lại. Lần sau bấm Tiếp tục để tải tiếp.",
            "Dừng tải", Glyph.Close))
        {
            cancelReq = true;
            Say("Đang dừng…", false);
        }
    }

    void OpenGameFolder()
    {
        if (gameDir == null) { ChooseGameDir(); return; }
        try { Process.Start("explorer.exe", "\"" + gameDir + "\""); } catch (Exception) { }
    }

    // Tin tức trang chủ: kéo JSON {"news":[...]}; lỗi mạng giữ tin đang có
    void FetchNewsAsync()
    {
        new System.Threading.Thread(() =>
        {
            List<string[]> list = new List<string[]>();
            string[] ban = null;
            List<string[]> note = new List<string[]>();
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; // .NET 4.0 mặc định SSL3/TLS1.0: web HTTPS từ chối
                string json;
                using (System.Net.WebClient wc = new System.Net.WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    json = wc.DownloadString(ini.Get("news", NewsUrl) + "?t=" + DateTime.UtcNow.Ticks);
                }
                Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                object o;
                // Item layouts: news is [title, date, url, tag, body], notices are [id, date, tag,
                // title, body, url], and the banner is [title, time, url]. `FillNews`,
                // `SetNotices` and `PaintGame` index them by these positions.
                if (d.TryGetValue("news", out o) && o is ArrayList)
                    foreach (Dictionary<string, object> it in ((ArrayList)o).OfType<Dictionary<string, object>>())
                        list.Add(new[] { S(it, "title"), S(it, "date"), S(it, "url"), S(it, "tag"), S(it, "body") });
                if (d.TryGetValue("notices", out o) && o is ArrayList)
                    foreach (Dictionary<string, object> it in ((ArrayList)o).OfType<Dictionary<string, object>>())
                        note.Add(new[] { S(it, "id"), S(it, "date"), S(it, "tag"), S(it, "title"), S(it, "body"), S(it, "url") });
                if (d.TryGetValue("banner", out o) && o is Dictionary<string, object>)
                {
                    Dictionary<string, object> b = (Dictionary<string, object>)o;
                    ban = new[] { S(b, "title"), S(b, "time"), S(b, "url") };
                }
            }
            catch (Exception) { /* giữ tin hiện có */ }
            Ui(() =>
            {
                if (list.Count > 0) news = list; // kéo được tin mới mới thay, lỗi mạng giữ tin cũ
                if (ban != null) bannerInfo = ban; // không kéo được giữ banner đang có
                FillNews();
                // Unlike news and the banner, the notices list is replaced by whatever was parsed,
                // including an empty list after a failed fetch.
                SetNotices(note);
                Invalidate(new Rectangle(0, 0, SideX, HeroH));
            });
        }) { IsBackground = true }.Start();
    }

    // Thông báo: mỗi id admin chỉ tăng, id mới hơn mốc đã xem => còn mới
    static int NoticeId(string[] n) { int v; return int.TryParse(n[0], out v) ? v : 0; }

    void SetNotices(List<string[]> note)
    {
        // Notices are sorted newest id first. The bell counts ids above the saved "notices_seen".
        // For example, seen = 12 with ids 14, 13, 12 gives 2.
        notices = note.OrderByDescending(n => NoticeId(n)).ToList();
        int seen; int.TryParse(ini.Get("notices_seen", "0"), out seen);
        if (bell != null) bell.Count = notices.Count(n => NoticeId(n) > seen);
    }

    void ShowNotices()
    {
        if (notices.Count > 0)
        {
            // Saves the highest id so the bell stays at zero until a notice with a larger id
            // arrives.
            ini.Set("notices_seen", notices.Max(n => NoticeId(n)).ToString());
            ini.Save();
        }
        bell.Count = 0;
        NoticePanel p = new NoticePanel(notices, Open);
        Point at = bell.PointToScreen(new Point(bell.Width, bell.Height + 4));
        Rectangle work = Screen.FromControl(this).WorkingArea;
        // The panel's right edge lines up with the bell's right edge just below it, clamped 4 px
        // inside the screen's working area on the left, right and bottom.
        p.Location = new Point(Math.Max(work.Left + 4, Math.Min(at.X - p.Width, work.Right - p.Width - 4)),
            Math.Min(at.Y, work.Bottom - p.Height - 4));
        p.Show(this);
    }

    /// <summary>
    /// A missing key or a null value gives "", so the card and notice arrays never hold null.
    /// </summary>
    static string S(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }

    void FillNews()
    {
        // Without feed news, falls back to the last four updater entries, newest first. For
        // example, six patches give cards for patches 6, 5, 4 and 3, each with the patch id in the
        // date slot and tag "update".
        List<string[]> all = news.Count > 0 ? news
            : (upd != null ? upd.All.AsEnumerable().Reverse().Take(4)
                .Select(p => new[] { Updater.Title(p) != "" ? Updater.Title(p) : "Bản cập nhật " + Updater.Id(p), Updater.Id(p), "", "update" })
                .ToList() : new List<string[]>());
        for (int i = 0; i < 4; i++)
        {
            bool has = i < all.Count;
            if (has) cards[i].Set(all[i][0], all[i][1], all[i][2], all[i].Length > 3 ? all[i][3] : "", all[i].Length > 4 ? all[i][4] : "");
            // Cards beyond the list's length are hidden, and all cards stay hidden outside the
            // game view.
            cards[i].Visible = inGame && has;
        }
    }

    string pill = "Đang kết nối…";
    Color pillDot = Color.FromArgb(167, 180, 170);
    string players = "";
    /// <summary>
    /// Written directly by the `CheckServerAsync` worker rather than through `Ui`, hence volatile.
    /// </summary>
    volatile string signupFull; // null = còn chỗ; khác null = lý do tạm chặn đăng ký

    void DrawPill(Graphics g, float x, float y, float h, Font f, float dotPx)
    {
        // Disposes the font the caller created, so each call must pass a fresh font.
        using (Font m = f)
        {
            Size tm = TextRenderer.MeasureText(pill, f, Size.Empty, TextFormatFlags.NoPadding);
            // Width is `pad + dot + 9 + text + pad`, with `pad` = 0.42·h. For example, h=30, dot 8
            // and text 100 give 12.6+8+9+100+12.6 = 142.2 px, and the corner radius h/2 makes the
            // ends round.
            float pad = h * 0.42f, w = pad + dotPx + 9 + tm.Width + pad;
            RectangleF r = new RectangleF(x, y, w, h);
            using (GraphicsPath p = Theme.Round(r, h / 2))
            {
                using (SolidBrush b = new SolidBrush(Color.FromArgb(209, Theme.Bg))) g.FillPath(b, p);
                using (Pen pen = new Pen(Color.FromArgb(32, 255, 255, 255))) g.DrawPath(pen, p);
            }
            using (SolidBrush dot = new SolidBrush(pillDot))
                g.FillEllipse(dot, r.X + pad, r.Y + (h - dotPx) / 2, dotPx, dotPx);
            TextRenderer.DrawText(g, pill, f, new Rectangle((int)(r.X + pad + dotPx + 9), (int)r.Y, tm.Width + 4, (int)h),
                Theme.Fg, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (inGame) { PaintGame(e.Graphics); base.OnPaint(e); return; }
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;

        if (photo != null)
        {
            // The same cover scaling over the whole window. The leftover width is split 30/70, so
            // more of the photo's right side is cropped.
            float s = Math.Max((float)W / photo.Width, (float)H / photo.Height);
            float w = photo.Width * s, h = photo.Height * s;
            g.DrawImage(photo, (W - w) * 0.3f, (H - h) * 0.5f, w, h);
        }
        // vertical overlay: light at the top, clear 30-60%, darker at the bottom
        using (LinearGradientBrush hero = new LinearGradientBrush(new Rectangle(0, 0, W, H), Color.Black, Color.Black, 90))
        {
            ColorBlend cb = new ColorBlend();
            cb.Colors = new[] { Color.FromArgb(89, Theme.Bg), Color.FromArgb(0, Theme.Bg), Color.FromArgb(0, Theme.Bg), Color.FromArgb(153, Theme.Bg) };
            cb.Positions = new[] { 0f, 0.3f, 0.6f, 1f };
            hero.InterpolationColors = cb;
            g.FillRectangle(hero, 0, 0, W, H);
        }
        // horizontal overlay: clear on the left, solid bg behind the login panel on the right
        using (LinearGradientBrush left = new LinearGradientBrush(new Rectangle(0, 0, W, H), Color.Black, Color.Black, 0f))
        {
            ColorBlend cb2 = new ColorBlend();
            // Fully opaque from 67% of the width (about 686 px), just left of the login fields at
            // x=692. This keeps the form readable over any photo.
            cb2.Colors = new[] { Color.FromArgb(0, Theme.Bg), Color.FromArgb(0, Theme.Bg), Color.FromArgb(209, Theme.Bg), Theme.Bg, Theme.Bg };
            cb2.Positions = new[] { 0f, 0.36f, 0.58f, 0.67f, 1f };
            left.InterpolationColors = cb2;
            g.FillRectangle(left, 0, 0, W, H);
        }

        Theme.Logo(g, X, 64, 46);
        Theme.Wordmark(g, X + 58, 65, 26, 700, 10, 4, 3f);

        using (Pen line = new Pen(Color.FromArgb(26, 255, 255, 255))) g.DrawLine(line, X, 594, 976, 594);
        DrawPill(g, 28, 20, 36, Theme.F(700, 15), 10);
        base.OnPaint(e);
    }

    /// <summary>
    /// In the game view, the message is also stored per engine so `Choose` can restore it.
    /// `Refresh` paints at once, which matters when the caller then blocks the UI thread, as
    /// `Login` does.
    /// </summary>
    public void Say(string text, bool error)
    {
        if (inGame)
        {
            cur.Said = text; cur.SaidErr = error;
            // While engine 11 shows "coming soon", the message is stored but not shown.
            if (selected == "11" && !e11Allowed) return; // vẫn là coming soon: tin nhắn tiến trình của E14 không được che mất
        }
        Label target = inGame ? msgLbl : status;
        target.ForeColor = error ? Theme.Red : Theme.Muted;
        target.Text = text;
        target.Refresh();
    }

    void CheckServerAsync()
    {
        new System.Threading.Thread(() =>
        {
            string text = "Không kết nối được máy chủ";
            string n = "";
            Color dot = Theme.Red;
            try
            {
                // Two calls are made. The status reply decides online or not. The ranking reply,
                // when readable, replaces the player figure with "accounts/cap".
                var d = Api.Call("/launcher/status", null, null);
                bool ok = Api.Ok(d);
                n = Api.Str(d, "players");
                text = ok ? "Online · " + n + " HLV" : "Máy chủ trả lời lạ";
                if (ok)
                {
                    // bảng xếp hạng báo số HLV và trần tài khoản
                    try
                    {
                        var r = Api.Call("/rank/ranking.json?t=" + DateTime.UtcNow.Ticks, null, HomeUrl);
                        string acc = Api.Str(r, "accounts"), cap = Api.Str(r, "cap");
                        int a, c;
                        // Only valid numbers with a positive cap are used. For example, accounts
                        // 800 and cap 800 gives a ≥ c, so registration is blocked with the cap in
                        // the reason. Dropping to 799 clears it on the next check.
                        if (int.TryParse(acc, out a) && int.TryParse(cap, out c) && c > 0)
                        {
                            n = acc;
                            text = "Online · " + a + "/" + c + " HLV";
                            // đạt trần thì tạm khóa đăng ký
                            signupFull = a >= c
                                ? "Máy chủ đã đủ " + c + " người chơi, vượt quá khả năng hỗ trợ của máy chủ hiện tại. Tạm ngừng đăng ký tài khoản mới."
                                : null; // giải phóng slot thì mở lại ngay
                        }
                    }
                    catch (Exception) { /* server cũ không có ranking.json */ }
                }
                // Green when the server answered OK, the warning colour when it answered but not
                // OK, red (set above) when unreachable.
                dot = ok ? Theme.Green : Theme.Warn;
            }
            catch (Exception) { text = "Không kết nối được máy chủ"; dot = Theme.Red; }
            // Repaints only the top-left 460×80 area where both views draw the pill.
            Ui(() => { pill = text; pillDot = dot; players = n; Invalidate(new Rectangle(0, 0, 460, 80)); });
        }) { IsBackground = true }.Start();
    }

    // Kiểm tra launcher mới khi khởi động; manual = người dùng bấm nút làm mới
    void StartupCheck(bool manual = false)
    {
        new System.Threading.Thread(() =>
        {
            Updater u = null;
            string err = null;
            try { u = new Updater(dir, gameDir, ManifestUrl, Progress) { AutoLauncher = false }; u.Run(); }
            catch (Exception ex) { err = ex.Message; }
            Ui(() =>
            {
                // The startup check fails silently; only a manual check reports the error.
                if (err != null) { if (manual) Say("Không kiểm tra được cập nhật: " + err, true); return; }
                upd = u;
                if (u.NewLauncher != null) AskLauncherUpdate();
                else if (manual) Say("Launcher " + Updater.Current + " là bản mới nhất.", false);
            });
        }) { IsBackground = true }.Start();
    }

    void AskLauncherUpdate()
    {
        if (UpdateDialog.Ask(this, "Cần cập nhật launcher", "Launcher của bạn đã cũ. Nhấn Reload để cập nhật.",
            "Reload", Glyph.Refresh))
            RunLauncherUpdate();
        else Say("Chưa cập nhật launcher nên chưa vào game được.", false);
    }

    /// <summary>
    /// This updater keeps its default `AutoLauncher`. When `Run` returns true, the new launcher is
    /// in place and the app exits so it can start; otherwise the login button is restored and any
    /// error shown.
    /// </summary>
    void RunLauncherUpdate()
    {
        Say("Đang tải launcher mới…", false);
        if (!inGame) { play.Enabled = false; play.Text = "Đang cập nhật…"; }
        new System.Threading.Thread(() =>
        {
            bool restart = false;
            string err = null;
            try { restart = new Updater(dir, gameDir, ManifestUrl, Progress).Run(); }
            catch (Exception ex) { err = ex.Message; }
            Ui(() =>
            {
                if (restart) Application.Exit();
                else
                {
                    if (!inGame) ResetLogin();
                    if (err != null) Say("Không tải được launcher mới: " + err, true);
                }
            });
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Requires both fields. The worker checks the manifest first and calls the login API only when
    /// no newer launcher is required. A failed manifest fetch still logs in, leaving the launcher
    /// check to the server.
    /// </summary>
    void DoLogin()
    {
        if (loggingIn || inGame) return;
        string name = user.Box.Text.Trim();
        string pw = pass.Box.Text;
        if (name == "" || pw == "") { Say("Nhập tên đăng nhập và mật khẩu.", true); return; }
        loggingIn = true;
        play.Enabled = false;
        play.Text = "Đang đăng nhập…";
        new System.Threading.Thread(() =>
        {
            // Kéo danh sách cập nhật trước: launcher cũ thì bắt tải launcher mới
            Updater u = null;
            try { u = new Updater(dir, gameDir, ManifestUrl, Progress) { AutoLauncher = false }; u.Run(); }
            catch (Exception) { u = null; } // không kéo được danh sách: vẫn để server kiểm tra launcher
            Dictionary<string, object> r = null;
            string err = null;
            if (u == null || u.NewLauncher == null) // launcher không cũ: đăng nhập với máy chủ
            {
                // Reports the newest id in the downloaded list as the game version when there is
                // one, otherwise the version read from the local game folder.
                string cver = u != null && u.All.Count > 0 ? Updater.Id(u.All[u.All.Count - 1]) : Updater.GameVersion(gameDir);
                try
                {
                    r = Api.Call("/launcher/login", new Dictionary<string, object>
                    {
                        { "username", name }, { "password", pw },
                        { "launcher", Updater.Current }, { "game", cver }
                    }, null);
                }
                catch (Exception) { err = "Không kết nối được máy chủ. Kiểm tra mạng rồi thử lại."; }
            }
            Ui(() =>
            {
                loggingIn = false;
                ResetLogin();
                if (u != null && u.NewLauncher != null) AskLauncherUpdate();
                else if (err != null) Say(err, true);
                else if (!Api.Ok(r))
                {
                    string why = Api.Str(r, "reason");
                    // The server can also demand an update. Only a reason mentioning the launcher
                    // leads to the launcher update prompt; any other reason is shown as an error.
                    if (Api.Str(r, "update") == "True" && why.Contains("launcher")) AskLauncherUpdate();
                    else Say(why != "" ? why : "Sai tên đăng nhập hoặc mật khẩu.", true);
                }
                else
                {
                    ikey = Api.Str(r, "ikey");
                    ini.Set("username", name);
                    // With "remember" off, an empty password is written, so any earlier saved
                    // password is removed.
                    ini.Set("password", remember.Checked ? Protect(pw) : "");
                    ini.Set("lang", lang);
                    ini.Save();
                    if (u != null) upd = u;
                    string em = Api.Str(r, "email");
                    // `em` is "" when the server did not say, "False" when unverified, and
                    // anything else counts as verified.
                    mailKnown = em != ""; mailOk = em != "False";
                    mailAddr = Api.Str(r, "email_addr");
                    loginPw = pw;
                    // Unverified accounts are asked to verify before entering. In test mode this
                    // happens only when a test email is configured, so automated runs do not stop
                    // on a dialog.
                    if (em == "False" && (!Program.TestMode || EmailForm.TestEmail != null)
                        && EmailForm.Ask(this, name, pw, mailAddr))
                    {
                        mailOk = true;
                        if (!string.IsNullOrEmpty(EmailForm.LastEmail)) mailAddr = EmailForm.LastEmail;
                    }
                    EnterGame(name);
                    // Runs after `EnterGame`, so the icon and panel it updates already exist.
                    CheckEngine11Async(name, pw);
                }
            });
        }) { IsBackground = true }.Start();
    }

    void ResetLogin()
    {
        play.Enabled = true;
        play.Text = "Đăng nhập";
    }

    /// <summary>
    /// Whole MiB with a floor of 1. For example, 1,572,864 bytes → 1 → "1 MB", and 500 KB → 0 → "1
    /// MB".
    /// </summary>
    static string Mb(long bytes) { return Math.Max(1L, bytes >> 20) + " MB"; }

    /// <summary>
    /// Picks one state in priority order: running, syncing, checking, not installed, engine 14
    /// patches, missing files, ready. It then writes the icon subtitle, the big button, the folder
    /// button and the two status labels from that state.
    /// </summary>
    void UpdateGameUi()
    {
        string sub, btn, state;
        string detail = "";
        Color subColor, detColor;
        bool en = true;
        Glyph gl = Glyph.None;
        // The game version line is shown only for engine 14 with a known folder.
        string cv = gameDir != null && cur.Is14 ? "Game " + Updater.GameVersion(gameDir) : "";
        if (running)
        {
            sub = "Đang chạy"; subColor = Theme.Accent; btn = "Game đang chạy"; en = false;
            state = "Đang chơi"; detColor = Theme.Accent; detail = cv;
        }
        else if (syncing)
        {
            sub = gameDir == null ? "Đang cài đặt…" : "Đang cập nhật…"; subColor = Theme.Warn;
            btn = busy ?? "Đang tải…"; en = false;
            state = gameDir == null ? "Đang cài đặt" : "Đang cập nhật"; detColor = Theme.Warn; detail = speed;
        }
        else if (checking)
        {
            sub = "Đang kiểm tra…"; subColor = Theme.Muted; btn = busy ?? "Đang kiểm tra…"; en = false;
            state = "Đang kiểm tra"; detColor = Theme.Muted; detail = cv;
        }
        else if (gameDir == null)
        {
            sub = "Chưa cài đặt"; subColor = Theme.Label;
            // "Continue install" when an earlier install was interrupted; `GameAction` then
            // resumes in the remembered folder.
            btn = pendingInstall != null ? "Tiếp tục cài đặt" : "Cài đặt " + cur.Title;
            gl = Glyph.Download;
            state = "Chưa cài đặt"; detColor = Theme.Muted; detail = "Cần ~" + cur.NeedGb + " GB";
        }
        else if (cur.Is14 && upd != null && upd.Pending.Count > 0)
        {
            sub = "Cần cập nhật"; subColor = Theme.Warn;
            btn = "Cập nhật · " + Mb(upd.Pending.Sum(p => Updater.Size(p)));
            gl = Glyph.Download;
            state = "Cần cập nhật"; detColor = Theme.Warn; detail = cv;
        }
        else if (pending != null && pending.Count > 0)
        {
            sub = pendingDeep ? "Có file bị lỗi" : "Cần cập nhật"; subColor = Theme.Warn;
            gl = Glyph.Download;
            state = sub; detColor = Theme.Warn; detail = cv;
            // For example, a deep check with 5 broken files totalling 200 MiB gives "Sửa 5 file ·
            // 200 MB"; a normal check gives "Cập nhật · 200 MB".
            btn = (pendingDeep ? "Sửa " + pending.Count + " file · " : "Cập nhật · ")
                  + Mb(pending.Sum(i => i.Size));
        }
        else
        {
            sub = cur.Is14 ? "Sẵn sàng · " + Updater.GameVersion(gameDir) : "Sẵn sàng";
            subColor = Theme.Accent;
            btn = "Chơi " + cur.Title;
            gl = Glyph.Play;
            state = "Sẵn sàng"; detColor = Theme.Accent; detail = cv;
        }
        // thẻ của engine đang chọn nhận trạng thái thực
        if (cur.Is14) g14.Set(sub, subColor);
        else if (e11Allowed) g11.Set(sub, subColor); // g11 ở Dim khi không có quyền => luôn vẽ Coming soon
        // Clears a finished download's bar and speed, so the next sync starts from an empty bar.
        if (!syncing && progress >= 0f) { progress = -1f; speed = ""; }
        // Engine 11 not open: the button becomes a disabled "coming soon" and the folder button is
        // disabled too, whatever the work state.
        if (selected == "11" && !e11Allowed)
        {
            bigBtn.Text = "Sắp ra mắt"; bigBtn.Icon = Glyph.None; bigBtn.Style = BtnStyle.Soon;
            bigBtn.Enabled = false; bigBtn.Font = Theme.F(600, 17);
            folderBtn.Enabled = false;
            state = "Coming soon"; detColor = Theme.Muted; detail = "";
        }
        else
        {
            bigBtn.Text = btn; bigBtn.Icon = gl;
            bigBtn.Style = en ? BtnStyle.Main : BtnStyle.Busy;
            bigBtn.Enabled = en; bigBtn.Font = Theme.F(700, 16);
            bigBtn.Progress = syncing ? progress : -1f;
            folderBtn.Enabled = true;
        }
        stateLbl.Text = state;
        stateLbl.ForeColor = detColor;
        detailLbl.Text = detail;
        folderBtn.Text = syncing ? "Hủy" : "Thư mục";
        bigBtn.Invalidate();
    }

    /// <summary>
    /// Follows the same order as `UpdateGameUi`, so the click always does what the button label
    /// says.
    /// </summary>
    void GameAction()
    {
        if (selected == "11" && !e11Allowed) return; // coming soon: không làm gì
        if (syncing || checking || running) return;
        if (gameDir == null) { if (pendingInstall != null) StartInstall(pendingInstall); else InstallGame(); return; }
        if (cur.Is14 && upd != null && upd.Pending.Count > 0) { InstallPatches(); return; }
        if (pending != null && pending.Count > 0) Fetch(gameDir, pending, false);
        else PlayGame();
    }

    /// <summary>
    /// Ignored while another check or download runs. The new list replaces `upd` and the fallback
    /// news. A newer launcher asks first; otherwise `AfterUpdateList` continues.
    /// </summary>
    void RefreshGameAsync(bool deep)
    {
        if (syncing || checking) return;
        checking = true;
        busy = null;
        UpdateGameUi();
        new System.Threading.Thread(() =>
        {
            // kéo danh sách bản cập nhật trước (có thể kèm launcher mới)
            Updater u = null;
            string err = null;
            try { u = new Updater(dir, gameDir, ManifestUrl, Progress) { AutoLauncher = false }; u.Run(); }
            catch (Exception ex) { err = ex.Message; }
            Ui(() =>
            {
                checking = false;
                if (err != null) { UpdateGameUi(); Say("Không kiểm tra được bản cập nhật: " + err, true); return; }
                upd = u;
                FillNews(); // card tin dự phòng lấy từ danh sách vừa kéo
                if (u.NewLauncher != null) { UpdateGameUi(); AskLauncherUpdate(); }
                else AfterUpdateList(deep);
            });
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Pending engine 14 patches are announced and left for the user to start. Otherwise the file
    /// check runs, deep when asked.
    /// </summary>
    void AfterUpdateList(bool deep = false)
    {
        if (cur.Is14 && gameDir != null && upd.Pending.Count > 0)
        {
            UpdateGameUi();
            Say("Có bản cập nhật mới (bạn đang ở " + Updater.GameVersion(gameDir) + "): " + string.Join("; ",
                upd.Pending.Select(p => Updater.Id(p) + (Updater.Title(p) != "" ? " – " + Updater.Title(p) : ""))), false);
        }
        else CheckGameAsync(deep);
    }

    /// <summary>
    /// Looks for the game process by name. Any error counts as not running, which lets the update
    /// go ahead.
    /// </summary>
    bool GameRunning()
    {
        try { return Process.GetProcessesByName("fifazf").Length > 0; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Turns the sharing-violation message into advice to close the game. Other messages pass
    /// through unchanged.
    /// </summary>
    static string Friendly(string err)
    {
        if (err != null && err.Contains("being used by another process"))
            return "File game đang bị chương trình khác mở (thường là game còn đang chạy). Tắt game rồi bấm lại.";
        return err;
    }

    /// <summary>
    /// Refused while the game is open, because patches rewrite its files. On success the patch list
    /// is emptied and a file check follows; on error it stays, so the button can retry.
    /// </summary>
    void InstallPatches()
    {
        if (GameRunning()) { Say(CloseGameFirst, true); return; }
        syncing = true;
        busy = "Đang cập nhật…";
        UpdateGameUi();
        new System.Threading.Thread(() =>
        {
            string err = null;
            try { upd.InstallPending(); }
            catch (Exception ex) { err = ex.Message; }
            Ui(() =>
            {
                syncing = false;
                busy = null;
                if (err != null)
                {
                    UpdateGameUi();
                    Say("Cập nhật lỗi: " + Friendly(err) + ". Bấm Cập nhật để thử lại.", true);
                }
                else
                {
                    upd.Pending.Clear();
                    Say("Đã cập nhật game lên " + Updater.GameVersion(gameDir) + ".", false);
                    CheckGameAsync(false);
                }
            });
        }) { IsBackground = true }.Start();
    }

    bool IsGame(string d) { return cur.IsGame(d); }

    // launcher.ini > thư mục đang chứa launcher > tìm trên ổ đĩa (không quét khi test/snapshot)
    string FindGameDir()
    {
        string d = ini.Get("game_dir", "");
        if (IsGame(d)) return d;
        if (IsGame(dir)) return dir.TrimEnd('\\'); // user already put the launcher into the game folder
        if (snapshot || Program.TestMode) return null; // test nhanh: tuyệt đối không quét ổ đĩa
        d = Program.FindInstalledGame(dir);
        // A folder found by scanning is saved, so later starts take the first, quick branch.
        if (d != null) { ini.Set("game_dir", d); ini.Save(); }
        return d;
    }

    void CheckGameAsync(bool deep)
    {
        // Skipped during a download. With no folder it only updates the UI and explains how to
        // install or choose a folder.
        if (syncing) return;
        if (gameDir == null)
        {
            UpdateGameUi();
            Say("Chưa có game trên máy này. Bấm \"Cài đặt " + cur.Title + "\" (khoảng " + (cur.NeedGb - 1)
                + " GB), hoặc \"Thư mục\" nếu đã cài ở chỗ khác.", false);
            return;
        }
        checking = true;
        busy = deep ? "Đang kiểm tra file…" : null;
        UpdateGameUi();
        // The folder is copied before the thread starts, so a later change to `gameDir` does not
        // affect the scan.
        string gd = gameDir;
        new System.Threading.Thread(() =>
        {
            List<GameSync.Item> todo = null;
            string err = null;
            // Progress shows counts on the status line and a percentage on the button. For
            // example, 250 of 1000 files gives "25%". `Math.Max(1, total)` avoids dividing by zero
            // on an empty manifest.
            try { todo = GameSync.Missing(gd, GameSync.Manifest(), deep, (done, total) => Progress("Đang kiểm tra file " + done + " / " + total, "Đang kiểm tra " + (done * 100 / Math.Max(1, total)) + "%"), Stop); }
            catch (Exception ex) { err = ex.Message; }
            Ui(() =>
            {
                checking = false;
                busy = null;
                if (err != null)
                {
                    pending = null;
                    UpdateGameUi();
                    Say("Không kiểm tra được bản cập nhật game: " + err, true);
                }
                else
                {
                    pending = todo;
                    pendingDeep = deep;
                    UpdateGameUi();
                    // The message depends on the mode: a deep check reports whether files were
                    // broken, a normal check reports whether the game is up to date.
                    if (todo.Count == 0)
                        Say(deep ? "Đã kiểm tra: game không thiếu, không lỗi file nào." :
                            !cur.Is14 ? cur.Title + " đã sẵn sàng. Bấm Chơi để vào game."
                            : "Launcher " + Updater.Current + " · Game " + Updater.GameVersion(gameDir) + " – đều là bản mới nhất.", false);
                    else
                        Say(deep ? "Có file bị thiếu hoặc hỏng. Bấm nút bên dưới để tải lại."
                                 : "Có bản cập nhật game. Bấm Cập nhật để tải về và cài.", false);
                }
            });
        }) { IsBackground = true }.Start();
    }

    void ChooseGameDir()
    {
        if (syncing) return;
        using (FolderBrowserDialog fb = new FolderBrowserDialog
        {
            Description = "Chọn thư mục đã cài " + cur.Title + " (có file fifazf.exe), hoặc thư mục trống để cài mới.",
            ShowNewFolderButton = true
        })
        {
            if (gameDir != null) fb.SelectedPath = gameDir;
            if (fb.ShowDialog(this) != DialogResult.OK) return;
            string d = fb.SelectedPath;
            // A folder the current engine accepts is adopted and saved under that engine's own
            // key. Any unfinished install is forgotten.
            if (IsGame(d))
            {
                gameDir = d;
                ini.Set(cur.IniKey, d);
                ini.Save();
                pendingInstall = null;
                Say("Đã chọn thư mục game: " + d, false);
                if (inGame) RefreshGameAsync(false);
                return;
            }
            // The game executable is present but this engine's `IsGame` refused the folder, so it
            // is reported as the other engine's game.
            if (File.Exists(Path.Combine(d, "fifazf.exe")))
            {
                Say("Thư mục này là game " + (cur.Is14 ? "Engine11" : "Engine14") + ", không phải " + cur.Title + ". Chọn thư mục khác.", true);
                return;
            }
            if (!inGame)
            {
                Say("Thư mục này chưa có game. Đăng nhập rồi bấm \"Cài đặt " + cur.Title + "\".", false);
                return;
            }
            // In the game view, a folder without the game offers a fresh install at the path
            // `InstallPath` chooses.
            if (MessageBox.Show(this, "Thư mục này chưa có game.\n\nTải và cài " + cur.Title + " vào:\n"
                + InstallPath(d) + " ?", "O3 Memories", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                StartInstall(InstallPath(d));
        }
    }

    string InstallPath(string d)
    {
        // The folder is used as-is when it is empty or already carries the engine's folder name.
        // For example, a non-empty "D:\Games" becomes "D:\Games\" + `cur.Folder`.
        bool empty = Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any();
        string name = Path.GetFileName(d.TrimEnd('\\'));
        // thư mục trống hoặc đã mang tên thư mục game thì cài thẳng vào đó
        bool legacyFork = name.Equals(cur.Folder, StringComparison.OrdinalIgnoreCase)
            || (cur.Is14 && name.Equals("FO3_Legacy", StringComparison.OrdinalIgnoreCase));
        return (empty || legacyFork) ? d : Path.Combine(d, cur.Folder);
    }

    string DefaultInstallDir()
    {
        string sub = @"Games\" + cur.Folder;
        try
        {
            DriveInfo c = new DriveInfo("C");
            // `C:` is used when it has more than `NeedGb`+1 GiB free; otherwise the fixed drive
            // with the most free space. For example, `NeedGb` 7 needs over 8 GiB on `C:`. Any
            // error falls back to `C:`.
            if (c.IsReady && c.AvailableFreeSpace > (long)(cur.NeedGb + 1) << 30) return @"C:\" + sub;
            DriveInfo roomy = DriveInfo.GetDrives()
                .Where(x => x.DriveType == DriveType.Fixed && x.IsReady)
                .OrderByDescending(x => x.AvailableFreeSpace).First();
            return Path.Combine(roomy.RootDirectory.FullName, sub);
        }
        catch (Exception) { return @"C:\" + sub; }
    }

    void InstallGame()
    {
        string def = DefaultInstallDir();
        DialogResult r = MessageBox.Show(this, "Cài " + cur.Title + " vào:\n" + def
            + "\n\n(cần khoảng " + cur.NeedGb + " GB trống)\n\nYes = cài ở đây · No = chọn thư mục khác",
            "Cài đặt " + cur.Title, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (r == DialogResult.Yes) StartInstall(def);
        else if (r == DialogResult.No) ChooseGameDir();
    }

    void StartInstall(string d)
    {
        // Any character above 127 rejects the path before anything is created.
        if (d.Any(ch => ch > 127))
        {
            Say("Đường dẫn cài đặt chỉ được dùng chữ không dấu: " + d, true);
            return;
        }
        try { Directory.CreateDirectory(d); }
        catch (Exception) { Say("Không tạo được thư mục " + d + ". Chọn chỗ khác (ví dụ ổ D:).", true); return; }
        syncing = true;
        busy = "Đang chuẩn bị…";
        UpdateGameUi();
        new System.Threading.Thread(() =>
        {
            try
            {
                // The worker lists the missing files, then requires their size plus 700 MiB free
                // on the target drive. Only then does it hand over to `Fetch` on the UI thread.
                List<GameSync.Item> todo = GameSync.Missing(d, GameSync.Manifest(), false, null, Stop);
                long need = todo.Sum(i => i.Size) + (700L << 20); // chừa thêm 700 MB
                long free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(d))).AvailableFreeSpace;
                // The size shows whole GiB and a tenths digit from the leftover MiB divided by
                // 103. For example, 6656 MiB gives 6 and 512/103 = 4, so "6,4 GB".
                if (free < need) throw new Exception("ổ đĩa không đủ chỗ: cần " + (need >> 30) + "," + (need >> 20) % 1024 / 103 + " GB, còn " + (free >> 30) + " GB");
                Ui(() => Fetch(d, todo, true));
            }
            catch (Exception ex)
            {
                Ui(() =>
                {
                    syncing = false;
                    busy = null;
                    UpdateGameUi();
                    Say("Không cài được: " + ex.Message, true);
                });
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Runs both installs and updates. Updates refuse while the game is open; installs skip that
    /// check. Progress goes to the UI, and start/progress/end events go to the install report.
    /// </summary>
    void Fetch(string d, List<GameSync.Item> todo, bool install)
    {
        if (!install && GameRunning())
        {
            Say(CloseGameFirst, true);
            return;
        }
        syncing = true;
        cancelReq = false;
        busy = (install ? "Đang cài đặt… 0%" : "Đang cập nhật… 0%");
        UpdateGameUi();
        DateTime t0 = DateTime.UtcNow;
        string verb = install ? "Đang cài đặt… " : "Đang cập nhật… ";
        // Report kind is "install", "repair" (after a deep check) or "update", with "11" appended
        // for engine 11.
        InstallReport report = new InstallReport(account, ikey,
            (install ? "install" : pendingDeep ? "repair" : "update") + (cur.Is14 ? "" : "11"));
        // The engine is taken at start, so the completion saves the folder under the engine that
        // downloaded.
        Engine eng = cur;
        long lastGot = 0, lastTotal = 0;
        new System.Threading.Thread(() =>
        {
            string err = null;
            try
            {
                // many files: fetch packages first; Packs() is null when the server has none
                List<GameSync.Pack> usePacks = null;
                List<GameSync.Item> rest = todo;
                // Only lists of 2000 files or more try packages. `PlanPacks` splits the work into
                // packages plus the files still fetched one by one.
                if (todo.Count >= 2000)
                {
                    List<GameSync.Pack> packs = GameSync.Packs();
                    if (packs != null) GameSync.PlanPacks(todo, packs, out usePacks, out rest);
                }
                long packBytes = usePacks == null ? 0 : usePacks.Sum(p => p.Size);
                long total = packBytes + rest.Sum(i => i.Size);
                lastTotal = total;
                report.Send("start", 0, total, null);
                Action<long, string> show = (got, what) =>
                {
                    lastGot = got;
                    report.Send("progress", got, total, null);
                    // Elapsed time is at least 1 second. For example, 50 MiB after 10 s gives 5.0
                    // MB/s; with 550 MiB total, 500 MiB remain, so the ETA is 100 s "00:01:40" and
                    // the button reads 9%.
                    double el = Math.Max(1, (DateTime.UtcNow - t0).TotalSeconds);
                    double bps = got / el;
                    int pct = total > 0 ? (int)Math.Min(100, got * 100 / total) : 100;
                    string eta = bps > 0 ? TimeSpan.FromSeconds(Math.Max(0, total - got) / bps).ToString(@"hh\:mm\:ss") : "";
                    Progress((got >> 20) + " / " + (total >> 20) + " MB · " + (bps / 1048576.0).ToString("0.0")
                        + " MB/s · còn " + eta + " · " + what, verb + pct + "%");
                };
                // Packages go first. `FetchPacks` returns the files still missing, and their byte
                // count is offset by the package bytes in the shared progress.
                if (usePacks != null && usePacks.Count > 0)
                    rest = GameSync.FetchPacks(d, todo, usePacks,
                        (g, i, n) => show(g, "gói " + i + "/" + n), Stop);
                GameSync.Fetch(d, rest, (got, files) => show(packBytes + got, files + "/" + rest.Count + " file"), Stop);
            }
            catch (Exception ex) { err = ex.Message; }
            Ui(() =>
            {
                // Read before `cancelReq` is reset, so the report and the message can tell a user
                // stop from a failure.
                bool stopped = cancelReq;
                syncing = false;
                busy = null;
                cancelReq = false;
                if (err != null) report.Send(stopped? "cancel": "error", lastGot, lastTotal, stopped? null: err);
                else
                    report.Send("done", lastTotal, lastTotal, null);
                if (err != null)
                {
                    if (install)
                    {   // keep the downloaded files but forget the path: the install resumes later
                        gameDir = null;
                        pendingInstall = d;
                    }
                    UpdateGameUi();
                    if (stopped)
                        Say("Đã dừng tải. Bấm Tiếp tục để tải tiếp, phần đã tải vẫn giữ.", false);
                    else
                        Say("Dừng giữa chừng: " + Friendly(err) + ". Bấm nút để tải tiếp (file đã tải được giữ lại).", true);
                }
                else
                {
                    // On success the folder is saved under the engine's own ini key, and any
                    // resume path is cleared.
                    gameDir = d;
                    ini.Set(eng.IniKey, d);
                    ini.Save();
                    pendingInstall = null;
                    // vừa cài đủ gói = đã có đủ bản vá trong danh sách lúc đó
                    if (install && eng.Is14 && upd != null)
                    {
                        try { Updater.MarkInstalled(d, upd.All.Select(Updater.Id)); }
                        catch (Exception) { }
                    }
                    pending = null;
                    // Re-applies the language choice, since the download may have replaced the
                    // language file.
                    ApplyLanguage(lang);
                    UpdateGameUi();
                    Say(install ? "Đã cài xong " + eng.Title + ". Bấm Chơi để vào sân!" : "Đã cập nhật xong.", false);
                }
            });
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Posts to the UI thread without waiting and drops the call once closing. An exception from a
    /// form whose handle is gone is swallowed.
    /// </summary>
    void Ui(Action a)
    {
        try { if (!closing) BeginInvoke(a); }
        catch (Exception) { } // form already closing
    }

    /// <summary>
    /// Callable from any thread. The button text is shown as-is, and its first "N%" sets the bar
    /// while syncing. For example, "Đang cài đặt… 42%" gives 0.42, and "3.5 MB/s" in the text
    /// becomes the speed label.
    /// </summary>
    void Progress(string text, string button)
    {
        Ui(() =>
        {
            if (button != null) { busy = button; if (!inGame && !play.Enabled) play.Text = button; }
            if (text != null) Say(text, false);
            // parse percent & speed for the progress bar
            System.Text.RegularExpressions.Match pct = button != null
                ? System.Text.RegularExpressions.Regex.Match(button, @"(\d+)%") : null;
            System.Text.RegularExpressions.Match spd = text != null
                ? System.Text.RegularExpressions.Regex.Match(text, @"[\d.,]+ MB/s") : null;
            if (syncing && pct != null && pct.Success) progress = int.Parse(pct.Groups[1].Value) / 100f;
            if (syncing && spd != null && spd.Success) speed = spd.Value;
            UpdateGameUi();
        });
    }

    /// <summary>
    /// Checks the manifest again before launching. A newer launcher or pending engine 14 patches
    /// stop the launch with a prompt. A failed check still tries to log in, leaving the version
    /// check to the server.
    /// </summary>
    void PlayGame()
    {
        string exe = Path.Combine(gameDir, "fifazf.exe");
        if (!File.Exists(exe)) { Say("Không thấy fifazf.exe trong thư mục game.", true); return; }
        checking = true;
        busy = "Đang kiểm tra cập nhật…";
        UpdateGameUi();
        new System.Threading.Thread(() =>
        {
            Updater u = null;
            string err = null;
            try { u = new Updater(dir, gameDir, ManifestUrl, Progress) { AutoLauncher = false }; u.Run(); }
            catch (Exception ex) { err = ex.Message; }
            Ui(() =>
            {
                checking = false;
                busy = null;
                if (err == null && u.NewLauncher != null)
                {
                    UpdateGameUi();
                    AskLauncherUpdate(); // bản game mới đi kèm launcher mới
                }
                else if (err == null && cur.Is14 && u.Pending.Count > 0)
                {
                    upd = u; // đã kéo sẵn: ô thông báo không cần kéo lại
                    UpdateGameUi();
                    if (UpdateDialog.Ask(this, "Có bản cập nhật game", "Phải cập nhật trước khi vào game:\n\n"
                        + string.Join("\n", u.Pending.Select(p => "• " + Updater.Id(p) + (Updater.Title(p) != "" ? " – " + Updater.Title(p) : "")))
                        + "\n\nDung lượng: " + Mb(u.Pending.Sum(p => Updater.Size(p))), "Cập nhật", Glyph.Download))
                        InstallPatches();
                }
                else if (err != null) Login(exe); // không kéo được bản cập nhật: vẫn cho đăng nhập, máy chủ sẽ kiểm tra launcher
                else Login(exe);
            });
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Runs on the UI thread and blocks it during the login call; the `Refresh` below paints the
    /// busy label first. On success it writes the game files, starts the game with the session
    /// token, and tracks the process.
    /// </summary>
    void Login(string exe)
    {
        checking = true;
        busy = "Đang đăng nhập…";
        UpdateGameUi();
        bigBtn.Refresh(); // gọi máy chủ đồng bộ: vẽ nhãn mới trước
        try
        {
            var r = Api.Call("/launcher/login", new Dictionary<string, object>
            {
                { "username", user.Box.Text.Trim() }, { "password", pass.Box.Text },
                { "launcher", Updater.Current }, { "game", cur.Is14 ? Updater.GameVersion(gameDir) : "v1.0.0" }
            }, cur.Api); // Engine11 đăng nhập vào cổng riêng của Engine11
            checking = false;
            busy = null;
            if (!Api.Ok(r))
            {
                string why = Api.Str(r, "reason");
                UpdateGameUi();
                // Treated as an update demand when the server flags one or the reason mentions
                // updating or being out of date. The reason text then picks a launcher or game
                // update.
                if (Api.Str(r, "update") == "True" || why.Contains("cập nhật") || why.Contains("đã cũ"))
                {
                    if (UpdateDialog.Ask(this, "Có bản cập nhật mới", why + "\n\nBấm Cập nhật để tải ngay.",
                        "Cập nhật", Glyph.Download))
                    {
                        if (why.Contains("launcher")) RunLauncherUpdate();
                        else RefreshGameAsync(false);
                    }
                    else Say("Chưa cập nhật nên chưa vào game được.", false);
                    return;
                }
                Say(why, true);
                return;
            }
            string token = Api.Str(r, "token");
            string gameServer = cur.GameAddr;
            ApplyLanguage(lang); // ngôn ngữ áp vào file trước khi game đọc
            // cấu hình tay cầm cho game
            List<string> gpFixed = Gamepads.Fix(gameDir);
            Size sz = GraphicsIni.ScreenSize();
            string gfxErr = ScreenMode(sz); // bật toàn màn hình/cửa sổ đúng theo menu, đúng kích thước màn hình
            // The current process id, game server, token, screen size and the engine's region fill
            // the placeholders. For example, a 1920×1080 screen gives "maxwidth 1920 maxheight
            // 1080".
            string args = string.Format(
                "pid {0} gameserver {1} protocol http dumptruck 127.0.0.1 dbglog 1 region {5} token {2} accnt 1 dlang 0 maxwidth {3} maxheight {4} maxquality 3",
                Process.GetCurrentProcess().Id, gameServer, token, sz.Width, sz.Height, cur.Region);
            ProcessStartInfo psi;
            if (cur.Is14)
            {
                // Engine 14 starts directly, with a compatibility-layer environment variable that
                // runs it as the invoker. That needs `UseShellExecute` off so the environment can
                // be set.
                psi = new ProcessStartInfo(exe, args) { WorkingDirectory = gameDir, UseShellExecute = false };
                psi.EnvironmentVariables["__COMPAT_LAYER"] = "RunAsInvoker";
            }
            else // Engine11: chạy qua shell, có thể hỏi quyền admin
                psi = new ProcessStartInfo(exe, args) { WorkingDirectory = gameDir, UseShellExecute = true };
            Process proc;
            try { proc = Process.Start(psi); }
            catch (System.ComponentModel.Win32Exception w)
            {
                if (w.NativeErrorCode != 1223) throw; // 1223 = người dùng hủy hộp UAC
                running = false;
                UpdateGameUi();
                Say(cur.Title + " cần quyền quản trị (admin) để chạy: bấm Chơi lại rồi chọn Yes.", true);
                return;
            }
            running = true;
            UpdateGameUi();
            GameRunningChanged();
            Say((gpFixed.Count > 0 ? "Đã cài tay cầm " + string.Join(", ", gpFixed) + " cho game. " : "")
                + (gfxErr != null ? "Không đổi được chế độ màn hình (graphics.ini chỉ đọc hoặc đang bị khóa). " : "")
                + "Giữ cửa sổ game ở trên cùng trong lúc tải.", false);
            // The launcher minimizes while the game runs. The `Exited` handler restores it and
            // clears `running`.
            WindowState = FormWindowState.Minimized;
            // Without `EnableRaisingEvents`, `Exited` never fires and `running` would stay set.
            proc.EnableRaisingEvents = true;
            proc.Exited += (s, e) => Ui(() =>
            {
                running = false;
                WindowState = FormWindowState.Normal;
                UpdateGameUi();
                GameRunningChanged();
                Say("Game đã thoát.", false);
            });
        }
        catch (Exception ex)
        {
            checking = false;
            busy = null;
            running = false;
            UpdateGameUi();
            Say(ex is WebException ? "Không kết nối được máy chủ. Kiểm tra mạng rồi thử lại." : "Không vào được game: " + ex.Message, true);
        }
    }

    // ghi chế độ màn hình vào graphics.ini; lỗi thì ghi log
    string ScreenMode(Size sz)
    {
        // Returns null on success. The caller only mentions a failure; the details go to the log.
        string err = GraphicsIni.Apply(Path.Combine(gameDir, "graphics.ini"), Fullscreen, sz, cur.GfxDefault);
        if (err != null) Program.Log(cur.Title + " graphics.ini (" + (Fullscreen ? "fullscreen" : "window") + ", screen " + sz.Width + "x" + sz.Height + ") not written: " + err);
        return err;
    }

    void ApplyLanguage(string code)
    {
        try
        {
            // Keeps the original Thai file as a one-time backup. "th" restores that backup. Other
            // codes copy the matching file, falling back to the "vi" file. For example, "en"
            // copies "LANGUAGESTRING_THA.en.json" over the live file.
            if (gameDir == null || !cur.Is14) return; // ngôn ngữ trong game: chỉ Engine14 có bộ json vi/en/th
            string ext = Path.Combine(gameDir, @"data\ui\external");
            string tha = Path.Combine(ext, "LANGUAGESTRING_THA.json");
            string orig = Path.Combine(ext, "LANGUAGESTRING_THA.orig.json");
            if (!File.Exists(orig) && File.Exists(tha)) File.Copy(tha, orig);
            string srcF = (code == "th") ? orig : Path.Combine(ext, "LANGUAGESTRING_THA." + code + ".json");
            if (!File.Exists(srcF)) srcF = Path.Combine(ext, "LANGUAGESTRING_THA.vi.json");
            if (File.Exists(srcF)) File.Copy(srcF, tha, true);
        }
        catch (Exception) { /* file không được phép ghi: game chạy tiếng gốc */ }
    }

    // Tạo lối tắt launcher trên Desktop một lần
    void EnsureDesktopShortcut()
    {
        try
        {
            // Creates the shortcut through late-bound COM on "WScript.Shell". It is skipped when
            // either known shortcut name already exists, so a shortcut the user deleted is not
            // recreated under the other name.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string lnk = Path.Combine(desktop, "O3 Memories.lnk");
            if (File.Exists(Path.Combine(desktop, "O3 Memories.lnk")) || File.Exists(Path.Combine(desktop, "FO3 Legacy.lnk")))
                return;   // có thể đã được user sửa/xóa: chỉ tạo một lần
            string exe = Application.ExecutablePath;
            Type sh = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(sh);
            object lk = sh.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type t = lk.GetType();
            t.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, lk, new object[] { exe });
            t.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, lk, new object[] { dir.TrimEnd('\\') });
            t.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, lk, new object[] { "O3 Memories Community - đăng nhập và vào game" });
            t.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, lk, new object[] { exe + ",0" });
            t.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, lk, null);
            // Stores the executable path the shortcut was made for.
            ini.Set("shortcut", exe);
            ini.Save();
        }
        catch (Exception) { /* không có Desktop hoặc bị chặn: không cần icon */ }
    }

    /// <summary>
    /// Encrypts for the current Windows user and Base64-encodes the result for the ini. "" stays
    /// "", so an empty stored value always means no saved password.
    /// </summary>
    static string Protect(string s)
    {
        if (s == "") return "";
        return Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
            Encoding.UTF8.GetBytes(s), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
    }

    static string Unprotect(string s)
    {
        try
        {
            return s == "" ? "" : Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                Convert.FromBase64String(s), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// When set, `Shown` runs the self-test instead of normal startup, and this path is where the
    /// PNG is written.
    /// </summary>
    public string SelfTest;  // --selftest: tự đăng nhập, chụp ảnh, thoát

    /// <summary>
    /// Logs in with the saved credentials and polls every 500 ms. It captures once work is idle and
    /// at least 3 s have passed, or after 90 s regardless. It writes a PNG plus a text summary,
    /// then closes.
    /// </summary>
    void RunSelfTest()
    {
        CheckServerAsync();
        DoLogin();
        DateTime t0 = DateTime.UtcNow;
        Timer t = new Timer { Interval = 500 };
        t.Tick += (s, e) =>
        {
            double el = (DateTime.UtcNow - t0).TotalSeconds;
            bool ready = (inGame ? !checking && !syncing : !loggingIn) && el > 3;
            if (!ready && el < 90) return;
            t.Stop();
            using (Bitmap bmp = new Bitmap(Width, Height))
            {
                Render(this, bmp);
                bmp.Save(SelfTest, System.Drawing.Imaging.ImageFormat.Png);
            }
            File.WriteAllText(SelfTest + ".txt",
                "inGame=" + inGame + "\nstatus=" + (inGame ? msgLbl.Text : status.Text)
                + "\nstate=" + stateLbl.Text + " / " + detailLbl.Text
                + "\ng14=" + g14.Sub + "\nbig=" + bigBtn.Text + " enabled=" + bigBtn.Enabled
                + "\nonline=" + onlineLbl.Text + "\nnews0=" + cards[0].Title + "\n",
                Encoding.UTF8);
            Close();
        };
        t.Start();
    }

    /* ---------- Xã hội / bạn bè ------------------------------------------ */

    string SocialBase { get { return ini.Get("social", "https://launcher-home.example/social/"); } }

    /// <summary>
    /// Replaces any previous session. A new client, stop event and generation start, and the list
    /// shows "connecting" until `SocialLoop` delivers state. No password means no connection.
    /// </summary>
    void StartSocial(string name, string pw)
    {
        StopSocial(false);
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(pw)) return;
        SocialClient c = new SocialClient(SocialBase, name, pw);
        System.Threading.ManualResetEvent stop = new System.Threading.ManualResetEvent(false);
        social = c;
        socialStop = stop;
        socialUp = false;
        stateCursor = -1;
        recentEvents.Clear();
        int gen = socialGen = socialGen + 1;
        flist.Data = null;
        flist.Note = "Đang kết nối máy chủ bạn bè…";
        flist.Rebuild();
        SetSelfStatus();
        new System.Threading.Thread(() => SocialLoop(c, gen, stop)) { IsBackground = true, Name = "o3-social" }.Start();
    }

    /// <summary>
    /// Incrementing the generation makes an in-flight call discard itself. The stop event wakes a
    /// waiting loop, open chats close, and the logout call runs on its own thread. Only shutdown
    /// waits for it, up to 2 s.
    /// </summary>
    void StopSocial(bool wait)
    {
        // bump gen so an in-flight call discards itself instead of raising errors on the dying client
        SocialClient old = social;
        social = null;
        socialGen++;
        socialUp = false;
        sdata = null;
        recentEvents.Clear();
        if (socialStop != null) { socialStop.Set(); socialStop = null; }
        foreach (ChatForm f in chats.Values.ToList()) { try { f.Close(); } catch (Exception) { } }
        chats.Clear();
        if (toast != null && !toast.IsDisposed) toast.Hide();
        if (flist != null && !closing)
        {
            flist.Data = null;
            flist.Note = "Đang kết nối máy chủ bạn bè…";
            flist.Rebuild();
        }
        if (old == null) return;
        old.AbortPoll();
        // A client that never logged in has no session to end, so no logout call is made.
        if (string.IsNullOrEmpty(old.Token)) return;
        System.Threading.Thread th = new System.Threading.Thread(() =>
        {
            try { old.Call("POST", "logout", null, 2500, false); }
            catch (Exception) { }
        }) { IsBackground = true };
        th.Start();
        if (wait) th.Join(2000);
    }

    /// <summary>
    /// Runs on its own thread until the generation changes or the window closes. It logs in when
    /// there is no token, fetches a full state when `snap` is set, then long-polls for events from
    /// `cursor`.
    /// </summary>
    void SocialLoop(SocialClient c, int gen, System.Threading.ManualResetEvent stop)
    {
        long cursor = -1;
        bool snap = true;
        int backoff = 2;
        int authFails = 0;
        DateTime lastBeat = DateTime.MinValue;
        while (gen == socialGen && !closing)
        {
            try
            {
                if (string.IsNullOrEmpty(c.Token))
                {
                    Dictionary<string, object> lg = c.Login();
                    if (gen != socialGen) return;
                    if (!Api.Ok(lg))
                    {
                        int code = SocialClient.Status(lg);
                        string why = Api.Str(lg, "reason");
                        // Rejected credentials are retried at most 3 times, 20 s apart, then the
                        // loop stops and asks the user to log in again.
                        if (code == 401)   // sai mật khẩu / bị khóa: thử lại tối đa 3 lần rồi dừng
                        {
                            if (++authFails >= 3) { Ui(() => SocialLost(gen, "Không đăng nhập được máy chủ bạn bè (" + why + "). Đăng xuất rồi đăng nhập lại.")); return; }
                            stop.WaitOne(20000);
                        }
                        else
                        {
                            Ui(() => SocialLost(gen, code == 429 ? why : "Chưa kết nối được máy chủ bạn bè. Launcher sẽ tự thử lại sau ít phút."));
                            // Rate limiting (429) waits 5 minutes and shows the server's reason.
                            // Other failures wait 2 minutes. The stop event cuts either wait
                            // short.
                            stop.WaitOne(code == 429 ? 300000 : 120000);
                        }
                        continue;
                    }
                    snap = true;
                    lastBeat = DateTime.MinValue;
                    authFails = 0;
                }
                if (snap)
                {
                    Dictionary<string, object> r = c.Call("GET", "state", null, 15000, false);
                    // An expired session clears the token, so the next pass logs in again before
                    // retrying.
                    if (SocialClient.Status(r) == 401) { c.Token = null; continue; } // phiên hết hạn: đăng nhập lại
                    if (!Api.Ok(r)) throw new System.Net.WebException(Api.Str(r, "reason"));
                    long at = J.L(r, "cursor");
                    snap = false;
                    SocialData data = SocialData.Parse(r);
                    // The UI applies the snapshot only if the generation still matches.
                    // `ApplySocialState` also ignores it if a newer cursor was already applied.
                    Ui(() => { if (gen == socialGen) ApplySocialState(data, at); });
                    cursor = at;
                }
                // At most one heartbeat per 55 s, sent before each long poll so the presence
                // status stays fresh.
                if ((DateTime.UtcNow - lastBeat).TotalSeconds >= 55) { lastBeat = DateTime.UtcNow; Heartbeat(c); }
                // The server may hold the poll 25 s, so the client allows 40 s before timing out.
                Dictionary<string, object> e = c.Call("GET", "events?since=" + cursor + "&timeout=25", null, 40000, true);
                if (gen != socialGen) return;
                if (SocialClient.Status(e) == 401) { c.Token = null; continue; } // phiên hết hạn: đăng nhập lại
                if (!Api.Ok(e)) throw new System.Net.WebException(Api.Str(e, "reason"));
                // The next pass fetches a full state before polling again.
                if (J.B(e, "reset")) snap = true;
                cursor = J.L(e, "cursor");
                List<Dictionary<string, object>> list = J.A(e, "events");
                if (list.Count > 0) Ui(() => { if (gen == socialGen) OnSocialEvents(list); });
                backoff = 2;
            }
            catch (Exception)
            {
                // A failure after the session was replaced or the window closed just ends the
                // thread. Otherwise the wait doubles 2, 4, 8, 16, 32, then stays at 60 s, and the
                // next pass starts with a full state.
                if (gen != socialGen || closing) return;
                Ui(() => SocialLost(gen, "Mất kết nối máy chủ bạn bè, đang thử lại…"));
                stop.WaitOne(backoff * 1000);
                backoff = Math.Min(backoff * 2, 60);
                snap = true;
            }
        }
    }

    /// <summary>
    /// Sends the current status and game. Errors are ignored because the loop sends the next
    /// heartbeat 55 s later.
    /// </summary>
    void Heartbeat(SocialClient c)
    {
        try { c.Call("POST", "heartbeat", new Dictionary<string, object> { { "status", socialStatus }, { "game", socialGame } }, 10000, false); }
        catch (Exception) { }
    }

    /// <summary>
    /// Sets "ingame" and the engine id while the game runs, otherwise "online" and "". The
    /// heartbeat is sent on the thread pool at once, and only when a session token exists.
    /// </summary>
    void GameRunningChanged()
    {
        socialStatus = running ? "ingame" : "online";
        socialGame = running ? cur.Id : "";
        SetSelfStatus();
        SocialClient c = social;
        if (c != null && !string.IsNullOrEmpty(c.Token)) System.Threading.ThreadPool.QueueUserWorkItem(delegate { Heartbeat(c); });
    }

    void SetSelfStatus()
    {
        if (onlineLbl == null) return;
        // Snapshot mode always shows the live status. Otherwise it shows "connecting" while a
        // client exists but has no data yet, and "offline" when there is none.
        if (snapshot || (social != null && socialUp))
        {
            string s = running ? "ingame" : "online";
            onlineLbl.Text = "●  " + Social.StatusText(s);
            onlineLbl.ForeColor = Social.StatusColor(s);
        }
        else
        {
            onlineLbl.Text = social != null ? "●  Đang kết nối…" : "●  Ngoại tuyến";
            onlineLbl.ForeColor = Theme.Dim;
        }
    }

    /// <summary>
    /// Ignored for an old generation. When a list is already shown, it stays and only the status
    /// dot changes; without data, the reason replaces the list.
    /// </summary>
    void SocialLost(int gen, string why)
    {
        if (gen != socialGen) return;
        socialUp = false;
        SetSelfStatus();
        if (sdata == null)
        {
            flist.Note = why;
            flist.Rebuild();
        }
    }

    void ApplySocialState(SocialData d, long cursor)
    {
        // Snapshots arriving out of order are dropped by cursor. Events newer than the snapshot
        // are replayed over it. For example, cursor 100 with stored events 99, 101 and 102 replays
        // 101 and 102.
        if (cursor < stateCursor) return;
        stateCursor = cursor;
        sdata = d;
        socialUp = true;
        foreach (Dictionary<string, object> e in recentEvents.ToList()) if (J.L(e, "id") > cursor) ApplyEvent(e, true);
        flist.Data = sdata;
        flist.Rebuild();
        foreach (ChatForm f in chats.Values) f.SetStatus(sdata.StatusOf(f.Peer));
        SetSelfStatus();
    }

    /// <summary>
    /// Fetches a full state after an event the client cannot apply on its own. The result passes
    /// through the same cursor check as the loop's snapshots.
    /// </summary>
    void ReloadSocialAsync()
    {
        SocialAsync(c => c.Call("GET", "state", null, 15000, false), r =>
        {
            if (Api.Ok(r)) ApplySocialState(SocialData.Parse(r), J.L(r, "cursor"));
        });
    }

    void OnSocialEvents(List<Dictionary<string, object>> list)
    {
        socialUp = true;
        bool needSync = false;
        foreach (Dictionary<string, object> e in list)
        {
            recentEvents.Add(e);
            if (ApplyEvent(e, false)) needSync = true;
        }
        // Past 300 stored events, only the newest 200 are kept, so replay stays short and memory
        // stays bounded.
        if (recentEvents.Count > 300) recentEvents.RemoveRange(0, recentEvents.Count - 200);
        // Events that arrive before the first snapshot are only stored; they are applied when the
        // state arrives.
        if (sdata == null) return;
        flist.Rebuild();
        SetSelfStatus();
        if (needSync) ReloadSocialAsync();
    }

    // Trả về true nếu cần kéo lại toàn bộ state
    bool ApplyEvent(Dictionary<string, object> e, bool replay)
    {
        string kind = J.S(e, "kind");
        if (kind == "notice")   // thông báo admin
        {
            if (!replay) { noticeEvents++; FetchNewsAsync(); }   // tải lại tin và thông báo
            return false;
        }
        if (sdata == null) return false;
        Dictionary<string, object> d = J.D(e, "data");
        switch (kind)
        {
            case "message":
                NewMessage(SocialMsg.Parse(d), replay);
                return false;
            case "presence":
            {
                string n = J.S(d, "name"), st = J.S(d, "status");
                foreach (SocialPeer p in sdata.Friends.Concat(sdata.Recent)) if (p.Name == n) p.Status = st;
                ChatForm f;
                if (chats.TryGetValue(n, out f)) f.SetStatus(st);
                return false;
            }
            case "read":
            {
                ChatForm f;
                if (chats.TryGetValue(J.S(d, "by"), out f)) f.View.SeenUpTo(J.L(d, "upto"));
                return false;
            }
            case "request":
                if (!replay) Notify(J.S(d, "from"), J.S(d, "from"), "Muốn kết bạn với bạn", null);
                return !replay;
            default:
                return !replay;
        }
    }

    void NewMessage(SocialMsg m, bool replay)
    {
        // Ignored before the first snapshot or when the id is 0.
        if (sdata == null || m.Id == 0) return;
        bool mine = m.From == sdata.Me;
        bool request = !mine && m.Request;
        string peer = mine ? m.To : m.From;
        ChatForm chat;
        chats.TryGetValue(peer, out chat);
        if (chat != null)
        {
            chat.View.Add(m);
            if (request) chat.Info(RequestNote, false);
        }
        SocialPeer p = sdata.Conv(peer) ?? sdata.Req(peer);
        // A message whose id is not above the peer's last seen id was already applied, for example
        // on replay, so the list is not changed twice.
        if (p != null && p.LastId >= m.Id) return;
        if (p == null) p = new SocialPeer { Name = peer, Friend = sdata.Friend(peer) != null, Status = sdata.StatusOf(peer) };
        // trả lời tin nhắn chờ: cuộc trò chuyện đó chuyển vào Gần đây
        sdata.Recent.Remove(p);
        sdata.Requests.Remove(p);
        (request ? sdata.Requests : sdata.Recent).Insert(0, p);
        p.LastId = m.Id;
        p.LastAt = m.At;
        p.LastText = m.Text;
        p.LastFrom = m.From;
        if (mine) return;
        // An unread count is added only when the chat is not the active window; otherwise the
        // message is marked read at once. Requests and replayed messages add to the count but
        // raise no toast.
        if (chat != null && chat.IsActiveChat) MarkRead(peer, m.Id);
        else
        {
            p.Unread++;
            SocialPeer f = sdata.Friend(peer);
            if (f != null) f.Unread++;
            if (!replay && !request) Notify(peer, peer, m.Text, chat);
        }
    }

    static void FlashWin(Form f)
    {
        try
        {
            // Does nothing when the form is missing, disposed, has no handle or is already active,
            // so an open conversation does not flash.
            if (f == null || f.IsDisposed || !f.IsHandleCreated || Form.ActiveForm == f) return;
            FLASHWINFO fi = new FLASHWINFO { hwnd = f.Handle, dwFlags = 2 /*FLASHW_TRAY*/ | 12 /*FLASHW_TIMERNOFG*/, uCount = 3 };
            fi.cbSize = (uint)Marshal.SizeOf(fi);
            FlashWindowEx(ref fi);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Flashes the chat window when one is open, else the main window when it is not active. No
    /// toast appears while the game runs or in snapshot mode. The toast is created once and reused.
    /// </summary>
    void Notify(string who, string head, string text, ChatForm ch)
    {
        if (ch != null) FlashWin(ch);
        else if (Form.ActiveForm != this) FlashWin(this);
        if (running || snapshot) return;
        if (toast == null || toast.IsDisposed)
        {
            toast = new Toast();
            toast.Clicked += (n) =>
            {
                // Clicking a toast from a friend opens that chat. Any other toast restores and
                // activates the main window.
                if (sdata != null && sdata.Friend(n) != null) OpenChat(n);
                else { if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate(); }
            };
        }
        toast.Pop(who, head, text);
    }

    /// <summary>
    /// Clears the unread count locally at once, before the server call, so the list updates without
    /// waiting. `ChatActivated` passes 0 as `upto`.
    /// </summary>
    void MarkRead(string peer, long upto)
    {
        if (sdata != null)
        {
            foreach (SocialPeer p in sdata.All) if (p.Name == peer) p.Unread = 0;
            flist.Rebuild();
        }
        SocialAsync(c => c.Call("POST", "read", new Dictionary<string, object> { { "with", peer }, { "upto", upto } }, 15000, false), null);
    }

    /// <summary>
    /// Each wrapper runs one friend-server call on the pool, and `SocialAsync` delivers the reply
    /// to `done` on the UI thread.
    /// </summary>
    public void TelegramInvite(Action<Dictionary<string, object>> done)
    {
        SocialAsync(c => c.Call("POST", "telegram/invite", null, 20000, false), done);
    }

    public void TelegramStatus(Action<Dictionary<string, object>> done)
    {
        SocialAsync(c => c.Call("GET", "telegram", null, 15000, false), done);
    }

    public void TelegramLink(Action<Dictionary<string, object>> done)
    {
        SocialAsync(c => c.Call("POST", "telegram/link", null, 20000, false), done);
    }

    /// <summary>
    /// Without a client or token, `done` gets a failure reply at once. Otherwise the call runs on
    /// the pool. A thrown exception becomes a failure reply, and `done` runs only if the generation
    /// has not changed.
    /// </summary>
    void SocialAsync(Func<SocialClient, Dictionary<string, object>> call, Action<Dictionary<string, object>> done)
    {
        SocialClient c = social;
        int gen = socialGen;
        if (c == null || string.IsNullOrEmpty(c.Token))
        {
            if (done != null) done(new Dictionary<string, object> { { "result", false }, { "reason", "Chưa kết nối máy chủ bạn bè." } });
            return;
        }
        System.Threading.ThreadPool.QueueUserWorkItem(delegate
        {
            Dictionary<string, object> r;
            try { r = call(c); }
            catch (Exception) { r = new Dictionary<string, object> { { "result", false }, { "reason", "Không kết nối được máy chủ bạn bè. Kiểm tra mạng rồi thử lại." } }; }
            if (done != null) Ui(delegate { if (gen == socialGen) done(r); });
        });
    }

    /* ---------- Cửa sổ chat ---------------------------------------------- */

    public void OpenChat(string peer)
    {
        // Reuses an open chat for the peer, restoring it if minimized.
        if (sdata == null || string.IsNullOrEmpty(peer)) return;
        ChatForm f;
        if (chats.TryGetValue(peer, out f) && !f.IsDisposed)
        {
            if (f.WindowState == FormWindowState.Minimized) f.WindowState = FormWindowState.Normal;
            f.Activate();
            return;
        }
        ChatForm ch = new ChatForm(this, peer, sdata.Me);
        // Uses the restore bounds while minimized. The chat opens to the right of the main window,
        // each new one offset 24 px more, wrapping after six.
        Rectangle pb = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        Rectangle wa = Screen.FromRectangle(pb).WorkingArea;          // không mở chat rơi ra ngoài màn hình
        int off = (chats.Count % 6) * 24;
        int cx = pb.Right + 8 + off, cy = pb.Top + 30 + off;
        // When the chat would pass the screen's right or bottom edge, it moves back inside the
        // working area, left of the main window's right edge by the margin.
        if (cx + ch.Width > wa.Right) cx = Math.Max(wa.Left, pb.Right - ch.Width - Gm - off);
        if (cy + ch.Height > wa.Bottom) cy = Math.Max(wa.Top, wa.Bottom - ch.Height);
        ch.Location = new Point(cx, cy);
        ch.SetStatus(sdata.StatusOf(peer));
        if (sdata.Req(peer) != null) ch.Info(RequestNote, false);
        ch.View.LoadOlder += () => LoadOlder(ch);
        chats[peer] = ch;
        ch.Show();
        LoadChat(ch);
    }

    /// <summary>
    /// Loads the newest 50 messages. The reply is ignored if the chat closed meanwhile. A failure
    /// shows the reason inside the chat.
    /// </summary>
    void LoadChat(ChatForm ch)
    {
        ch.View.Loading = true;
        ch.View.Invalidate();
        string peer = ch.Peer;
        SocialAsync(c => c.Call("GET", "messages?with=" + Uri.EscapeDataString(peer) + "&limit=50", null, 15000, false), r =>
        {
            if (ch.IsDisposed) return;
            if (!Api.Ok(r)) { ch.View.LoadFailed(); ch.Info(Api.Str(r, "reason"), true); return; }
            ch.View.SetAll(J.A(r, "messages").Select(x => SocialMsg.Parse(x)).ToList(), J.B(r, "more"));
            if (J.B(r, "request")) ch.Info(RequestNote, false);
        });
    }

    /// <summary>
    /// Asks for 50 messages before the oldest shown id and prepends them.
    /// </summary>
    void LoadOlder(ChatForm ch)
    {
        long first = ch.View.FirstId;
        string peer = ch.Peer;
        SocialAsync(c => c.Call("GET", "messages?with=" + Uri.EscapeDataString(peer) + "&limit=50&before=" + first,
            null, 15000, false), r =>
        {
            if (ch.IsDisposed) return;
            if (!Api.Ok(r)) { ch.View.LoadFailed(); return; }
            ch.View.AddOlder(J.A(r, "messages").Select(x => SocialMsg.Parse(x)).ToList(), J.B(r, "more"));
        });
    }

    /// <summary>
    /// Calls `MarkRead` only when some entry for this peer still has unread messages, which avoids
    /// a server call on every focus.
    /// </summary>
    public void ChatActivated(ChatForm ch)
    {
        if (sdata != null && sdata.All.Any(p => p.Name == ch.Peer && p.Unread > 0)) MarkRead(ch.Peer, 0);
    }

    public void ChatClosed(ChatForm ch)
    {
        ChatForm f;
        // The entry is removed only when it is this very window, so an older window closing does
        // not remove a newer one for the same peer.
        if (chats.TryGetValue(ch.Peer, out f) && f == ch) chats.Remove(ch.Peer);
    }

    public void SendChat(ChatForm ch, string text)
    {
        string peer = ch.Peer;
        // One client id is kept across the single retry, so the retried post carries the same id
        // as the first attempt.
        string cid = Guid.NewGuid().ToString("N");
        Dictionary<string, object> body = new Dictionary<string, object>
        {
            { "to", peer }, { "text", text }, { "client_id", cid }
        };
        SocialAsync(c =>
        {
            try { return c.Call("POST", "messages", body, 15000, false); }
            catch (System.Net.WebException) { System.Threading.Thread.Sleep(800); return c.Call("POST", "messages", body, 15000, false); }
        }, r =>
        {
            if (ch.IsDisposed) return;
            if (!Api.Ok(r))
            {
                string why = Api.Str(r, "reason");
                ch.Sent(null, why != "" ? why : "Không gửi được tin nhắn.");
                return;
            }
            SocialMsg m = SocialMsg.Parse(J.D(r, "message"));
            ch.Sent(m, null);
            // The returned message goes through `NewMessage` like a pushed one, so the list
            // updates before the event arrives. The event copy is then dropped by the `LastId`
            // check.
            NewMessage(m, false);
            flist.Rebuild();
        });
    }

    /* ---------- Bạn bè: tìm kiếm, hồ sơ, kết bạn, chặn, báo cáo ----------- */

    static ContextMenuStrip DarkMenu()
    {
        return new ContextMenuStrip
        {
            Renderer = new ToolStripProfessionalRenderer(new DarkColors()),
            ShowImageMargin = false,
            BackColor = Theme.Card, ForeColor = Theme.Fg, Font = Theme.F(400, 14)
        };
    }

    void SearchFriends(string q)
    {
        // The query is lowercased before sending, and the empty-result row quotes that lowercased
        // text.
        q = q.Trim().ToLowerInvariant();
        SocialAsync(c => c.Call("GET", "search?q=" + Uri.EscapeDataString(q), null, 15000, false), r =>
        {
            if (!Api.Ok(r))
            {
                flist.Flash(Api.Str(r, "reason"), true);
                return;
            }
            ContextMenuStrip m = DarkMenu();
            List<Dictionary<string, object>> list = J.A(r, "results");
            if (list.Count == 0) m.Items.Add(new ToolStripMenuItem("Không có tài khoản \"" + q + "\"") { Enabled = false });
            foreach (Dictionary<string, object> it in list)
            {
                string n = J.S(it, "name");
                Action act = null;
                string rel;
                // Each result gets one action that fits its relation. An outgoing request has no
                // action and shows disabled. Non-friends who are not blocked also get a separate
                // "message" row.
                switch (J.S(it, "relation"))
                {
                    case "friend": rel = "Bạn bè · Nhắn tin"; act = () => OpenChat(n); break;
                    case "incoming": rel = "Chấp nhận lời mời"; act = () => SocialAct("accept", n, this); break;
                    case "outgoing": rel = "Đã gửi lời mời"; break;
                    case "blocked": rel = "Đã chặn · Bỏ chặn"; act = () => SocialAct("unblock", n, this); break;
                    default: rel = "Kết bạn"; act = () => SocialAct("request", n, this); break;
                }
                ToolStripMenuItem mi = new ToolStripMenuItem(n + "   ·   " + rel) { Enabled = act != null };
                if (act != null) mi.Click += (s, e) => act();
                m.Items.Add(mi);
                if (J.S(it, "relation") != "friend" && J.S(it, "relation") != "blocked")
                    m.Items.Add(n + "   ·   Nhắn tin", null, (s, e) => OpenChat(n)); // vào cuộc trò chuyện rồi nhắn
            }
            foreach (ToolStripItem it in m.Items) it.ForeColor = it.Enabled ? Theme.Fg : Theme.Faint;
            m.Show(fsearch, new Point(0, fsearch.Height + 4));
        });
    }

    /// <summary>
    /// Items depend on the name's state in the last snapshot. Message/reply is hidden inside a chat
    /// window and for blocked names. Pending conversations add ignore/delete. The invite actions
    /// exclude each other. Every menu ends with block or unblock and a report submenu.
    /// </summary>
    public void PeerMenu(string name, Point at, Form owner)
    {
        if (sdata == null || string.IsNullOrEmpty(name)) return;
        ContextMenuStrip m = DarkMenu();
        bool isFriend = sdata.Friend(name) != null;
        bool blocked = sdata.Blocked.Contains(name);
        bool conv = sdata.Req(name) != null;
        if (!(owner is ChatForm) && !blocked) m.Items.Add(conv ? "Trả lời" : "Nhắn tin", null, (s, e) => OpenChat(name));
        if (conv)
        {
            m.Items.Add("Bỏ qua", null, (s, e) => SocialAct("ignore", name, owner));
            m.Items.Add("Xóa", null, (s, e) => SocialAct("delconv", name, owner));
        }
        if (sdata.Incoming.Contains(name))
        {
            m.Items.Add("Chấp nhận lời mời", null, (s, e) => SocialAct("accept", name, owner));
            m.Items.Add("Từ chối lời mời", null, (s, e) => SocialAct("decline", name, owner));
        }
        else if (sdata.Outgoing.Contains(name))
            m.Items.Add("Hủy lời mời", null, (s, e) => SocialAct("cancel", name, owner));
        else if (isFriend)
            m.Items.Add("Xóa bạn", null, (s, e) => SocialAct("remove", name, owner));
        else if (!blocked)
            m.Items.Add("Kết bạn", null, (s, e) => SocialAct("request", name, owner));
        if (blocked) m.Items.Add("Bỏ chặn", null, (s, e) => SocialAct("unblock", name, owner));
        else m.Items.Add("Chặn", null, (s, e) => SocialAct("block", name, owner));
        ToolStripMenuItem rep = new ToolStripMenuItem("Báo cáo");
        foreach (string why in new[] { "Spam, quảng cáo", "Lời lẽ xúc phạm", "Lừa đảo", "Khác" })
            rep.DropDownItems.Add(why, null, (s, e) => Report(name, why, owner));
        // The submenu gets the same renderer and colours as its parent, so it keeps the dark look.
        rep.DropDown.Renderer = m.Renderer;
        rep.DropDown.BackColor = Theme.Card;
        ToolStripDropDownMenu dd = rep.DropDown as ToolStripDropDownMenu;
        if (dd != null) dd.ShowImageMargin = false;
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add(rep);
        foreach (object o in m.Items) { ToolStripItem it = (ToolStripItem)o; it.ForeColor = Theme.Fg; }
        foreach (object o in rep.DropDownItems) { ToolStripItem it = (ToolStripItem)o; it.ForeColor = Theme.Fg; }
        m.Show(at);
    }

    // Một hàm cho mọi thay đổi quan hệ: endpoint + lời xác nhận + phản hồi
    void SocialAct(string act, string name, Form owner)
    {
        string path = null, done = null, q = null, qd = null, ok = null;
        switch (act)
        {
            case "request": path = "request/send"; done = "Đã gửi lời mời kết bạn tới " + name + "."; break;
            case "accept": path = "request/accept"; done = "Bạn và " + name + " đã là bạn bè."; break;
            case "decline": path = "request/decline"; done = "Đã từ chối lời mời của " + name + "."; break;
            case "cancel": path = "request/cancel"; done = "Đã hủy lời mời gửi " + name + "."; break;
            case "unblock": path = "unblock"; done = "Đã bỏ chặn " + name + "."; break;
            case "remove": path = "friend/remove"; done = "Đã xóa " + name + " khỏi danh sách bạn."; q = "Xóa " + name + " khỏi bạn bè?"; qd = "Hai bạn sẽ không nhắn tin cho nhau được nữa, cho tới khi kết bạn lại."; ok = "Xóa bạn"; break;
            case "block": path = "block"; done = "Đã chặn " + name + "."; q = "Chặn " + name + "?"; qd = "Người này sẽ không nhắn tin và không gửi lời mời kết bạn cho bạn được nữa. Nếu đang là bạn bè, hai bạn sẽ không còn là bạn."; ok = "Chặn"; break;
            case "ignore": path = "conversation/ignore"; done = "Đã bỏ qua tin nhắn của " + name + "."; break;
            case "delconv": path = "conversation/delete"; done = "Đã xóa cuộc trò chuyện với " + name + "."; q = "Xóa cuộc trò chuyện?"; qd = "Tin nhắn của " + name + " sẽ không hiện nữa. Nếu " + name + " nhắn tiếp, tin mới sẽ vào Tin nhắn chờ."; ok = "Xóa"; break;
            default: return;
        }
        if (q != null && !UpdateDialog.Ask(owner ?? this, q, qd, ok, Glyph.Close)) return;
        SocialAsync(c => c.Call("POST", path, new Dictionary<string, object> { { "name", name } }, 15000, false), r =>
        {
            bool result = Api.Ok(r);
            // A request the server reports as already friends shows the "you are now friends" text
            // instead.
            string msg = result ? (act == "request" && J.B(r, "friends") ? "Bạn và " + name + " đã là bạn bè." : done) : Api.Str(r, "reason");
            flist.Flash(msg, !result);
            // phản hồi cũng hiện trong cửa sổ chat đang mở với người đó
            ChatForm f;
            if (chats.TryGetValue(name, out f)) f.Info(msg, !result);
            if (!result) return;
            if (act == "request") fsearch.Box.Text = ""; // đã gửi lời mời: xóa ô tìm để nhập tên khác
            if (act == "ignore" || act == "delconv") { if (f != null) f.Close(); }
            ReloadSocialAsync();
        });
    }

    /// <summary>
    /// Asks for confirmation with the reason, then posts it. The result shows in the friend list
    /// and in any open chat with that person.
    /// </summary>
    void Report(string name, string reason, Form owner)
    {
        if (!UpdateDialog.Ask(owner ?? this, "Báo cáo " + name + "?",
            "Lý do: " + reason + ". Ban quản trị sẽ đọc cuộc trò chuyện giữa hai bạn để xử lý.", "Báo cáo", Glyph.Warn)) return;
        SocialAsync(c => c.Call("POST", "report", new Dictionary<string, object> { { "name", name }, { "reason", reason } }, 15000, false), r =>
        {
            bool result = Api.Ok(r);
            string msg = result ? "Đã gửi báo cáo về " + name + ". Cảm ơn bạn." : Api.Str(r, "reason");
            flist.Flash(msg, !result);
            ChatForm f;
            if (chats.TryGetValue(name, out f)) f.Info(msg, !result);
        });
    }

    /* ---------- Snapshot với dữ liệu mẫu ---------------------------------
       Chỉ cho --snapshot: dựng màn game và danh sách bạn bè trên dữ liệu mẫu.
       view = "friendsb" (bạn bè) | "friendsr" (tin chờ). */
    public void SnapshotGame(string view)
    {
        if (view != "game" && view != "game11" && view != "game11a" && view != "gameu" && !view.StartsWith("friends")) return;
        // "gameu" is the only view with an unverified email badge.
        mailKnown = true; mailOk = view != "gameu"; mailAddr = "admin@mail.example";
        players = "798"; pill = "Online · 798/800 HLV"; pillDot = Theme.Green;
        news = new List<string[]>
        {
            new[] { "Quà tân thủ 500 triệu EP cho 1000 HLV đầu tiên", "16/11", "x", "event" },
            new[] { "Xác thực email cho tài khoản trước hết ngày 21/11", "18/11", "", "quan trọng", "x" },
            new[] { "Kết bạn và đá giao hữu với bạn bè", "15/11", "x", "feature" },
            new[] { "Việt hóa đầy đủ", "15/11", "x", "update" }
        };
        if (bell != null) bell.Count = 3;
        bannerInfo = new[] { "Quà tân thủ 500 triệu EP", "Cho 1000 HLV đầu tiên tạo đội", "" };
        // The updater is only constructed here, not run.
        upd = new Updater(dir, null, ManifestUrl, Progress);
        gameDir = null;   // snapshot: không dùng game thật trên máy
        EnterGame("admin");
        Say("Chưa có game trên máy này. Bấm \"Cài đặt Engine14\" (khoảng 6 GB), hoặc \"Thư mục\" nếu đã cài ở chỗ khác.", false);
        if (view == "game11") Choose("11");
        if (view == "friends" || view == "friendsb" || view == "friendsr") FakeSocial(view);
        if (view == "game11a")   // bản mở cho admin, chưa cài
        {
            e11Allowed = true;
            g11.Dim = false;
            Engine.E11.GameDir = null;
            Choose("11");
            Say("Chưa có game trên máy này. Bấm \"Cài đặt Engine11\" (khoảng 3 GB), hoặc \"Thư mục\" nếu đã cài ở chỗ khác.", false);
        }
    }

    // --snapshot VIEW PNG: vẽ một màn hình (dữ liệu mẫu) ra file PNG
    public static void Snap(string view, string png)
    {
        switch (view)
        {
            case "account": case "accountlinked": case "accounttg": AccountForm.Snapshot(png, true, view); return;
            case "password": PasswordForm.Snapshot(png); return;
            case "register": RegisterForm.Snapshot(png); return;
            case "chat": ChatForm.Snapshot(png); return;
        }
        string[] game = { "game", "game11", "game11a", "gameu", "friends", "friendsb", "friendsr" };
        if (view != "login" && view != "gear" && !game.Contains(view)) throw new ArgumentException("unknown view: " + view);
        using (MainForm m = new MainForm(true) { StartPosition = FormStartPosition.Manual, Location = new Point(-4000, -4000), ShowInTaskbar = false })
        {
            m.Show();
            if (view != "login") m.SnapshotGame(view == "gear" ? "game" : view);
            Application.DoEvents();
            using (Bitmap bmp = new Bitmap(m.Width, m.Height))
            {
                Render(m, bmp);
                // The gear view is the game view with the gear menu drawn over the same bitmap.
                if (view == "gear") m.SnapshotGear(bmp, true);
                bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }

    /// <summary>
    /// Builds a local `SocialData` with sample friends, conversations, requests and a blocked name.
    /// The `LastId` values equal the timestamps, so `NewMessage`'s id check still orders them.
    /// </summary>
    void FakeSocial(string view)
    {
        long now = Social.Now();
        SocialData sdata = new SocialData { Me = "admin" };
        Action<string, string, int> add = (n, st, un) => sdata.Friends.Add(new SocialPeer { Name = n, Status = st, Unread = un, Friend = true });
        Action<List<SocialPeer>, string, string, string, long, int> conv = (list, n, from, text, at, un) => list.Add(
            new SocialPeer { Name = n, Status = sdata.StatusOf(n), Friend = sdata.Friend(n) != null, LastFrom = from, LastText = text, LastAt = at, LastId = at, Unread = un });
        add("hoanganh99", "online", 2); add("tuan.fo3", "ingame", 0); add("minhkhoa", "online", 0);
        add("bao_ngoc", "app", 0); add("quanghuy", "offline", 0); add("lethanh_07", "offline", 0);
        conv(sdata.Recent, "hoanganh99", "hoanganh99", "Tối nay đá giao hữu không?", now - 120, 2);
        conv(sdata.Recent, "tuan.fo3", "admin", "Ok mai đá tiếp nhé", now - 3600, 0);
        conv(sdata.Recent, "minhkhoa", "minhkhoa", "gg, trận hay quá", now - 90000, 0);
        conv(sdata.Requests, "fan_mu_2009", "fan_mu_2009", "Chào bạn, cho mình hỏi đội hình 4-2-3-1 của bạn với", now - 600, 1);
        conv(sdata.Requests, "khoa_nguyen", "khoa_nguyen", "Giao lưu một trận không bạn?", now - 7200, 1);
        sdata.Incoming.Add("duc_manh");
        sdata.Outgoing.Add("phuonglinh");
        sdata.Blocked.Add("spam_acc1");
        this.sdata = sdata;
        socialUp = true;
        // "friendsb" expands every section and scrolls to the end. "friendsr" opens the message
        // requests and collapses recent.
        if (view == "friendsb") flist.Collapsed.Clear();
        if (view == "friendsr") { flist.Collapsed.Remove("msgreq"); flist.Collapsed.Add("recent"); }
        flist.Data = sdata;
        flist.Rebuild();
        if (view == "friendsb") flist.ScrollTo(flist.Total);
        SetSelfStatus();
    }

}

/// <summary>Dark colors for the launcher's context menus.</summary>
class DarkColors : ProfessionalColorTable
{
    /// <summary>
    /// The hover fill is a fixed dark green. Borders, backgrounds and separators come from `Theme`,
    /// so menus follow the window's palette.
    /// </summary>
    public override Color MenuItemSelected { get { return Color.FromArgb(18, 34, 26); } }
    public override Color MenuItemBorder { get { return Theme.AccentD; } }
    public override Color ToolStripDropDownBackground { get { return Theme.Card; } }
    public override Color ImageMarginGradientBegin { get { return Theme.Card; } }
    public override Color ImageMarginGradientMiddle { get { return Theme.Card; } }
    public override Color ImageMarginGradientEnd { get { return Theme.Card; } }
    public override Color MenuBorder { get { return Theme.Line2; } }
    public override Color SeparatorDark { get { return Theme.Line; } }
    public override Color SeparatorLight { get { return Theme.Line; } }
}
