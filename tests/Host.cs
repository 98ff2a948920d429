using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Game1;
using Game1.Mod.XMAP;
using UnityEngine;
using Xunit;

// The patches and the HUD's state are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LordeTec.Tests
{
    /// <summary>
    /// Plays the host: loads the plug-in once, resets the stand-in game and the HUD between tests,
    /// paints frames and taps where a frame drew something.
    /// </summary>
    internal static class Host
    {
        internal static readonly Plugin Plugin = LoadPlugin();

        private static Plugin LoadPlugin()
        {
            var plugin = new Plugin();
            plugin.Load();
            return plugin;
        }

        internal static List<string> Log => Plugin.Log.lines;

        /// <summary>
        /// Closes the HUD's modals, switches its flags off, brings the top bar back to its first tab
        /// and gives the game a fresh player in map 5, zone 0.
        /// </summary>
        internal static Game1.Char Reset()
        {
            _ = Plugin;
            ValrolioHud.CloseAllModals();
            ValrolioHud.isAutoPeanHp10 = ValrolioHud.isAutoPeanKi10 = ValrolioHud.isAutoRevive = false;
            ValrolioHud.isLineToBoss = ValrolioHud.isFocusBoss = ValrolioHud.isAutoDodgeBoss = false;
            ValrolioHud.isAutoDoBoss = ValrolioHud.isVuotDiaHinh = false;
            PickMob.tanSat = PickMob.isGoBack = false;
            GameCanvas.w = 683;
            GameCanvas.h = 410;
            GameCanvas.panel = new Panel();
            GameCanvas.clearAllPointerEvent();
            Game1.Char.ischangingMap = Game1.Char.isLoadingMap = false;
            Input.held.Clear();
            Input.pressed.Clear();
            Input.mouseScrollDelta = default;
            GameScr.vCharInMap = new MyVector();
            TileMap.mapID = 5;
            TileMap.zoneID = 0;
            TileMap.pxw = 1200;
            TileMap.pxh = 600;
            mGraphics.zoomLevel = 1;
            var me = Game1.Char.current = new Game1.Char { me = true, cName = "Tester", cx = 300, cy = 200, cHP = 100, cHPFull = 100, cMP = 100, cMPFull = 100 };
            if (Has(Frame(), "<")) Tap("<");
            if (Has(Frame(), "T1")) Tap("T1");
            GameCalls.log.Clear();
            GameScr.info1.notices.Clear();
            Session_ME.gI().sent.Clear();
            return me;
        }

        internal static mGraphics Frame()
        {
            GUI.drawn.Clear();
            var g = new mGraphics();
            GameScr.gI().paint(g);
            return g;
        }

        /// <summary>
        /// Whether the frame drew the text, or an icon of that id.
        /// </summary>
        internal static bool Has(mGraphics g, string text) => g.drawn.Any(d => d.text == text);

        /// <summary>
        /// The last place the text, or an icon of that id, was drawn.
        /// </summary>
        internal static Drawn Text(mGraphics g, string text) => g.drawn.Last(d => d.text == text);

        internal static string LastSent
        {
            get
            {
                var (command, data) = Session_ME.gI().sent.Last();
                return command + ":" + string.Join(",", data);
            }
        }

        internal static void Tap(int x, int y)
        {
            GameCanvas.px = x;
            GameCanvas.py = y;
            GameCanvas.isPointerJustRelease = true;
            GameScr.gI().updateKey();
            GameCanvas.isPointerJustRelease = false;
        }

        internal static void Tap(Drawn d) => Tap(d.x + 1, d.y + 3);

        internal static void Tap(string text) => Tap(Text(Frame(), text));

        /// <summary>
        /// Taps icon i of the top bar's second tab, counted from the right.
        /// </summary>
        internal static void TapFunctionIcon(int i) => Tap(GameCanvas.w - 42 - 19 * (i + 1) - 2 * i + 2, 10);

        internal static string LastNotice => GameScr.info1.notices.LastOrDefault();

        /// <summary>
        /// Paints frames until one meets the condition, for at most 10 s.
        /// </summary>
        internal static mGraphics WaitFor(Func<mGraphics, bool> condition)
        {
            for (int i = 0; i < 200; i++)
            {
                mGraphics g = Frame();
                if (condition(g)) return g;
                Thread.Sleep(50);
            }
            throw new TimeoutException("the frame never showed what was awaited");
        }

        /// <summary>
        /// Big-endian bytes as the server writes them: byte, short, int, long, and strings as a
        /// 2-byte length and UTF-8.
        /// </summary>
        internal static byte[] Packet(params object[] values)
        {
            var bytes = new List<byte>();
            foreach (object value in values)
            {
                if (value is string text)
                {
                    byte[] utf = Encoding.UTF8.GetBytes(text);
                    bytes.AddRange(Packet((short)utf.Length));
                    bytes.AddRange(utf);
                    continue;
                }
                byte[] b = value switch
                {
                    byte x => new[] { x },
                    short x => BitConverter.GetBytes(x),
                    int x => BitConverter.GetBytes(x),
                    long x => BitConverter.GetBytes(x),
                    _ => throw new ArgumentException(value.GetType().Name)
                };
                if (BitConverter.IsLittleEndian) Array.Reverse(b);
                bytes.AddRange(b);
            }
            return bytes.ToArray();
        }
    }
}
