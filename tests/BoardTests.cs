/*
 * Feeds the plug-in's milestone board (command -48) and treasure wheel (command 10) with packets
 * that use the item templates from GameData. It checks what the HUD draws, what it sends back and
 * what it logs. Each board is asked for when its HUD button is tapped or the game's own board is
 * shown, and the game's board is then hidden. Rewards can carry a trailing options block keyed by
 * Magic, and the wheel a meta block. These blocks give quantities and option lines to the detail
 * view that an icon tap opens.
 */
using System.Linq;
using Game1;
using Game1.BagVip;
using Xunit;
using static LordeTec.Tests.Host;

namespace LordeTec.Tests
{
    public class BoardTests
    {
        /// <summary>
        /// The trailing block is read only when it starts with this short; any other value is
        /// logged as unexpected.
        /// </summary>
        private const short Magic = 0x4f30;

        /// <summary>
        /// Items 10, 11 and 12 with icons 500, 501 and 502; option 0 is "+#% HP" and option 30 a
        /// warning.
        /// </summary>
        private static void GameData()
        {
            ItemTemplates.add(new ItemTemplate { id = 10, iconID = 500, name = "Đậu thần", gender = 3 });
            ItemTemplates.add(new ItemTemplate { id = 11, iconID = 501, name = "Capsule", gender = 3 });
            ItemTemplates.add(new ItemTemplate { id = 12, iconID = 502, name = "Ngọc", gender = 0 });
            var options = new ItemOptionTemplate[31];
            options[0] = new ItemOptionTemplate { id = 0, name = "+#% HP" };
            options[30] = new ItemOptionTemplate { id = 30, name = "Không thể giao dịch" };
            GameScr.gI().iOptionTemplates = options;
        }

        /// <summary>
        /// Two tabs: "Điểm Danh" with four rows (claimed, claimable, locked, unlabelled) and "Gift
        /// Code" with one claimable row, then the given trailing bytes.
        /// </summary>
        private static Message Board(params object[] trailing)
        {
            // Per tab come the name, the points and the row count. Per row come an int (shown as
            // Mốc n when the label is empty), the label, a state byte and a reward count byte.
            // Each reward then gives an item id short and an int quantity. Ngày 3 has a count of
            // 0, so its row ends there.
            object[] tabs =
            {
                (byte)2,
                "Điểm Danh", 5, (byte)4,
                1, "Ngày 1", (byte)2, (byte)1, (short)10, 3,
                2, "Ngày 2", (byte)1, (byte)1, (short)11, 1,
                3, "Ngày 3", (byte)0, (byte)0,
                4, "", (byte)0, (byte)1, (short)10, 1,
                "Gift Code", 0, (byte)1,
                0, "Code", (byte)1, (byte)1, (short)12, 2
            };
            return new Message(-48, Packet(tabs.Concat(trailing).ToArray()));
        }

        [Fact]
        public void Milestone_board_opens_from_the_reply_and_claims_rows()
        {
            Reset();
            GameData();
            Tap("P.Lợi");
            PhucLoi.instance.isShow = true;
            Frame();
            Assert.False(PhucLoi.instance.isShow);
            // The tap and the game's board being shown each send a -52 request, and the game's
            // board is hidden.
            Assert.Equal(new[] { (sbyte)-52, (sbyte)-52 }, Session_ME.gI().sent.Select(m => m.command));

            // Four groups, one per reward of the whole board in order; group 0 holds one option,
            // id 0 with value 15, so the first row's bean shows +15% HP.
            Controller.onMessage(Board(Magic, 4, (byte)1, (short)0, 15, (byte)0, (byte)0, (byte)0));
            var g = Frame();
            // Three rows fit a page: Ngày 3 is drawn, and Mốc 4 only after Xuống, on page 2/2.
            Assert.True(Has(g, "Điểm Danh") && Has(g, "Điểm hiện tại: 5") && Has(g, "Ngày 3") && Has(g, "Đã nhận") && Has(g, "1/2"));
            Assert.False(Has(g, "Mốc 4"));
            Tap("Xuống");
            Assert.True(Has(Frame(), "Mốc 4") && Has(Frame(), "2/2"));
            Tap("Lên");

            Tap("Nhận");
            Assert.Equal("-48:0,0,1", LastSent);
            Tap("500");
            g = Frame();
            Assert.True(Has(g, "Đậu thần") && Has(g, "SL: x3  |  ID: 10") && Has(g, "- +15% HP"));

            Tap("Gift Code");
            Assert.False(Has(Frame(), "Đậu thần"));
            Tap("Nhận");
            Assert.Equal("-48:1,0,0", LastSent);
            // Claiming the gift code row closes the board; a new board message opens it again.
            Assert.False(ValrolioHud.showMilestoneBoard);

            Controller.onMessage(Board());
            Tap("X");
            Assert.False(ValrolioHud.IsAnyModalOpen());
        }

        [Fact]
        public void Board_options_block_needs_its_magic_and_is_optional()
        {
            Reset();
            GameData();
            Controller.onMessage(Board());
            // With nothing after the tabs, rem is 0 against the four rewards counted as flat=4,
            // and the detail view says there are no extra stats.
            Assert.Contains("no trailing options block (rem=0, flat=4)", Log.Last());
            Tap("500");
            Assert.True(Has(Frame(), "Không có chỉ số cộng thêm"));

            Controller.onMessage(Board((short)0x1234, 4));
            Assert.Contains("unexpected trailing magic=0x1234", Log.Last());

            // Group g belongs to the g-th reward of the whole board; option 30 is drawn in red.
            Controller.onMessage(Board(Magic, 5, (byte)0, (byte)0, (byte)1, (short)30, 1, (byte)0, (byte)1, (short)0, 9));
            Assert.Contains("HandleMilestoneBoard OK: tabs=2 flat=4 opts=1", Log.Last());
            Tap("Xuống");
            Tap("500");
            Drawn warning = Text(Frame(), "- Không thể giao dịch");
            Assert.Equal(mFont.tahoma_7_red.color, warning.color);
            // Tapping the warning line closes only the detail view; the board stays open.
            Tap(warning);
            Assert.True(ValrolioHud.showMilestoneBoard);
            Assert.False(Has(Frame(), "- Không thể giao dịch"));
        }

        private static Message Wheel(params object[] meta)
        {
            // Lists the three reward icons, the price 10 and the spin count 4; its first byte is
            // 0, where the spin result later starts with 1.
            object[] board =
            {
                (byte)0, (byte)3, (short)500, (short)501, (short)502,
                (byte)7, 10, (short)-1, 4,
                (byte)1, 10, (byte)1, (short)500, 1,
                (byte)1, (short)501
            };
            return new Message(10, Packet(board.Concat(meta).ToArray()));
        }

        [Fact]
        public void Treasure_wheel_opens_spins_and_shows_results()
        {
            Reset();
            GameData();
            Tap("V.Quay");
            TamBao.instance.isShow = true;
            Frame();
            Assert.Equal(new[] { (sbyte)-53, (sbyte)-53 }, Session_ME.gI().sent.Select(m => m.command));

            // The meta gives reward 0 (item 10) quantity 5 and option 0 with value 20, and reward
            // 1 (item 11) quantity 1 with no option.
            Controller.onMessage(Wheel(Magic, (byte)2, (short)10, 5, (byte)1, (short)0, 20, (short)11, 1, (byte)0));
            var g = Frame();
            Assert.True(Has(g, "Giá: 10 ngọc | Đã quay: 4") && Has(g, "502"));
            Assert.Equal("501", g.drawn.Last(d => d.kind == "icon").text);

            Tap("Quay x5");
            // Quay x5 sends command 10 with the count 5.
            Assert.Equal("10:5", LastSent);
            // A result of two icons, 502 and 500, raises the spin count from 4 to 6 and is drawn
            // as the last two icons.
            Controller.onMessage(new Message(10, Packet((byte)1, (byte)2, (short)502, (short)500)));
            g = Frame();
            Assert.True(Has(g, "Giá: 10 ngọc | Đã quay: 6"));
            Assert.Equal(new[] { "502", "500" }, g.drawn.Where(d => d.kind == "icon").TakeLast(2).Select(d => d.text));

            // Reward 0 has its meta; reward 2 has none and is found by its icon.
            Tap(g.drawn.First(d => d.text == "500"));
            Assert.True(Has(Frame(), "SL: x5  |  ID: 10") && Has(Frame(), "- +20% HP"));
            Tap(g.drawn.First(d => d.text == "502"));
            Assert.True(Has(Frame(), "SL: x1  |  ID: 12"));
            // The result icon 500 opens the same reward as the wheel's icon 500.
            Tap(g.drawn.Last(d => d.text == "500"));
            Assert.True(Has(Frame(), "SL: x5  |  ID: 10"));
            Tap("X");
            Assert.False(ValrolioHud.IsAnyModalOpen());
        }
    }
}
