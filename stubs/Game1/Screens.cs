// Stand-in for the game's screens and canvas (Game1: Main, MotherCanvas, SplashScr,
// ServerListScreen, LoginScr, RegisterScreen, GameCanvas, Panel, GameScr, TileMap, ShowBoss,
// BagVip). The host sets the canvas size, the pointer and the map, and calls the screens' methods
// as the game's loop would. Methods the plug-in patches are kept from inlining.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Game1
{
    /// <summary>
    /// Keeps the game's screen state in statics that the host writes: canvas size, pointer position
    /// and flags, map and zone ids, and the current panel. Most paint, update and load methods here
    /// do nothing or return a fresh Image. The few with bodies leave traces the host can check.
    /// Panel.paint fills its scroll rectangle, paints the zone list only when type is TYPE_ZONE,
    /// and then draws Char.myCharz().xu below that rectangle. Info.addInfo stores each text with
    /// the id of the thread that posted it. doUseHP and updateKey add their own names to
    /// GameCalls.log.
    /// </summary>
    public class Main
    {
        public static bool isPC = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Start() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HandleWindowResize() { }
    }

    public class MotherCanvas
    {
        /// <summary>
        /// The game's own choice is the plain zoom level 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void checkZoomLevel(int w, int h)
        {
            mGraphics.zoomLevel = 1;
        }
    }

    public class SplashScr
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadImg() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void paint(mGraphics g) { }
    }

    public class ServerListScreen
    {
        public static string[] address;
        public static string linkweb;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void paint(mGraphics g) { }
    }

    public class LoginScr
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void paint(mGraphics g) { }
    }

    public class GameCanvas
    {
        public static int w;
        public static int h;
        public static int px;
        public static int py;
        public static bool isPointerDown;
        public static bool isPointerJustRelease;
        public static Panel panel = new Panel();

        public static void clearAllPointerEvent()
        {
            isPointerDown = false;
            isPointerJustRelease = false;
        }

        public static bool isPointerHoldIn(int x, int y, int w, int h)
        {
            return px >= x && px <= x + w && py >= y && py <= y + h;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Image loadImage(string path)
        {
            return new Image();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Image loadImageRMS(string path)
        {
            return new Image();
        }
    }

    /// <summary>
    /// The game's native panel. Its scroll area is fixed here.
    /// </summary>
    public class Panel
    {
        public const int TYPE_MAIN = 0;
        public const int TYPE_ZONE = 3;
        public const int TYPE_BOSSES = 4;

        public bool isShow;
        public int type;
        public int currentTabIndex;
        public int cmy;
        public int cmtoY;
        public int cmyLim;
        public int ITEM_HEIGHT;
        public int currentListLength;
        public int xScroll = 10;
        public int yScroll = 50;
        public int wScroll = 220;
        public int hScroll = 240;
        public int selected = -1;
        public Il2CppStructArray<int> zoneColor;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void show() { isShow = true; }
        public void hide() { isShow = false; }
        public void hideNow() { isShow = false; }
        public void setTypeZone() { type = TYPE_ZONE; }
        public void setTypeMain() { type = TYPE_MAIN; }
        public void setTypeBossesInfo() { type = TYPE_BOSSES; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void paint(mGraphics g)
        {
            g.fillRect(xScroll, yScroll, wScroll, hScroll);
            if (type == TYPE_ZONE) paintZone(g);
            paintBottomMoneyInfo(g);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void paintZone(mGraphics g) { }

        public void paintScrollArrow(mGraphics g)
        {
            g.fillRect(xScroll + wScroll - 4, yScroll + hScroll - 4, 4, 4);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void paintBottomMoneyInfo(mGraphics g)
        {
            mFont.tahoma_7_yellow.drawString(g, Char.myCharz().xu.ToString(), xScroll, yScroll + hScroll + 4, mFont.LEFT);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void updateKeyScrollView() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void updateKeyScrollView222222() { }
    }

    /// <summary>
    /// The game's info line; it keeps each notice and the thread that posted it.
    /// </summary>
    public class Info
    {
        public readonly List<string> notices = new List<string>();
        public readonly List<int> noticeThreads = new List<int>();

        public void addInfo(string text, int type) { notices.Add(text); noticeThreads.Add(System.Environment.CurrentManagedThreadId); }
    }

    public class GameScr
    {
        private static GameScr instance;
        public static Info info1 = new Info();
        public static MyVector vCharInMap = new MyVector();
        public static int cmx;
        public static int cmy;
        public static Image imgPanel;
        public static Il2CppReferenceArray<Part> parts;

        public Il2CppStructArray<int> zones;
        public Il2CppStructArray<int> pts;
        public Il2CppStructArray<int> numPlayer;
        public Il2CppStructArray<int> maxPlayer;
        public Il2CppStringArray rankName1;
        public Il2CppStringArray rankName2;
        public Il2CppStructArray<int> rank1;
        public Il2CppStructArray<int> rank2;
        public Il2CppReferenceArray<ItemOptionTemplate> iOptionTemplates;

        public static GameScr gI() { return instance ??= new GameScr(); }

        public static void resetTranslate(mGraphics g)
        {
            g.translateX = 0;
            g.translateY = 0;
        }

        public void doUseHP() { GameCalls.log.Add("doUseHP"); }

        /// <summary>
        /// Called when the server's zone list has arrived in zones, pts and the player counts.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void openUIZone() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void update() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void paint(mGraphics g) { }

        /// <summary>
        /// The game's own key and touch handling, reached when the HUD leaves the input to it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void updateKey() { GameCalls.log.Add("updateKey"); }
    }

    public class TileMap
    {
        public static int zoneID;
        public static int mapID;
        public static string mapName;
        public static int pxw;
        public static int pxh;
    }
}

namespace Game1.Assets.src.g
{
    public class RegisterScreen
    {
        public static Image imgTitle;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void paint(mGraphics g) { }
    }
}

namespace Game1.Mod
{
    public class ShowBoss
    {
        /// <summary>
        /// Draws the killed-boss banner.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PaintKilledBoss(mGraphics g)
        {
            g.fillRect(0, 0, GameCanvas.w, 12);
        }
    }
}

namespace Game1.BagVip
{
    public class PhucLoi
    {
        public static PhucLoi instance = new PhucLoi();
        public bool isShow;
    }

    public class TamBao
    {
        public static TamBao instance = new TamBao();
        public bool isShow;
    }
}
