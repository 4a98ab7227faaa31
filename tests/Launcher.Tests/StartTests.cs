/*
 * Starts the launcher against a two-user stand and checks the settled status pill and the visible
 * login field.
 */
using System.Drawing;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartShowsLoginWithPlayersCount()
    {
        using (Stand s = new Stand("--user alice:alice123:alice@mail.example --user bob:bob123"))
        {
            MainForm m = Ui.Start(s);
            // Waits until the pill leaves its initial connecting text before asserting.
            Ui.Pump(() => Ui.Get<string>(m, "pill") != "Đang kết nối…");
            Assert.Equal("Online · 2 HLV", Ui.Get<string>(m, "pill"));
            Assert.True(Ui.Get<Field>(m, "user").Visible);
            Ui.Close(m);
        }
    }
}
