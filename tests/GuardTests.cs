/*
 * Checks the plug-in's guards on game methods. Panels and menus are refused while a movement key
 * is down or the map is changing or loading, and negative keys are kept from UpdateKey. Paint
 * errors are caught and logged once, and invalid body part indexes are replaced. Stat and damage
 * commands are read as 32-bit values or less. Passed calls show in GameCalls.log and suppressed
 * errors in Log.
 */
using System.Linq;
using Game1;
using Game1.Mod;
using UnityEngine;
using Xunit;
using static LordeTec.Tests.Host;

namespace LordeTec.Tests
{
    public class GuardTests
    {
        [Fact]
        public void Movement_keys_and_map_changes_keep_panels_and_menus_closed()
        {
            Reset();
            Panel panel = GameCanvas.panel;
            // W held and LeftArrow pressed each keep the panel from showing, and OpenMenu is
            // refused with W held and during a map change or load, so no call reaches the log.
            Input.held.Add(KeyCode.W);
            panel.show();
            ModFunc.GI().OpenMenu();
            Input.held.Clear();
            Input.pressed.Add(KeyCode.LeftArrow);
            panel.show();
            Input.pressed.Clear();
            Assert.False(panel.isShow);
            Game1.Char.ischangingMap = true;
            ModFunc.GI().OpenMenu();
            Game1.Char.ischangingMap = false;
            Game1.Char.isLoadingMap = true;
            ModFunc.GI().OpenMenu();
            Game1.Char.isLoadingMap = false;
            Assert.Empty(GameCalls.log);

            panel.show();
            ModFunc.GI().OpenMenu();
            Assert.True(panel.isShow);
            // A negative key is answered false without reaching the game; 5 passes through and is
            // logged.
            Assert.False(ModFunc.GI().UpdateKey(-3));
            Assert.True(ModFunc.GI().UpdateKey(5));
            Assert.Equal(new[] { "OpenMenu", "UpdateKey(5)" }, GameCalls.log);
        }

        [Fact]
        public void Paint_errors_are_swallowed_and_logged_once_and_bad_parts_repaired()
        {
            Reset();
            ShowBoss.PaintKilledBoss(null);
            ShowBoss.PaintKilledBoss(null);
            // A null mGraphics makes each paint throw; the two ShowBoss failures leave one log
            // line, and the two Panel ones one between them.
            new Panel().paint(null);
            new Panel().paintBottomMoneyInfo(null);
            Assert.Single(Log, l => l.Contains("Suppressed ShowBoss.PaintKilledBoss error"));
            Assert.Single(Log, l => l.Contains("Suppressed Panel."));

            // There are 20 parts and part 3 is null, so head -5, body 99 and leg 3 are all
            // invalid. For gender 1 they become 1, 15 and 16, and the body is still drawn in three
            // draws.
            GameScr.parts = Enumerable.Range(0, 20).Select(i => i == 3 ? null : new Part()).ToArray();
            var c = new Game1.Char { cgender = 1, head = -5, body = 99, leg = 3 };
            var g = new mGraphics();
            c.paintCharBody(g, 10, 20, 0, 0, false);
            Assert.Equal((1, 15, 16), (c.head, c.body, c.leg));
            Assert.Equal(3, g.drawn.Count);
            GameScr.parts = Enumerable.Range(0, 10).Select(i => new Part()).ToArray();
            // With 10 parts, 12 is out of range for all three, which become 2, 0 and 0; the null
            // mGraphics error is logged once across both calls.
            c = new Game1.Char { cgender = 2, head = 12, body = 12, leg = 12 };
            c.paintCharBody(null, 0, 0, 0, 0, false);
            c.paintCharBody(null, 0, 0, 0, 0, false);
            Assert.Equal((2, 0, 0), (c.head, c.body, c.leg));
            Assert.Single(Log, l => l.Contains("Suppressed Char.paintCharBody error"));
        }

        [Fact]
        public void Stats_and_damage_of_the_listed_commands_are_read_as_int32_or_less()
        {
            var me = Reset();
            Controller.onMessage(new Message(-42, Packet(1000, 2000, 300, 400, 55, 66, 7)));
            Assert.Equal(new double[] { 1000, 2000, 300, 400, 55, 66, 7 }, new[] { me.cHP, me.cHPFull, me.cMP, me.cMPFull, me.cDamFull, me.cDefull, me.cCriticalFull });
            // The stats line is logged only for the first -42.
            Controller.onMessage(new Message(-42, Packet(1, 2, 3, 4, 5, 6, 7)));
            Assert.Single(Log, l => l.Contains("Stats after -42"));
            Assert.Contains(Log, l => l.EndsWith("Stats after -42: HP=1000/2000, MP=300/400, Dame=55, Def=66, Crit=7"));

            me.cHP = 1000;
            // -60 and -9 each read a 4-byte damage: 1000 - 250 - 50 = 700.
            Controller.onMessage(new Message(-60, Packet(250)));
            Controller.onMessage(new Message(-9, Packet(50)));
            Assert.Equal(700, me.cHP);

            // Outside those commands the game's own 8-byte reads stay; readStatLong reads 4 bytes
            // for every command.
            var reader = new myReader(Packet(5L, 7L, 9, (short)3, (byte)1));
            // readLong and readIntToLongDQT take 8 bytes each. readStatLong then takes the int 9,
            // and with 3 bytes left the short 3. With 1 byte left it gives 0 and leaves that byte
            // unread.
            Assert.Equal((5L, 7.0, 9.0, 3.0, 0.0), (reader.readLong(), reader.readIntToLongDQT(), reader.readStatLong(), reader.readStatLong(), reader.readStatLong()));
            Assert.Equal(1, reader.available());

            // With 2 bytes left the stats fall back to a short, then to 0.
            Controller.onMessage(new Message(-42, Packet((short)12)));
            Assert.Equal((12.0, 0.0), (me.cHP, me.cCriticalFull));
            // readLong needs 4 bytes: with 2 left it gives 0 and reads nothing.
            me.cHP = 100;
            var msg = new Message(-12, Packet((short)40));
            Controller.onMessage(msg);
            Assert.Equal((100.0, 2), (me.cHP, msg.reader().available()));
        }
    }
}
