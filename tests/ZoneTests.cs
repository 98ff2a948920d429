/*
 * Tests the zone picker: the function icon asks the server for zones, the native zone panel lists
 * and scrolls them and changes zone on a tap, and a custom modal pages them sixteen at a time.
 * GameCalls.log records the calls sent to the game, so an empty or single-entry log proves that no
 * extra request went out.
 */
using System.Linq;
using Game1;
using UnityEngine;
using Xunit;

namespace LordeTec.Tests
{
    public class ZoneTests
    {
        /// <summary>
        /// Fills the GameScr singleton with count zones numbered from 100, each showing 3 of 15
        /// players, and returns it so tests can edit single entries.
        /// </summary>
        private static GameScr ZoneList(int count)
        {
            GameScr gs = GameScr.gI();
            gs.zones = Enumerable.Range(100, count).ToArray();
            gs.pts = new int[count];
            gs.numPlayer = Enumerable.Repeat(3, count).ToArray();
            gs.maxPlayer = Enumerable.Repeat(15, count).ToArray();
            return gs;
        }

        [Fact]
        public void Zone_icon_asks_the_server_and_a_tapped_row_changes_zone()
        {
            Host.Reset();
            Host.Tap("Tab2");
            Host.TapFunctionIcon(4);
            Assert.Equal("openUIZone", GameCalls.log.Single());

            GameScr gs = ZoneList(20);
            // With zoneID 101 the row at index 1 is marked current, and the bare count "3" must
            // not be drawn on its own.
            gs.zones[3] = -1;
            TileMap.zoneID = 101;
            gs.openUIZone();
            Panel panel = GameCanvas.panel;
            Assert.True(panel.isShow && panel.type == Panel.TYPE_ZONE && ModFunc.GI().userOpenZones);

            var g = new mGraphics();
            panel.paint(g);
            Assert.True(Host.Has(g, "100") && Host.Has(g, "3/15 (Hiện tại)") && !Host.Has(g, "3"));
            // The native panel hides the HUD and takes the input.
            Assert.False(Host.Has(Host.Frame(), "Donate"));

            // The pointer is released 5 px into the fourth 24-px row, so the tap picks index 3
            // and, because zones[3] is -1, the request carries 3 and -1 and the panel closes.
            GameCanvas.px = panel.xScroll + 50;
            GameCanvas.py = panel.yScroll + 3 * 24 + 5;
            GameCanvas.isPointerJustRelease = true;
            panel.updateKeyScrollView();
            Assert.Equal("requestChangeZone(3,-1)", GameCalls.log.Last());
            Assert.False(panel.isShow);
            Assert.Equal(3, panel.selected);
            Host.Tap("T1");
        }

        [Fact]
        public void Zone_list_scrolls_by_wheel_and_drag_and_a_drag_is_no_tap()
        {
            Host.Reset();
            ZoneList(20);
            Panel panel = GameCanvas.panel;
            panel.setTypeZone();
            panel.show();

            // 20 rows of 24 px in a 240 px view scroll 0..240; one wheel step is two rows.
            Input.mouseScrollDelta = new Vector2(0, -1);
            // One wheel step moves two 24-px rows (48 px); ten steps would reach 480 but are
            // clamped to 240, the 480-px list minus the 240-px view.
            panel.updateKeyScrollView();
            Assert.Equal(48, panel.cmy);
            Input.mouseScrollDelta = new Vector2(0, -10);
            panel.updateKeyScrollView();
            Assert.Equal(240, panel.cmy);
            Input.mouseScrollDelta = default;

            GameCanvas.px = panel.xScroll + 20;
            GameCanvas.py = panel.yScroll + 20;
            GameCanvas.isPointerDown = true;
            panel.updateKeyScrollView();
            // Dragging down 100 px from the bottom scroll position moves cmy back from 240 to 140.
            GameCanvas.py += 100;
            panel.updateKeyScrollView();
            Assert.Equal(140, panel.cmy);
            GameCanvas.isPointerDown = false;
            GameCanvas.isPointerJustRelease = true;
            // Releasing after a drag must send no request and keep the panel open.
            panel.updateKeyScrollView();
            Assert.Empty(GameCalls.log);
            Assert.True(panel.isShow);

            // A shown panel is clamped again when it paints fewer rows.
            ZoneList(12);
            // Twelve rows are 288 px, so the maximum scroll drops to 48 and the painted panel
            // clamps cmy to it.
            panel.paint(new mGraphics());
            Assert.Equal(48, panel.cmy);
        }

        [Fact]
        public void Zone_modal_pages_by_sixteen_and_a_cell_tap_changes_zone()
        {
            Host.Reset();
            GameScr gs = ZoneList(20);
            gs.zones[17] = -1;
            GameCanvas.panel.show();
            ValrolioHud.OpenCustomZoneModal();
            Assert.False(GameCanvas.panel.isShow);

            var g = Host.Frame();
            // The first page ends at index 15 (zone 115), and index 17, whose zone is -1, is shown
            // by its index on page 2.
            Assert.True(Host.Has(g, "Trang 1/2 (20 khu)") && Host.Has(g, "Khu 115") && !Host.Has(g, "Khu 116"));
            Host.Tap("< Trước");
            Host.Tap("Sau >");
            g = Host.Frame();
            Assert.True(Host.Has(g, "Trang 2/2 (20 khu)") && Host.Has(g, "Khu 17") && Host.Has(g, "Khu 119"));
            // Tapping that cell sends one request for index 17 and closes the modal.
            Host.Tap(Host.Text(g, "Khu 17"));
            Assert.Equal("requestChangeZone(17,-1)", GameCalls.log.Single());
            Assert.False(ValrolioHud.IsAnyModalOpen());

            ValrolioHud.OpenCustomZoneModal();
            Host.Tap("X");
            Assert.False(ValrolioHud.IsAnyModalOpen());
            ValrolioHud.OpenCustomZoneModal();
            // A tap at (2, 400), apparently outside the modal, closes it without sending another
            // request.
            Host.Tap(2, 400);
            Assert.False(ValrolioHud.IsAnyModalOpen());
            Assert.Single(GameCalls.log);
        }
    }
}
