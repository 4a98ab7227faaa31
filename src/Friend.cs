/*
 * A borderless chat window for one peer draws its own header, separators and rounded input field
 * around a message view, a text box and a send button. Sending goes through the owning main form,
 * and the window waits for it to call back with a result, which unlocks input again. A message
 * filter forwards mouse-wheel messages to the friend list or chat view under the cursor. Static
 * gamepad helpers compare the game's ini aliases with the XInput pads Windows has registered, and
 * rename unknown pads in the current user's registry to the Xbox 360 name. Those renames can be
 * reported beforehand and undone later.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

class ChatForm : Form {
    /// <summary>
    /// The form is 380 by 540 with a 62-pixel header and a 76-pixel footer, so the chat view
    /// between them is 540-62-76 = 402 pixels tall.
    /// </summary>
    const int CW = 380, CH = 540, HeadH = 62, FootH = 76;
    public readonly string Peer;
    public readonly ChatView View;
    readonly TextBox input; readonly PillButton sendBtn; readonly Label info;
    /// <summary>
    /// This colour is shared by the TextBox background and the rounded field painted in OnPaint, so
    /// the borderless native box blends into the drawn field.
    /// </summary>
    static readonly Color Fill = Color.FromArgb(13, 26, 19);
    /// <summary>
    /// sending is set in Send and cleared in Sent; while it is set, a second send is refused and
    /// the character counter is not updated.
    /// </summary>
    readonly MainForm main; string status = "offline"; bool sending;

    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, int w, int l);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);

    /// <summary>
    /// m may be null, as Snapshot passes it; every callback into main checks for null first.
    /// </summary>
    public ChatForm(MainForm m, string peer, string me){
        main=m; Peer=peer;
        Text=peer+" · O3 Memories";
        FormBorderStyle=FormBorderStyle.None;
        StartPosition=FormStartPosition.Manual;
        ShowInTaskbar=true;
        if (m!=null && m.Icon!=null) Icon=m.Icon;
        BackColor=Theme.Bg; ForeColor=Theme.Fg; Font=Theme.F(400,14f);
        DoubleBuffered=true; ClientSize=new Size(CW,CH);

        var close=new IconButton(Glyph.Close,Theme.Bg){Location=new Point(334,13),Size=new Size(36,36)};
        close.Click+=delegate{ Close(); };
        var min=new IconButton(Glyph.Min,Theme.Bg){Location=new Point(296,13),Size=new Size(36,36)};
        min.Click+=delegate{ WindowState=FormWindowState.Minimized; };
        var more=new IconButton(Glyph.More,Theme.Bg){Location=new Point(258,13),Size=new Size(36,36)};
        // The peer menu opens just below the button and gets this window as its owner.
        more.Click+=delegate{ if (main!=null) main.PeerMenu(Peer, more.PointToScreen(new Point(0,more.Height+2)), this); };
        var tip=new ToolTip(); tip.SetToolTip(more,"Xóa bạn, chặn, báo cáo"); tip.SetToolTip(min,"Thu nhỏ"); tip.SetToolTip(close,"Đóng");

        View=new ChatView{Me=me, Location=new Point(1,HeadH), Size=new Size(CW-2,CH-HeadH-FootH),
                          Empty="Chưa có tin nhắn.\nGửi lời chào tới "+peer+"!"};

        input=new TextBox{BorderStyle=BorderStyle.None, BackColor=Fill, ForeColor=Theme.Fg, Font=Theme.F(400,14f), MaxLength=500};
        // The box starts at y=474 (CH-FootH+10 = 540-76+10) and is centred in the 40-pixel field;
        // x=28 and width 228 keep it inside InputRect with 14 pixels of padding on each side.
        input.Location=new Point(28, 474+(40-input.Height)/2); input.Width=228;
        sendBtn=new PillButton("Gửi"){Location=new Point(CW-102,CH-FootH+10), Size=new Size(88,40),
                                      Radius=10f, Font=Theme.F(700,15f), BackColor=Theme.Bg};

        info=new Label{Location=new Point(16,CH-22), Size=new Size(CW-32,16), Font=Theme.F(400,11f),
                       ForeColor=Theme.Dim, BackColor=Theme.Bg, AutoEllipsis=true};

        Controls.Add(close); Controls.Add(min); Controls.Add(more);
        Controls.Add(View); Controls.Add(input); Controls.Add(sendBtn); Controls.Add(info);

        // placeholder text via EM_SETCUEBANNER
        input.HandleCreated+=delegate{ SendMessage(input.Handle,0x1501,(IntPtr)1,"Nhập tin nhắn…"); };
        // repaint the field border when focus changes
        input.GotFocus+=delegate{ Invalidate(InputRect); };
        input.LostFocus+=delegate{ Invalidate(InputRect); };
        input.KeyDown+=delegate(object s, KeyEventArgs e){
            // Enter sends instead of reaching the single-line box; suppressing the key press stops
            // the default handling of that key.
            if (e.KeyCode==Keys.Return){ e.SuppressKeyPress=true; Send(); } };
        input.TextChanged+=delegate{
            // Skipped while a send is in flight, so the cleared info line stays empty until Sent
            // reports back.
            if (sending) return;
            // The counter only appears past 400 characters and turns red at the 500 limit set by
            // MaxLength. Below that it clears, red or not, while a red send error stays.
            if (input.TextLength>400) Info((input.TextLength)+"/500", input.TextLength>=500);
            else if (info.ForeColor!=Theme.Red || info.Text.EndsWith("/500")) Info("",false); };
        sendBtn.Click+=delegate{ Send(); };

        // A left press in the header hands the drag to Windows as if the caption were grabbed,
        // which lets the frameless form move; a click in the footer focuses the input.
        MouseDown+=delegate(object s, MouseEventArgs e){
            if (e.Button==MouseButtons.Left && e.Y<HeadH){ ReleaseCapture(); SendMessage(Handle,0xA1,2,0); }
            else if (e.Y>CH-FootH) input.Focus();
        };
        Activated+=delegate{ if (main!=null) main.ChatActivated(this); };
        FormClosed+=delegate{ if (main!=null) main.ChatClosed(this); };
        Shown+=delegate{ input.Focus(); };
    }

    /// <summary>
    /// The painted input field spans x 14 to 270 and y 474 to 514, which the focus handlers
    /// invalidate so the border colour follows focus.
    /// </summary>
    Rectangle InputRect{ get{ return new Rectangle(14, CH-FootH+10, 256, 40); } }

    public string Status{ get{ return status; } }
    /// <summary>
    /// True only while this form is the foreground form and not minimized.
    /// </summary>
    public bool IsActiveChat{ get{ return Form.ActiveForm==this && WindowState!=FormWindowState.Minimized; } }
    public TextBox Input{ get{ return input; } }

    /// <summary>
    /// A null status is stored as ""; only the header is repainted.
    /// </summary>
    public void SetStatus(string s){ status=s??""; Invalidate(new Rectangle(0,0,CW,HeadH)); }

    public void Info(string text, bool err){
        info.ForeColor = err ? Theme.Red : Theme.Dim;
        info.Text = text;
    }

    /// <summary>
    /// The typed text stays in the box until Sent reports success; the button is disabled until
    /// then.
    /// </summary>
    void Send(){
        string body=input.Text.Trim();
        // An empty or blank message, a send already in flight or a missing main form makes this do
        // nothing.
        if (body=="" || sending || main==null) return;
        sending=true; sendBtn.Enabled=false; Info("",false);
        main.SendChat(this, body);
    }

    /// <summary>
    /// A non-null err keeps the typed text and shows the error in red; on success the box is
    /// cleared and m is appended to the view.
    /// </summary>
    public void Sent(SocialMsg m, string err){
        sending=false; sendBtn.Enabled=true;
        if (err!=null){ Info(err,true); return; }
        input.Text=""; Info("",false); View.Add(m);
        // Refocuses only if focus is still inside this window, so a result does not pull focus
        // from another window.
        if (ContainsFocus) input.Focus();
    }

    /// <summary>
    /// The header shows the avatar at 16,13, the name at x=62 clipped to 190 pixels with an
    /// ellipsis, and the status text below it; separator lines sit at y=61 and y=464.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e){
        Graphics g=e.Graphics;
        g.SmoothingMode=SmoothingMode.AntiAlias;
        g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAlias;
        Social.Face(g, new Rectangle(16,13,36,36), Peer, status, Theme.Bg);
        using (Font f=Theme.F(700,16f))
            TextRenderer.DrawText(g, Peer, f, new Rectangle(HeadH,12,190,22),
                                  Theme.Fg, TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.NoPadding);
        using (Font f=Theme.F(400,12f))
            TextRenderer.DrawText(g, Social.StatusText(status), f, new Point(HeadH,37),
                                  Social.StatusColor(status), TextFormatFlags.NoPrefix|TextFormatFlags.NoPadding);
        using (Pen p=new Pen(Color.FromArgb(0x1A,0x22,0x1D))){
            g.DrawLine(p, 1, HeadH-1, CW-2, HeadH-1);
            g.DrawLine(p, 1, CH-FootH, CW-2, CH-FootH);
        }
        // input box: own rounded field with border (the native TextBox keeps its own border off)
        Rectangle r=InputRect;
        // The half-pixel inset places the 1-pixel pen on whole pixels inside the field rectangle.
        using (GraphicsPath path=Theme.Round(new RectangleF(r.X+.5f, r.Y+.5f, r.Width-1, r.Height-1), 10f)){
            using (SolidBrush b=new SolidBrush(Fill)) g.FillPath(b, path);
            using (Pen p=new Pen(input.Focused ? Theme.Accent : Color.FromArgb(0x25,0x31,0x2B)))
                g.DrawPath(p, path);
        }
        // A 1-pixel frame is drawn around the whole borderless form.
        using (Pen p=new Pen(Theme.FieldLine)) g.DrawRectangle(p, 0, 0, Width-1, Height-1);
    }

    /// <summary>
    /// Builds an off-screen window with no main form and a fixed conversation, then renders it to a
    /// PNG at the given path.
    /// </summary>
    public static void Snapshot(string png){
        using (ChatForm f=new ChatForm(null,"demo_friend","admin"){ Location=new Point(-4000,-4000), ShowInTaskbar=false }){
            // day is 86400 in the units of Social.Now; the first four messages are offset by it
            // plus a few hundred, and the rest only by a few hundred.
            long now=Social.Now(), day=unchecked((long)86400);
            int id=100;
            Func<string,string,long,bool,SocialMsg> mk = delegate(string from,string text,long at,bool read){
                // Ids count up from 101, and To is always the other party of the pair.
                return new SocialMsg{ Id=++id, From=from, To=from=="admin"?"demo_friend":"admin", Text=text, At=at, Read=read }; };
            List<SocialMsg> hist=new List<SocialMsg>{
                mk("demo_friend","Ông ơi tối qua đá rank lên được bậc chưa?", now-day-600, true),
                mk("admin","Lên rồi, thắng 4 trận liền", now-day-540, true),
                mk("demo_friend","Ghê thật. Mai làm vài trận giao hữu không?", now-day-500, true),
                mk("admin","Ok, tối mai 9h nhé", now-day-480, true),
                mk("demo_friend","Tối nay đá giao hữu không? Mình mới nâng cấp Ronaldo lên +5, muốn thử đội hình 4-2-3-1 mới với ông.", now-420, true),
                mk("demo_friend","Có đó không?", now-400, true),
                mk("admin","Có, đợi mình 10 phút ăn cơm đã", now-120, true),
                mk("admin","Vào phòng nào?", now-100, true),
            };
            f.SetStatus("online");
            f.Show();
            f.View.SetAll(hist, true);
            // type into the REAL field, then paint the REAL form (so the native field is included)
            f.input.Text="Phòng 12 nhé"; f.input.SelectionStart=f.input.TextLength; f.input.SelectionLength=0;
            f.Info("",false);
            // Pending window messages are handled here so the controls have handles and are laid
            // out before rendering.
            Application.DoEvents();
            using (Bitmap bmp=new Bitmap(f.Width, f.Height))
            { MainForm.Render(f, bmp); bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png); }
        }
    }
}

// sends the mouse wheel to the friend list or chat view under the cursor, so it scrolls
// without having the focus
class WheelToHover : IMessageFilter {
    [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(Point p);
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

    /// <summary>
    /// Only WM_MOUSEWHEEL is handled; its lParam holds screen coordinates, and the short casts keep
    /// negative values, e.g. low word 0xFFF6 gives x=-10 on a monitor left of the primary one.
    /// </summary>
    public bool PreFilterMessage(ref Message m){
        if (m.Msg!=0x20A) return false;
        long lp=m.LParam.ToInt64();
        Point pt=new Point((short)(lp&0xFFFF), (short)((lp>>16)&0xFFFF));
        IntPtr h=WindowFromPoint(pt);
        // Returning false leaves normal dispatch in place when no window is under the cursor or
        // the message already targets it.
        if (h==IntPtr.Zero || h==m.HWnd) return false;
        Control c=Control.FromHandle(h);
        if (!(c is FriendList) && !(c is ChatView)) return false;
        SendMessage(h, m.Msg, m.WParam, m.LParam);
        // Returning true swallows the original after it has been sent straight to the hovered list
        // or view.
        return true;
    }
}

static class Gamepads {
    /// <summary>
    /// The registry path under which Windows keeps display names per VID/PID, read under both the
    /// user and the machine hive.
    /// </summary>
    const string Oem="System\\CurrentControlSet\\Control\\MediaProperties\\PrivateProperties\\Joystick\\OEM";
    const string XboxName="Controller (XBOX 360 For Windows)";

    /// <summary>
    /// Collects the quoted names after AddAlias in the game's buttonDataXenon.ini,
    /// case-insensitively; a missing file gives an empty set, which makes Fix do nothing.
    /// </summary>
    static HashSet<string> Known(string gameDir){
        HashSet<string> set=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string path=Path.Combine(gameDir??"","buttonDataXenon.ini");
        if (!File.Exists(path)) return set;
        foreach (string line in File.ReadAllLines(path))
        { Match m=System.Text.RegularExpressions.Regex.Match(line, "^\\s*AddAlias\\s+\"([^\"]*)\""); if (m.Success && m.Groups[1].Value.Trim()!="") set.Add(m.Groups[1].Value.Trim()); }
        return set;
    }

    // every gamepad Windows currently has an XInput driver for (=> IG_ in the device id),
    // keyed by VID_xxxx&PID_xxxx
    static List<string> XInputPads(){
        List<string> pads=new List<string>();
        // A name in O3_TEST_PAD is added first, upper-cased, as if Windows had reported it.
        string forced=Environment.GetEnvironmentVariable("O3_TEST_PAD");
        if (!string.IsNullOrEmpty(forced)) pads.Add(forced.ToUpperInvariant());
        try { using (Microsoft.Win32.RegistryKey root=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\HID"))
        { if (root==null) return pads;
          foreach (string dev in root.GetSubKeyNames()){
              // For example "VID_045E&PID_028E&IG_00" yields "VID_045E&PID_028E"; a device listed
              // under several HID keys is added once.
              Match m=System.Text.RegularExpressions.Regex.Match(dev, "^(VID_[0-9A-F]{4}&PID_[0-9A-F]{4}).*&IG_", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
              if (m.Success && !pads.Contains(m.Groups[1].Value.ToUpperInvariant())) pads.Add(m.Groups[1].Value.ToUpperInvariant());
          } } } catch { }
        return pads;
    }

    /// <summary>
    /// Returns "" when the key or a string OEMName is missing or reading throws; otherwise the
    /// trimmed name.
    /// </summary>
    static string Name(Microsoft.Win32.RegistryKey root, string vidpid)
    { try { using (var k=root.OpenSubKey(Oem+"\\"+vidpid)) return k==null?"":((k.GetValue("OEMName") as string)??"").Trim(); }
      catch { return ""; } }

    /// <summary>
    /// The user-level name wins over the machine-level one.
    /// </summary>
    static string Seen(string vidpid)
    { string u=Name(Microsoft.Win32.Registry.CurrentUser, vidpid); return u!=""?u:Name(Microsoft.Win32.Registry.LocalMachine, vidpid); }

    // returns the names of the pads it renamed; empty when the game's ini lists no
    // Xbox 360 name or every pad is already known
    public static List<string> Fix(string gameDir){
        List<string> done=new List<string>();
        try {
            HashSet<string> known=Known(gameDir);
            if (!known.Contains(XboxName)) return done;
            foreach (string vidpid in XInputPads()){
                string first=Seen(vidpid);
                // After one run a renamed pad reads back as the Xbox name, which the ini lists, so
                // later runs skip it.
                if (first!="" && known.Contains(first)) continue;
                using (var k=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Oem+"\\"+vidpid)){
                    if (k==null) continue;
                    // The original name is saved only once, so a repeated run cannot overwrite it
                    // with the Xbox name; a missing name is saved as "".
                    if (k.GetValue("O3OrigOEMName")==null) k.SetValue("O3OrigOEMName", (k.GetValue("OEMName") as string)??"");
                    k.SetValue("OEMName", XboxName);
                }
                // Pads that had no name are reported as "mới".
                done.Add(first!="" ? first : "mới");
            }
        } catch { }
        return done;
    }

    /// <summary>
    /// Applies the same skip-or-rename test as Fix to every pad but only describes it, writing
    /// nothing.
    /// </summary>
    public static string Report(string gameDir){
        HashSet<string> known=Known(gameDir); StringBuilder b=new StringBuilder();
        b.AppendLine("ini aliases: "+known.Count+(known.Contains(XboxName)?" (Xbox 360 name listed)":" (no Xbox 360 name: Fix does nothing)"));
        List<string> pads=XInputPads();
        b.AppendLine("XInput pads Windows knows: "+pads.Count);
        foreach (string vidpid in pads)
        { string first=Seen(vidpid);
          b.AppendLine("  "+vidpid+"  user OEMName \""+Name(Microsoft.Win32.Registry.CurrentUser, vidpid)+"\"  machine OEMName \""+Name(Microsoft.Win32.Registry.LocalMachine, vidpid)+"\"  -> "
                       + (first!="" && known.Contains(first) ? "known, left as it is" : "would be renamed")); }
        return b.ToString();
    }

    /// <summary>
    /// Only keys carrying the saved original are changed: an empty original deletes OEMName, any
    /// other is written back, and then the marker is removed.
    /// </summary>
    public static void Restore(){
        try { using (var root=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Oem, true))
        { if (root==null) return;
          foreach (string vidpid in root.GetSubKeyNames())
          { using (var k=root.OpenSubKey(vidpid, true)){
              if (k==null) continue;
              string orig=k.GetValue("O3OrigOEMName") as string; if (orig==null) continue;
              if (orig=="") k.DeleteValue("OEMName", false); else k.SetValue("OEMName", orig);
              k.DeleteValue("O3OrigOEMName", false);
          } } } } catch { }
    }
}

enum BtnStyle { Main, Ghost, Busy, Soon }
enum Glyph { None, Close, Min, Folder, Refresh, Gear, Logout, Download, Play, Warn, Chevron, Bell, Check, Plus, More }
