// Stand-in for the game's built-in mod code (Game1.ModFunc and Game1.Mod.XMAP): its settings and
// logo images, and actions that are kept in GameCalls, as they can't be carried out here.
// Methods the plug-in patches are kept from inlining.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Game1
{
    public class ModFunc
    {
        private static ModFunc instance;
        public static Image logo;
        public static Image imgLogoBig;
        public static Il2CppReferenceArray<Image> logos;
        public static bool AnPlayer;
        public static bool HidePowerAura;
        public static bool GiamDungLuong;
        public static bool isLogo;
        public static bool isShowID;
        public static bool isOpenAccMAnager;

        public bool userOpenZones;
        public bool pendingZoneTap;
        public bool autoAttack;
        public bool autoBeanHpBelow10;
        public bool autoBeanMpBelow10;

        public static ModFunc GI() { return instance ??= new ModFunc(); }

        public static void changeStatusAnPlayer() { AnPlayer = !AnPlayer; }
        public static void changeStatusHidePowerAura() { HidePowerAura = !HidePowerAura; }
        public static void changeStatusLogo() { isLogo = !isLogo; }
        public static void changeStatusShowID() { isShowID = !isShowID; }

        public void ToggleAutoAttack() { autoAttack = !autoAttack; }
        public void UsePorata() { GameCalls.log.Add("UsePorata"); }
        public void BanVang() { GameCalls.log.Add("BanVang"); }
        public void AutoPhaLe() { GameCalls.log.Add("AutoPhaLe"); }

        /// <summary>
        /// The game's own logos; its image files can't be had, so they have no texture.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadLogoImages()
        {
            logo = new Image();
            imgLogoBig = new Image();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadLogoGif()
        {
            logos = new Il2CppReferenceArray<Image>(new[] { new Image(), new Image(), new Image() });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Image GetCurrentLogoImage() { return logo; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PaintLogoGif(mGraphics g, int x, int y, int anchor)
        {
            g.drawImage(GetCurrentLogoImage(), x, y, anchor);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool UpdateKey(int key)
        {
            GameCalls.log.Add($"UpdateKey({key})");
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OpenMenu() { GameCalls.log.Add("OpenMenu"); }
    }
}

namespace Game1.Mod.XMAP
{
    public class PickMob
    {
        public static bool tanSat;
        public static bool isGoBack;
        public static int mapGoback;
        public static int zoneGoback;
        public static int xGoback;
        public static int yGoback;
    }

    public class ManualXmap
    {
        private static ManualXmap instance;

        public static ManualXmap GI() { return instance ??= new ManualXmap(); }

        public void LoadMapRight() { GameCalls.log.Add("LoadMapRight"); }
        public void LoadMapCenter() { GameCalls.log.Add("LoadMapCenter"); }
        public void LoadMapLeft() { GameCalls.log.Add("LoadMapLeft"); }
    }

    public class XmapController
    {
        public static void ShowXmapMenu() { GameCalls.log.Add("ShowXmapMenu"); }
    }
}
