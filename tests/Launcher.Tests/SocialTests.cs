/*
 * Checks the launcher's social features: the account dialog, friend actions, and chat paging and
 * delivery. It also holds in-memory tests of SocialData parsing, ChatView ordering, FriendList
 * layout and clicks, and avatar cropping. UI tests log one account into MainForm and drive the
 * other side through a SocialClient on the same server. They then wait for the view's private
 * state (sdata, flist, chats) and for the server's log lines. Modal confirmations are answered
 * through Ui.Answer, armed before the action that opens them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

public class SocialTests
{
    /// <summary>
    /// Two accounts in name:password form; the first also carries a third field.
    /// </summary>
    const string Users = "--user alice:alice123:alice@mail.example --user bob:bob123";

    /// <summary>
    /// Private state of the main form; sdata stays null until the social connection is up, which
    /// Alice waits for.
    /// </summary>
    static SocialData Data(MainForm m) { return Ui.Get<SocialData>(m, "sdata"); }
    static FriendList List(MainForm m) { return Ui.Get<FriendList>(m, "flist"); }

    static Dictionary<string, object> Body(params object[] kv)
    {
        Dictionary<string, object> d = new Dictionary<string, object>();
        // Arguments alternate key and value; a repeated key keeps its last value, and an odd count
        // throws on kv[i + 1].
        for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
        return d;
    }

    static SocialClient Client(Stand s, string name, string pw)
    {
        // A direct client for the other side of a conversation; if its login fails, the test fails
        // here.
        SocialClient c = new SocialClient(s.Url + "/social/", name, pw);
        Assert.True(Api.Ok(c.Login()));
        return c;
    }

    // alice logged in, her friends server connected
    static MainForm Alice(Stand s)
    {
        MainForm m = Ui.Login(s, "alice", "alice123");
        Ui.Pump(() => Data(m) != null, 20000, "social state");
        return m;
    }

    // answers the next UpdateDialog with its ok button
    static void Confirm(string ok) { Ui.Answer<UpdateDialog>(d => Ui.Click(Ui.Button(d, ok))); }

    // the item of an open context menu (Mono keeps the tool strips in ToolStripManager.toolstrips)
    static ToolStripItem MenuItem(string text)
    {
        ToolStripItem hit = null;
        // Polls the weak references in ToolStripManager's private toolstrips list, skipping
        // collected targets and hidden strips, until a visible context menu holds an item with
        // exactly this text.
        Ui.Pump(() => (hit = ((IEnumerable<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static)
            .GetValue(null)).Select(w => w.Target as ContextMenuStrip).Where(c => c != null && c.Visible)
            .SelectMany(c => c.Items.Cast<ToolStripItem>()).FirstOrDefault(i => i.Text == text)) != null, 20000, "menu item " + text);
        return hit;
    }

    [Fact]
    public void AccountDialogRemovesAvatarAndLinksTelegram()
    {
        using (Stand s = new Stand(Users))
        {
            MainForm m = Alice(s);
            // Because of test mode, the imported avatar is kept under avatars in the tests'
            // folder.
            string pic = Path.Combine(s.Tmp, "pic.png"), kept = Path.Combine(Ui.Dir, "avatars", "alice.png");
            using (Bitmap b = new Bitmap(40, 30)) { using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.Orange); b.Save(pic); }
            // Sets an avatar first so the dialog has one to remove.
            m.SetAvatar(Avatar.Import(pic, "alice"));
            Assert.True(File.Exists(kept));
            Exception err = null;
            bool shown = false;
            string tgLink = null, invite = null, tgText = null, btnText = null;
            // ShowAccount blocks in a modal dialog, so the whole dialog script runs from the
            // timer. Results and any failure are copied out and asserted afterwards, and finally
            // closes the form so ShowAccount returns.
            Ui.Answer<AccountForm>(f =>
            {
                shown = true;
                try
                {
                    // "Bỏ ảnh" removes the picture, which must delete the kept file and clear
                    // AvatarImage.
                    Ui.Click(Ui.All(f).OfType<Label>().First(l => l.Text == "Bỏ ảnh"));
                    Label val = Ui.Get<Label>(f, "tgVal"), act = Ui.Get<Label>(f, "tgAct");
                    PillButton tg = Ui.Button(f, "Vào nhóm Telegram");
                    Ui.Pump(() => act.Visible, 20000, "telegram status");
                    // Cleared before each click so the pump waits for the link that this click
                    // opens.
                    MainForm.LastOpened = null;
                    Ui.Click(act);
                    Ui.Pump(() => MainForm.LastOpened != null, 20000, "link opened");
                    tgLink = MainForm.LastOpened;
                    // Linking must change the shown status to the account's handle.
                    Ui.Pump(() => val.Text == "@alice", 20000, "linked status");
                    tgText = val.Text;
                    MainForm.LastOpened = null;
                    Ui.Click(tg);
                    Ui.Pump(() => MainForm.LastOpened != null, 20000, "invite opened");
                    invite = MainForm.LastOpened;
                    // After the invite is opened, the group button changes its text.
                    Ui.Pump(() => tg.Text == "Mở nhóm Telegram", 20000, "group button");
                    btnText = tg.Text;
                }
                catch (Exception e) { err = e; }
                finally { f.Close(); }
            });
            Ui.Call(m, "ShowAccount");
            Assert.True(shown);
            Assert.Null(err);
            Assert.False(File.Exists(kept));
            Assert.Null(m.AvatarImage);
            Assert.StartsWith("https://t.me/", tgLink);
            s.Wait("telegram link alice");
            Assert.Equal("@alice", tgText);
            Assert.StartsWith("https://t.me/+", invite);
            s.Wait("telegram invite alice");
            Assert.Equal("Mở nhóm Telegram", btnText);
            Ui.Close(m);
        }
    }

    [Fact]
    public void FriendsSearchRequestAcceptRemoveBlockUnblockReport()
    {
        using (Stand s = new Stand(Users))
        {
            MainForm m = Alice(s);
            FriendList fl = List(m);
            SocialClient bob = Client(s, "bob", "bob123");
            // The search opens a context menu whose row offers to add the found name.
            Ui.Call(m, "SearchFriends", "bob");
            ToolStripItem add = MenuItem("bob   ·   Kết bạn");
            // No flash yet, so the flash waited for below comes from this request.
            Assert.Null(fl.FlashText);
            add.PerformClick();
            ((ToolStripDropDown)add.Owner).Close();
            s.Wait("friend request alice -> bob");
            Ui.Pump(() => fl.FlashText == "Đã gửi lời mời kết bạn tới bob." && Data(m).Outgoing.Contains("bob"), 20000, "request sent");
            // The other side accepts through the API, and the launcher's data must then list the
            // friend.
            Assert.True(Api.Ok(bob.Call("POST", "request/accept", Body("name", "alice"))));
            Ui.Pump(() => Data(m).Friend("bob") != null, 20000, "bob in friends");

            // Confirm is armed before each action that asks first; unblock asks nothing.
            Confirm("Xóa bạn");
            Ui.Call(m, "SocialAct", "remove", "bob", null);
            s.Wait("friend/remove alice bob");
            Ui.Pump(() => fl.FlashText == "Đã xóa bob khỏi danh sách bạn." && Data(m).Friend("bob") == null, 20000, "removed");

            Confirm("Chặn");
            Ui.Call(m, "SocialAct", "block", "bob", null);
            s.Wait("block alice bob");
            Ui.Pump(() => fl.FlashText == "Đã chặn bob." && Data(m).Blocked.Contains("bob"), 20000, "blocked");

            Ui.Call(m, "SocialAct", "unblock", "bob", null);
            s.Wait("unblock alice");
            Ui.Pump(() => fl.FlashText == "Đã bỏ chặn bob." && Data(m).Blocked.Count == 0, 20000, "unblocked");

            Confirm("Báo cáo");
            // The report reason is passed as is and shows up in the server's log line.
            Ui.Call(m, "Report", "bob", "Lừa đảo", null);
            s.Wait("report alice -> bob: Lừa đảo");
            Ui.Pump(() => fl.FlashText == "Đã gửi báo cáo về bob. Cảm ơn bạn.", 20000, "report flash");
            Ui.Close(m);
        }
    }

    [Fact]
    public void ChatLoadsOlderSendsReceivesMarksReadAndToasts()
    {
        using (Stand s = new Stand(Users))
        {
            // Friendship is set up through the API before the launcher starts, and 60 old messages
            // are seeded, each with its own client id.
            SocialClient bob = Client(s, "bob", "bob123"), al = Client(s, "alice", "alice123");
            Assert.True(Api.Ok(bob.Call("POST", "request/send", Body("name", "alice"))));
            Assert.True(Api.Ok(al.Call("POST", "request/accept", Body("name", "bob"))));
            for (int i = 1; i <= 60; i++) Assert.True(Api.Ok(bob.Call("POST", "messages", Body("to", "alice", "text", "old " + i, "client_id", "c" + i))));
            MainForm m = Alice(s);
            Dictionary<string, ChatForm> chats = Ui.Get<Dictionary<string, ChatForm>>(m, "chats");
            m.OpenChat("bob");
            ChatForm ch = chats["bob"];
            ChatView v = ch.View;
            // The first page holds 50 messages: with 60 sent, it starts at old 11 (60 - 50 + 1),
            // and More says that older ones exist.
            Ui.Pump(() => v.Msgs.Count == 50 && v.More && !v.Loading, 20000, "first page");
            Assert.Equal("old 11", v.Msgs[0].Text);
            Ui.Call(v, "ScrollTo", 0);   // reaching the top loads the rest
            // The second page brings the remaining 10, and More turns false.
            Ui.Pump(() => v.Msgs.Count == 60 && !v.More, 20000, "older page");
            Assert.Equal("old 1", v.Msgs[0].Text);

            ch.Input.Text = "hello bob";
            Ui.Click(Ui.Button(ch, "Gửi"));
            // The server numbers it 61, after the 60 seeded messages, and the other side reads it
            // back as the newest.
            s.Wait("message alice -> bob #61");
            Dictionary<string, object> last = J.A(bob.Call("GET", "messages?with=alice&limit=1"), "messages")[0];
            Assert.Equal("hello bob", J.S(last, "text"));
            Ui.Pump(() => v.Msgs.Any(x => x.Text == "hello bob"), 20000, "sent message shown");
            // The same object the view holds, so the read mark below shows on it.
            SocialMsg mine = v.Msgs.First(x => x.Text == "hello bob");

            Assert.True(Api.Ok(bob.Call("POST", "messages", Body("to", "alice", "text", "hi alice", "client_id", "h1"))));
            Ui.Pump(() => v.Msgs.Any(x => x.Text == "hi alice"), 20000, "bob's message in the chat");

            // Marking read up to this id must set Read on the shown message.
            Assert.True(Api.Ok(bob.Call("POST", "read", Body("with", "alice", "upto", mine.Id))));
            Ui.Pump(() => mine.Read, 20000, "read mark");

            Toast t = Ui.Get<Toast>(m, "toast");
            // Any earlier toast is hidden so the wait below sees a new one.
            if (t != null) t.Hide();
            // Closing the chat removes it from chats; a message that then arrives with no chat
            // open must raise a toast naming the sender.
            Ui.Close(ch);
            Assert.False(chats.ContainsKey("bob"));
            Assert.True(Api.Ok(bob.Call("POST", "messages", Body("to", "alice", "text", "still there?", "client_id", "h2"))));
            Ui.Pump(() => (t = Ui.Get<Toast>(m, "toast")) != null && t.Visible && t.Who == "bob", 20000, "toast");
            Ui.Close(m);
        }
    }

    [Fact]
    public void SocialDataParseFillsTheLists()
    {
        // Single quotes are swapped for double quotes before parsing, which keeps the JSON literal
        // readable.
        SocialData d = SocialData.Parse(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
            "{'name':'alice','friend_cap':300,'friends':[{'name':'bob','status':'online','unread':2}],"
            + "'conversations':[{'name':'bob','status':'online','unread':2,'friend':true,'last':{'id':7,'at':100,'text':'hi','from':'bob'}}],"
            + "'message_requests':[{'name':'eve','unread':1,'last':{'id':9,'at':120,'text':'psst','from':'eve'}},{'name':'zoe'}],"
            + "'incoming':[{'name':'carol'}],'outgoing':[{'name':'dan'}],'blocked':[{'name':'mal'}]}".Replace('\'', '"')));
        Assert.Equal("alice", d.Me);
        Assert.Equal(300, d.Cap);
        SocialPeer f = d.Friends.Single();
        // Entries of friends count as friends even though the JSON has no friend key for them.
        Assert.Equal("bob online 2 True", f.Name + " " + f.Status + " " + f.Unread + " " + f.Friend);
        SocialPeer c = d.Recent.Single();
        Assert.Equal("bob 7 100 hi bob True", c.Name + " " + c.LastId + " " + c.LastAt + " " + c.LastText + " " + c.LastFrom + " " + c.Friend);
        // The second request has only a name, so it gets LastId 0, no text and Unread 0; requests
        // are not friends.
        Assert.Equal("eve 9 psst 1 False|zoe 0  0 False", string.Join("|", d.Requests.Select(p => p.Name + " " + p.LastId + " " + p.LastText + " " + p.Unread + " " + p.Friend)));
        Assert.Equal(new[] { "carol", "dan", "mal" }, d.Incoming.Concat(d.Outgoing).Concat(d.Blocked));
        SocialData e = SocialData.Parse(new Dictionary<string, object> { { "name", "x" } });
        // Without friend_cap the cap is 200, and with no lists All is empty.
        Assert.Equal(200, e.Cap);
        Assert.Empty(e.All);
    }

    static SocialMsg Msg(long id, string from, string text = "t", bool read = false)
    {
        // To is the other side: "you" for messages from me, and me otherwise.
        return new SocialMsg { Id = id, From = from, To = from == "me" ? "you" : "me", Text = text, At = Social.Now(), Read = read };
    }

    [Fact]
    public void ChatViewKeepsIdOrderAndSkipsRepeats()
    {
        using (ChatView v = new ChatView { Me = "me", Size = new Size(378, 402) })
        {
            // Add keeps Msgs in id order whatever the arrival order, and returns true only for a
            // new id.
            Assert.True(v.Add(Msg(30, "me")));
            Assert.True(v.Add(Msg(10, "you")));
            Assert.True(v.Add(Msg(20, "me")));
            Assert.Equal(new long[] { 10, 20, 30 }, v.Msgs.Select(x => x.Id));
            // A repeated id returns false and changes no text; a repeat marked read sets Read on
            // the kept message, and a later unread repeat does not clear it.
            Assert.False(v.Add(Msg(20, "me", "again")));
            Assert.False(v.Add(Msg(30, "me", "again", true)));
            Assert.False(v.Add(Msg(30, "me", "again", false)));
            Assert.Equal(3, v.Msgs.Count);
            Assert.True(v.Msgs[2].Read);
            Assert.Equal("t", v.Msgs[2].Text);
            v.More = true;
            // Older messages merge into id order, and the repeated 20 is skipped, keeping its
            // text. More ends false after this call, and FirstId becomes the oldest id, 5.
            v.AddOlder(new List<SocialMsg> { Msg(5, "you"), Msg(20, "me", "held"), Msg(7, "you") }, false);
            Assert.Equal(new long[] { 5, 7, 10, 20, 30 }, v.Msgs.Select(x => x.Id));
            Assert.Equal("t", v.Msgs[3].Text);
            Assert.False(v.More);
            Assert.Equal(5, v.FirstId);
        }
    }

    // the rows as "kind:section-or-name" with their tops
    static List<KeyValuePair<string, int>> Rows(FriendList fl)
    {
        // Reads the private rows list and each row's public Kind, Sec, Name and Y fields by
        // reflection; the key uses Sec for section rows and Name otherwise, and Y is the row's
        // top.
        Func<object, string, object> f = (r, n) => r.GetType().GetField(n).GetValue(r);
        return Ui.Get<IList>(fl, "rows").Cast<object>()
            .Select(r => new KeyValuePair<string, int>(f(r, "Kind") + ":" + (f(r, "Sec") ?? f(r, "Name")), (int)f(r, "Y"))).ToList();
    }

    static string Kinds(FriendList fl) { return string.Join(" ", Rows(fl).Select(r => r.Key)); }

    static void ClickAt(FriendList fl, int x, string row, int dy)
    {
        // Sends a left click at x, dy pixels below the named row's top.
        Ui.Call(fl, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, x, Rows(fl).First(r => r.Key == row).Value + dy, 0));
    }

    [Fact]
    public void FriendListSectionsAndButtons()
    {
        SocialData d = new SocialData { Me = "me" };
        d.Recent.Add(new SocialPeer { Name = "bob", LastText = "hi", LastFrom = "bob", LastId = 3 });
        d.Requests.Add(new SocialPeer { Name = "eve", LastText = "psst" });
        d.Friends.Add(new SocialPeer { Name = "zed", Status = "offline", Friend = true });
        d.Friends.Add(new SocialPeer { Name = "bob", Status = "online", Friend = true });
        d.Incoming.Add("carol"); d.Outgoing.Add("dan"); d.Blocked.Add("mal");
        using (FriendList fl = new FriendList { Size = new Size(240, 600), Data = d })
        {
            List<string> acts = new List<string>();
            fl.Act += (a, n) => acts.Add(a + " " + n);
            fl.Rebuild();
            // The friends section starts open with both friends listed, blocked starts closed, and
            // the message request has no row of its own.
            Assert.Equal("head:recent conv:bob head:msgreq head:friends friend:bob friend:zed head:requests in:carol out:dan head:blocked", Kinds(fl));
            // Worked: with width 240 the click lands at x = 240 - 8 - 64 + 12 = 180, 22 px below
            // the incoming row's top, on its accept button.
            ClickAt(fl, fl.Width - 8 - 64 + 12, "in:carol", 22);   // the round accept button
            Assert.Equal(new[] { "accept carol" }, acts);
            // Header clicks raise no Act: the friends section closes and the blocked one opens.
            ClickAt(fl, 60, "head:friends", 15);
            ClickAt(fl, 60, "head:blocked", 15);
            Assert.Equal("head:recent conv:bob head:msgreq head:friends head:requests in:carol out:dan head:blocked blocked:mal", Kinds(fl));
            Assert.Equal(new[] { "accept carol" }, acts);
            fl.Height = 200;   // the scrollbar thumb is dragged and released over a header: the release toggles nothing
            // Width - 4 = 236 is on the scrollbar, which needs the smaller height to appear.
            Ui.Call(fl, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, fl.Width - 4, 20, 0));
            ClickAt(fl, 60, "head:requests", 15);
            Ui.Call(fl, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 60, 15, 0));
            Assert.Equal("head:recent conv:bob head:msgreq head:friends head:requests in:carol out:dan head:blocked blocked:mal", Kinds(fl));
        }
    }

    [Fact]
    public void AvatarImportCropsTheCentreSquare()
    {
        Program.TestMode = true;   // avatars beside the tests, not in the user's folder
        string file = Path.Combine(Path.GetTempPath(), "o3crop-" + Guid.NewGuid().ToString("N") + ".png");
        // 300 x 200 red, with a blue 200 x 200 square from x 50 to 250, the image's centred
        // square.
        using (Bitmap b = new Bitmap(300, 200))
        {
            using (Graphics g = Graphics.FromImage(b))
            {
                g.Clear(Color.Red);
                using (SolidBrush br = new SolidBrush(Color.Blue)) g.FillRectangle(br, 50, 0, 200, 200);
            }
            b.Save(file);
        }
        try
        {
            // The result is 128 x 128 and blue at points 3 px inside each edge and in the middle,
            // so none of the red side strips reach it.
            using (Bitmap a = (Bitmap)Avatar.Import(file, "croptest"))
            {
                Assert.Equal(new Size(128, 128), a.Size);
                foreach (Point p in new[] { new Point(3, 64), new Point(124, 64), new Point(64, 3), new Point(64, 124), new Point(64, 64) })
                    Assert.Equal(Color.Blue.ToArgb(), a.GetPixel(p.X, p.Y).ToArgb());
            }
            // In test mode the avatar is saved under avatars in the tests' folder; finally removes
            // it and the source image.
            Assert.True(File.Exists(Path.Combine(Ui.Dir, "avatars", "croptest.png")));
        }
        finally { Avatar.Remove("croptest"); File.Delete(file); }
    }
}
