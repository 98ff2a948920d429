/*
 * Drives the plug-in's per-frame automation through GameScr.update, one rule at a time. Each rule
 * is turned on through its ValrolioHud flag, run for a frame or two, then turned off. Its effect
 * is read from the player's fields, the focus, the last notice and the calls GameCalls.log
 * records. All rules act on the one player from Reset, so each step starts where the one before
 * left it. A second test checks which characters get the red boss line and where its ends are
 * drawn.
 */
using System.Linq;
using Game1;
using Game1.Mod.XMAP;
using UnityEngine;
using Xunit;
using static LordeTec.Tests.Host;

namespace LordeTec.Tests
{
    public class AutomationTests
    {
        /// <summary>
        /// Two frames by default, so a rule that acts on the first frame is shown not to act again
        /// on the second.
        /// </summary>
        private static void Update(int frames = 2)
        {
            for (int i = 0; i < frames; i++) GameScr.gI().update();
        }

        [Fact]
        public void Each_automation_rule_acts_once_within_its_cooldown()
        {
            var me = Reset();
            ValrolioHud.isAutoPeanKi10 = true;
            me.cMP = 10;
            Update();
            // MP 10 is not below 10; only 9 starts the bean, and the second frame of that run adds
            // nothing, so the log holds a single call.
            me.cMP = 9;
            Update();
            ValrolioHud.isAutoPeanKi10 = false;
            Assert.Equal("doUseHP", GameCalls.log.Single());

            ValrolioHud.isAutoRevive = true;
            me.cHP = 0;
            Update();
            ValrolioHud.isAutoRevive = false;
            me.cHP = 100;
            Assert.Equal("returnTownFromDead", GameCalls.log.Last());

            // A boss 50 px to the right: focused, then dodged 140 px to the left.
            var boss = new Game1.Char { charID = -3, cTypePk = 5, cName = "Boss", cHP = 10, cx = 350, cy = 200 };
            // The pet's name carries the boss tag, yet it is not focused; the real boss is, and
            // the player at x 300 ends at 300 - 140 = 160.
            GameScr.vCharInMap.addElement(new Game1.Char { isPet = true, cName = "[BOSS] pet", cHP = 10, cx = 300, cy = 200 });
            GameScr.vCharInMap.addElement(boss);
            ValrolioHud.isFocusBoss = ValrolioHud.isAutoDodgeBoss = true;
            GameCalls.log.Clear();
            Update();
            ValrolioHud.isFocusBoss = ValrolioHud.isAutoDodgeBoss = false;
            Assert.Same(boss, me.charFocus);
            Assert.Equal((160, "charMove"), (me.cx, GameCalls.log.Single()));

            ValrolioHud.isAutoDoBoss = true;
            Update(1);
            // Finding a boss in the current map turns this rule off after one frame and names the
            // zone in the notice.
            Assert.False(ValrolioHud.isAutoDoBoss);
            Assert.Equal("Đã tìm thấy BOSS: Boss tại khu 0", LastNotice);
            // With no boss in the map, zones are scanned from 0, passing the current one.
            GameScr.vCharInMap = new MyVector();
            ValrolioHud.isAutoDoBoss = true;
            Update();
            ValrolioHud.isAutoDoBoss = false;
            Assert.Equal("requestChangeZone(1,-1)", GameCalls.log.Last());

            GameCalls.log.Clear();
            ValrolioHud.isVuotDiaHinh = true;
            Input.held.Add(KeyCode.LeftArrow);
            Input.held.Add(KeyCode.DownArrow);
            Update();
            ValrolioHud.isVuotDiaHinh = false;
            // The left arrow moves x from 160 to 124, 36 px, and the down arrow moves y as well,
            // all in one charMove over two frames.
            Assert.Equal((124, 236, "charMove"), (me.cx, me.cy, GameCalls.log.Single()));

            PickMob.isGoBack = true;
            (PickMob.mapGoback, PickMob.zoneGoback, PickMob.xGoback, PickMob.yGoback) = (6, 0, 900, 300);
            // While the saved map 6 is not the current map, the player stays put. Once it matches,
            // the player is placed at the saved 900, 300. The whole go-back adds one call to the
            // log after the terrain move.
            Update(1);
            Assert.Equal(124, me.cx);
            PickMob.mapGoback = TileMap.mapID;
            Update();
            Assert.Equal((900, 300), (me.cx, me.cy));
            Assert.Equal(2, GameCalls.log.Count);
        }

        [Fact]
        public void Boss_line_runs_from_the_player_to_each_living_boss()
        {
            var me = Reset();
            Game1.Char[] chars =
            {
                new Game1.Char { charID = -1, cTypePk = 5, cHP = 5, cx = 400, cy = 300 },
                new Game1.Char { charID = 7, cName = "$Cell", cHP = 5, cx = 500, cy = 100 },
                new Game1.Char { charID = 8, cName = "Big", cTypePk = 5, cHP = 5, cHPFull = 2000000, cx = 600, cy = 100 },
                new Game1.Char { charID = 9, cName = "[BOSS] Dead", cHP = 0, cx = 700, cy = 100 },
                new Game1.Char { charID = -2, cTypePk = 5, isMiniPet = true, cHP = 5, cx = 800, cy = 100 },
                new Game1.Char { charID = 10, cName = "Player", cTypePk = 5, cHP = 5, cHPFull = 999999, cx = 900, cy = 100 },
            };
            foreach (var c in chars) GameScr.vCharInMap.addElement(c);
            GameScr.cmx = 100;
            GameScr.cmy = 50;
            ValrolioHud.isLineToBoss = true;
            // Boss lines are told apart from all other drawing by kind line and colour 0xFF2222.
            var lines = Frame().drawn.Where(d => d.kind == "line" && d.color == 0xFF2222).ToList();
            ValrolioHud.isLineToBoss = false;
            // Every point is drawn shifted by cmx 100 and by cmy 50 plus 20, so the boss at (400,
            // 300) ends at (300, 230) and the player's end (200, 130) is world (300, 200). No line
            // goes to the dead boss, the mini pet or the cTypePk 5 character with 999999 max HP.
            // The one with 2000000 max HP gets a line, as does the $ name.
            Assert.Equal(new[] { (200, 130, 300, 230), (200, 130, 400, 30), (200, 130, 500, 30) }, lines.Select(d => (d.x, d.y, d.w, d.h)));
        }
    }
}
