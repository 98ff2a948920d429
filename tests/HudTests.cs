/*
 * Drives the HUD by tapping drawn text and reading frames. It covers the top bar's collapse, tabs
 * and function icons, the MOD hub and the menus its tiles open, and how modals take input and give
 * it back. It also covers the grid bag's paging and item actions. Game calls are read from
 * GameCalls.log and notices from LastNotice. Static mod flags are turned off between menu entries.
 */
using System.Linq;
using Game1;
using Game1.Mod.XMAP;
using UnityEngine;
using Xunit;
using static LordeTec.Tests.Host;

namespace LordeTec.Tests
{
    public class HudTests
    {
        private static Item Item(short id, short icon, string name) => new Item { template = new ItemTemplate { id = id, iconID = icon, name = name }, quantity = 1 };

        [Fact]
        public void Top_bar_collapses_switches_tabs_and_runs_its_functions()
        {
            var me = Reset();
            // > collapses the bar so Donate is not drawn; < opens it again.
            Tap(">");
            Assert.False(Has(Frame(), "Donate"));
            Tap("<");
            Tap("Tab2");
            Assert.True(Has(Frame(), "T1") && !Has(Frame(), "Donate"));

            TapFunctionIcon(0);
            Assert.True(PickMob.tanSat);
            Assert.Equal("Tàn Sát: BẬT", LastNotice);
            // The active function icon is outlined in 0xFFD700.
            Assert.Contains(Frame().drawn, d => d.kind == "drawRect" && d.color == 0xFFD700);
            for (int i = 1; i <= 6; i++) TapFunctionIcon(i);
            // Icons 1 to 5 give these five calls; icon 6, the capsule, finds none in the bag and
            // only posts a notice.
            Assert.Equal(new[] { "LoadMapRight", "LoadMapCenter", "LoadMapLeft", "openUIZone", "UsePorata" }, GameCalls.log);
            Assert.Equal("Không có Capsule bay trong hành trang!", LastNotice);
            me.arrItemBag = new[] { Item(193, 1, "Capsule"), null, Item(194, 2, "Capsule VIP") };
            TapFunctionIcon(6);
            // Of ids 193 and 194, the Capsule VIP at bag slot 2, past the null slot, is the one
            // used.
            Assert.Equal("useItem(0,1,2,-1)", GameCalls.log.Last());
            Tap("T1");
            Assert.True(Has(Frame(), "Donate"));
        }

        [Fact]
        public void Modals_take_the_input_close_on_escape_and_on_a_map_change()
        {
            Reset();
            Tap("MOD");
            // While the hub is open, updateKey does not reach the game, and Escape closes every
            // modal.
            GameScr.gI().updateKey();
            Assert.True(ValrolioHud.showModHub);
            Input.pressed.Add(KeyCode.Escape);
            GameScr.gI().updateKey();
            Input.pressed.Clear();
            Assert.False(ValrolioHud.IsAnyModalOpen());
            Assert.Empty(GameCalls.log);

            Tap("MOD");
            Game1.Char.ischangingMap = true;
            // During a map change nothing is drawn and open modals are closed.
            Assert.Empty(Frame().drawn);
            Game1.Char.ischangingMap = false;
            Assert.False(ValrolioHud.IsAnyModalOpen());

            // A shown native panel hides the HUD and leaves the input to the game.
            GameCanvas.panel.show();
            Assert.Empty(Frame().drawn);
            Tap(GameCanvas.w - 42 - 13, 10);
            Assert.Equal("updateKey", GameCalls.log.Single());
        }

        [Fact]
        public void Mod_button_opens_the_hub_and_its_tiles_open_the_menus()
        {
            Reset();
            var g = Frame();
            // MOD is drawn at x 152 + 13, y 10.
            Assert.Equal((152 + 13, 10), (Text(g, "MOD").x, Text(g, "MOD").y));
            Tap("MOD");
            g = Frame();
            string[] tiles = { "Menu Auto", "Săn BOSS", "Túi Lưới", "Đặc Biệt", "Tối Ưu/Ẩn", "Lệnh Chat" };
            Assert.True(Has(g, "CHỨC NĂNG MOD") && tiles.All(t => Has(g, t)));
            Tap(Text(g, "Menu Auto"));
            // A tile replaces the hub with its menu, and tapping MOD while that menu is open keeps
            // it.
            Assert.True(Has(Frame(), "CHỨC NĂNG AUTO") && ValrolioHud.showAutoMenu && !ValrolioHud.showModHub);
            Tap("MOD");
            Assert.True(Has(Frame(), "CHỨC NĂNG AUTO"));
            Tap("X");
            Assert.False(ValrolioHud.IsAnyModalOpen());
            Tap("MOD");
            Tap("X");
            Assert.False(ValrolioHud.IsAnyModalOpen());
        }

        [Theory]
        [InlineData("Menu Auto", 8)]
        [InlineData("Săn BOSS", 6)]
        [InlineData("Đặc Biệt", 6)]
        [InlineData("Tối Ưu/Ẩn", 8)]
        [InlineData("Lệnh Chat", 8)]
        public void Every_menu_entry_flips_its_setting_or_calls_the_game(string tile, int entries)
        {
            for (int i = 0; i < entries; i++)
            {
                Reset();
                Tap("MOD");
                Tap(tile);
                // A menu's entries are its last entries text draws, so the i-th of them is the
                // entry under test.
                string before = Frame().drawn.Where(d => d.kind == "text").TakeLast(entries).ElementAt(i).text;
                Tap(before);
                // An entry that keeps the menu open must change its own label, from TẮT to BẬT for
                // a switch. Any notice it posts must contain the new label's last word.
                if (ValrolioHud.IsAnyModalOpen())
                {
                    string after = Frame().drawn.Where(d => d.kind == "text").TakeLast(entries).ElementAt(i).text;
                    Assert.NotEqual(before, after);
                    if (before.EndsWith("TẮT")) Assert.Equal(before[..^3] + "BẬT", after);
                    if (GameScr.info1.notices.Count > 0) Assert.Contains(after.Split(' ').Last(), LastNotice);
                }
                else
                {
                    // An entry that closes the menu must have made one game call, shown the native
                    // panel or opened the account manager.
                    Assert.True(GameCalls.log.Count == 1 || GameCanvas.panel.isShow || ModFunc.isOpenAccMAnager, before);
                }
                // Flags an entry may have set are turned off before the next entry is tried.
                PickMob.tanSat = PickMob.isGoBack = ModFunc.AnPlayer = ModFunc.HidePowerAura = ModFunc.GiamDungLuong = ModFunc.isLogo = ModFunc.isShowID = ModFunc.isOpenAccMAnager = false;
                ModFunc.GI().autoAttack = false;
                ValrolioHud.isDisableBagEffect = false;
            }
            // Entries of this menu leave the frame rate at 120 and the time scale at 1.5.
            if (tile == "Tối Ưu/Ẩn") Assert.Equal((120, 1.5f), (Application.targetFrameRate, Time.timeScale));
        }

        [Fact]
        public void Grid_bag_pages_selects_and_uses_wears_and_drops_items()
        {
            var me = Reset();
            GameScr.gI().iOptionTemplates = new[] { new ItemOptionTemplate { id = 0, name = "+#% HP" } };
            var bag = new Item[25];
            bag[0] = Item(20, 600, "Áo");
            bag[0].itemOption = new[] { new ItemOption(0, 15) };
            bag[21] = Item(21, 601, "Quần");
            // 25 slots make two pages with Quần at slot 21 on the second, and Áo's option 0 shows
            // as +15% HP.
            me.arrItemBag = bag;
            me.arrItemBody = new[] { Item(22, 602, "Giày") };
            Tap("MOD");
            Tap("Túi Lưới");
            var g = Frame();
            Assert.True(Has(g, "Trang 1/2") && Has(g, "Áo [20]") && Has(g, "- +15% HP") && Has(g, "600"));
            Tap("Dùng");
            Tap("Vứt");
            Tap(">");
            Tap("601");
            Assert.True(Has(Frame(), "Quần [21]"));
            Tap("Dùng");
            Tap("Đang Mặc");
            Tap("Tháo");
            Tap("Vứt");
            // Use and drop from the bag send useItem for slots 0 and 21; taking off and dropping
            // the worn item both send getItem(5,0).
            Assert.Equal(new[] { "useItem(0,1,0,-1)", "useItem(2,1,0,-1)", "useItem(0,1,21,-1)", "getItem(5,0)", "getItem(5,0)" }, GameCalls.log);
            Tap("Túi Cũ");
            // Túi Cũ opens the game's main panel and closes the HUD's modals.
            Assert.True(GameCanvas.panel.isShow && GameCanvas.panel.type == Panel.TYPE_MAIN && !ValrolioHud.IsAnyModalOpen());
        }
    }
}
