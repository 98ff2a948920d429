/*
 * Harmony patches on the game client that widen the PC window, swap in a custom logo, rewrite one
 * server host to another, replace the zone-switch panel's drawing and input, reinterpret some
 * network reads as 32-bit values, and hook the HUD into the game's update, paint and key loops.
 * The onMessage prefix stores the command being dispatched in `_currentMsgCmd`, the reader
 * prefixes check it to decide whether to read 4 or 2 bytes instead of the original format, and the
 * onMessage finalizer clears it. `ValrolioHud.pendingUserZoneOpen` gates the openUIZone prefix,
 * postfix and finalizer, and the `_zone*` drag fields are shared between the openUIZone postfix
 * and the zone scroll handler. Several finalizers swallow exceptions from game methods and use the
 * `logged*` flags so each kind of warning is written once per run.
 */
using System;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using BepInEx.Logging;

namespace LordeTec
{
    /// <summary>
    /// Harmony finds these methods through their attributes; `__instance`, `__result` and
    /// `__exception` are filled in by Harmony, and a prefix that returns false skips the game's own
    /// method.
    /// </summary>
    internal static class GamePatches
    {
        /// <summary>
        /// Each `logged*` flag is set on first use and never reset, so the matching message appears
        /// at most once per process while later failures are suppressed silently.
        /// </summary>
        private static bool loggedPaintCharBodyError;
        private static bool loggedPointStats;
        private static bool loggedPanelError;
        private static bool loggedShowBossError;
        private static bool loggedDamageFix;
        /// <summary>
        /// Each thread has its own copy: the onMessage prefix sets it before dispatch and the
        /// finalizer resets it, so reader prefixes on the same thread see the command being parsed,
        /// and see 0 outside dispatch.
        /// </summary>
        [ThreadStatic] private static int _currentMsgCmd;

        /// <summary>
        /// Commands whose `readIntToLongDQT` values are read as 32-bit ints; it includes every
        /// command of `IsPureInt32AttackCmd` plus five more.
        /// </summary>
        private static bool IsInt32DamageOrStatCmd(int cmd) {
            return cmd == -60 || cmd == -9 || cmd == -12 || cmd == -56 || cmd == -107 || cmd == -42 || cmd == -30 || cmd == -5 || cmd == -114;
        }

        /// <summary>
        /// The smaller set where `readLong` and `readDouble` are also replaced, not only
        /// `readIntToLongDQT`.
        /// </summary>
        private static bool IsPureInt32AttackCmd(int cmd) {
            return cmd == -60 || cmd == -9 || cmd == -12 || cmd == -56;
        }

        // ========== Main.Start: ép cửa sổ PC rộng ==========
        [HarmonyPatch(typeof(Game1.Main), nameof(Game1.Main.Start))]
        [HarmonyPostfix]
        public static void Main_Start_Postfix()
        {
            // Runs after the game's own Start, so the wide window setting is applied on top of
            // whatever Start configured.
            ValrolioHud.ApplyWidePcWindowOnStart();
        }

        [HarmonyPatch(typeof(Game1.MotherCanvas), nameof(Game1.MotherCanvas.checkZoomLevel))]
        [HarmonyPostfix]
        public static void MotherCanvas_CheckZoomLevel_Postfix(int w, int h)
        {
            try
            {
                // As a postfix this overrides the zoom the original chose: for example 800 by 600
                // gives 480000 and forces zoom 2, while 800 by 599 keeps the game's value; any
                // error is ignored.
                if (Game1.Main.isPC && w * h >= 480000)
                {
                    Game1.mGraphics.zoomLevel = 2;
                }
            }
            catch { }
        }

        [HarmonyPatch(typeof(Game1.Main), nameof(Game1.Main.HandleWindowResize))]
        [HarmonyPostfix]
        public static void Main_HandleWindowResize_Postfix()
        {
            // Lets the HUD re-layout after the game has handled the resize.
            ValrolioHud.OnWindowResized();
        }

        // ========== Boss: tránh NRE PaintKilledBoss ==========
        [HarmonyPatch(typeof(Game1.Mod.ShowBoss), "PaintKilledBoss")]
        [HarmonyFinalizer]
        public static Exception ShowBoss_PaintKilledBoss_Finalizer(Exception __exception)
        {
            // Returning null swallows the exception so callers keep running; only the first
            // failure is logged.
            if (__exception != null && !loggedShowBossError)
            {
                loggedShowBossError = true;
                Plugin.Logger?.LogWarning($"[LordeTec] Suppressed ShowBoss.PaintKilledBoss error: {__exception.Message}");
            }
            return null;
        }

        // ========== Logo tuỳ chỉnh ==========
        [HarmonyPatch(typeof(Game1.SplashScr), nameof(Game1.SplashScr.LoadImg))]
        [HarmonyPostfix]
        public static void SplashScr_LoadImg_Postfix() { ValrolioHud.SetInGameContext(false); ValrolioHud.ApplyCustomLogo(); }

        /// <summary>
        /// Runs on every splash frame, not only on load, so the logo and the out-of-game context
        /// are reapplied even if the game reloaded its own image in between.
        /// </summary>
        [HarmonyPatch(typeof(Game1.SplashScr), nameof(Game1.SplashScr.paint))]
        [HarmonyPrefix]
        public static void SplashScr_Paint_Prefix() { ValrolioHud.SetInGameContext(false); ValrolioHud.ApplyCustomLogo(); }

        // ========== Kết nối linh hoạt ==========
        private const string OLD_VPS_IP = "203.0.113.10";
        private const string NEW_VPS_IP = "203.0.113.20";

        /// <summary>
        /// A null or empty host, or one equal to or containing `OLD_VPS_IP`, is replaced before the
        /// original connect runs; the port is passed through unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Game1.Session_ME), nameof(Game1.Session_ME.connect), new Type[] { typeof(string), typeof(int) })]
        [HarmonyPrefix]
        public static void Session_ME_Connect_Prefix(ref string host, ref int port)
        {
            if (string.IsNullOrEmpty(host) || host == OLD_VPS_IP || host.Contains(OLD_VPS_IP))
            {
                host = NEW_VPS_IP;
            }
        }

        /// <summary>
        /// Same host rewrite as the first session's connect, applied to the second session class.
        /// </summary>
        [HarmonyPatch(typeof(Game1.Session_ME2), nameof(Game1.Session_ME2.connect), new Type[] { typeof(string), typeof(int) })]
        [HarmonyPrefix]
        public static void Session_ME2_Connect_Prefix(ref string host, ref int port)
        {
            if (string.IsNullOrEmpty(host) || host == OLD_VPS_IP || host.Contains(OLD_VPS_IP))
            {
                host = NEW_VPS_IP;
            }
        }

        [HarmonyPatch(typeof(Game1.ServerListScreen), nameof(Game1.ServerListScreen.paint))]
        [HarmonyPrefix]
        public static void ServerListScreen_Paint_Prefix()
        {
            ValrolioHud.SetInGameContext(false);
            ValrolioHud.ApplyCustomLogo();
            // Blanked on every paint of this screen; each static access is wrapped separately so a
            // failure on one does not skip the other.
            try { Game1.ServerListScreen.linkweb = ""; } catch { }
            try {
                if (Game1.ServerListScreen.address != null)
                {
                    // Entries are changed in place and only on an exact match, unlike the connect
                    // prefixes which also accept a host containing the old value.
                    for (int i = 0; i < Game1.ServerListScreen.address.Length; i++)
                    {
                        if (Game1.ServerListScreen.address[i] == OLD_VPS_IP)
                        {
                            Game1.ServerListScreen.address[i] = NEW_VPS_IP;
                        }
                    }
                }
            } catch { }
        }

        [HarmonyPatch(typeof(Game1.LoginScr), nameof(Game1.LoginScr.paint))]
        [HarmonyPrefix]
        public static void LoginScr_Paint_Prefix()
        {
            ValrolioHud.SetInGameContext(false);
            ValrolioHud.ApplyCustomLogo();
            // Blanked here too so the login screen does not show the value even when the server
            // list screen was not painted first.
            try { Game1.ServerListScreen.linkweb = ""; } catch { }
        }

        [HarmonyPatch(typeof(Game1.Assets.src.g.RegisterScreen), nameof(Game1.Assets.src.g.RegisterScreen.paint))]
        [HarmonyPrefix]
        public static void RegisterScreen_Paint_Prefix()
        {
            ValrolioHud.SetInGameContext(false);
            ValrolioHud.ApplyCustomLogo();
        }

        [HarmonyPatch(typeof(Game1.ModFunc), nameof(Game1.ModFunc.LoadLogoImages))]
        [HarmonyPostfix]
        public static void ModFunc_LoadLogoImages_Postfix() { ValrolioHud.ApplyCustomLogo(); }

        [HarmonyPatch(typeof(Game1.ModFunc), nameof(Game1.ModFunc.LoadLogoGif))]
        [HarmonyPostfix]
        public static void ModFunc_LoadLogoGif_Postfix() { ValrolioHud.ApplyCustomLogo(); }

        /// <summary>
        /// When the HUD has a logo for the current in-game or out-of-game context it becomes the
        /// return value and the original is skipped; a null logo lets the game pick its own.
        /// </summary>
        [HarmonyPatch(typeof(Game1.ModFunc), nameof(Game1.ModFunc.GetCurrentLogoImage))]
        [HarmonyPrefix]
        public static bool ModFunc_GetCurrentLogoImage_Prefix(ref Game1.Image __result)
        {
            var logo = ValrolioHud.GetLogoForCurrentContext();
            if (logo != null) { __result = logo; return false; }
            return true;
        }

        [HarmonyPatch(typeof(Game1.ModFunc), nameof(Game1.ModFunc.PaintLogoGif))]
        [HarmonyPrefix]
        public static bool ModFunc_PaintLogoGif_Prefix(Game1.mGraphics g, int x, int y, int anchor)
        {
            // If the HUD drew its logo at the given anchor, the game's animated logo is not
            // painted on top of it.
            if (ValrolioHud.TryDrawCustomLogo(g, x, y, anchor)) return false;
            return true;
        }

        /// <summary>
        /// The same path check is applied to all three image loaders, so a logo path yields the
        /// custom image whichever loader is used.
        /// </summary>
        [HarmonyPatch(typeof(Game1.GameCanvas), nameof(Game1.GameCanvas.loadImage))]
        [HarmonyPrefix]
        public static bool GameCanvas_LoadImage_Prefix(string path, ref Game1.Image __result)
        {
            var logo = ValrolioHud.TryGetLogoForPath(path);
            if (logo != null) { __result = logo; return false; }
            return true;
        }

        [HarmonyPatch(typeof(Game1.GameCanvas), nameof(Game1.GameCanvas.loadImageRMS))]
        [HarmonyPrefix]
        public static bool GameCanvas_LoadImageRMS_Prefix(string path, ref Game1.Image __result)
        {
            var logo = ValrolioHud.TryGetLogoForPath(path);
            if (logo != null) { __result = logo; return false; }
            return true;
        }

        [HarmonyPatch(typeof(Game1.mSystem), nameof(Game1.mSystem.loadImage))]
        [HarmonyPrefix]
        public static bool MSystem_LoadImage_Prefix(string path, ref Game1.Image __result)
        {
            var logo = ValrolioHud.TryGetLogoForPath(path);
            if (logo != null) { __result = logo; return false; }
            return true;
        }

        // ========== Mở UI ZONE dạng panel lớn (Combo chuyển khu) ==========
        [HarmonyPatch(typeof(Game1.GameScr), nameof(Game1.GameScr.openUIZone))]
        [HarmonyPrefix]
        public static void GameScr_OpenUIZone_Prefix()
        {
            // Only a zone open requested through the HUD is changed; openUIZone calls from the
            // game itself run unmodified.
            if (!ValrolioHud.pendingUserZoneOpen)
            {
                return;
            }

            try
            {
                // Setting `userOpenZones` before the original runs lets openUIZone see the request
                // as user-initiated.
                var menu = Game1.ModFunc.GI();
                if (menu != null)
                {
                    menu.userOpenZones = true;
                }
            }
            catch { }
        }

        [HarmonyPatch(typeof(Game1.GameScr), nameof(Game1.GameScr.openUIZone))]
        [HarmonyPostfix]
        public static void GameScr_OpenUIZone_Postfix(Game1.GameScr __instance)
        {
            if (!ValrolioHud.pendingUserZoneOpen)
            {
                return;
            }

            // Cleared before the panel work so an exception below cannot leave the flag set for
            // the next openUIZone call.
            ValrolioHud.pendingUserZoneOpen = false;

            try
            {
                int zoneCount = __instance != null && __instance.zones != null ? __instance.zones.Length : 0;
                var panel = Game1.GameCanvas.panel;
                if (zoneCount > 0 && panel != null)
                {
                    // The zone panel is only set up and shown when it is not already showing as
                    // the zone type, so an open zone panel is not shown a second time.
                    if (!panel.isShow || panel.type != Game1.Panel.TYPE_ZONE)
                    {
                        panel.setTypeZone();
                        panel.show();
                    }
                    // Scroll is reset to the top and any earlier drag is forgotten, so the new
                    // list does not start scrolled or mid-drag.
                    panel.cmy = 0;
                    panel.cmtoY = 0;
                    _zoneDragging = false;
                }
                // Logged even when there are no zones and no panel was opened.
                Plugin.Logger?.LogInfo($"[LordeTec] openUIZone opened classic Panel.TYPE_ZONE: zones={zoneCount}");
            }
            catch (Exception ex)
            {
                Plugin.Logger?.LogError($"[LordeTec] openUIZone Postfix error: {ex}");
            }
        }

        [HarmonyPatch(typeof(Game1.GameScr), nameof(Game1.GameScr.openUIZone))]
        [HarmonyFinalizer]
        public static Exception GameScr_OpenUIZone_Finalizer(Exception __exception)
        {
            // If openUIZone throws, the postfix does not clear the flag, so it is cleared here;
            // returning null stops the exception from reaching the caller.
            if (__exception != null)
            {
                ValrolioHud.pendingUserZoneOpen = false;
                Plugin.Logger?.LogError($"[LordeTec] openUIZone exception: {__exception}");
            }
            return null;
        }

        /// <summary>
        /// Drag state for the zone list: started and updated in the zone scroll handler and reset
        /// when openUIZone opens the panel.
        /// </summary>
        private static bool _zoneDragging;
        private static int _zoneDownY;
        private static int _zoneStartCmy;

        [HarmonyPatch(typeof(Game1.Panel), nameof(Game1.Panel.paintZone))]
        [HarmonyPrefix]
        public static bool Panel_PaintZone_Prefix(Game1.Panel __instance, Game1.mGraphics g)
        {
            try
            {
                var gs = Game1.GameScr.gI();
                if (__instance == null || g == null || gs == null || gs.zones == null || gs.pts == null)
                {
                    return false;
                }

                var zones = gs.zones;
                var pts = gs.pts;
                var numPlayer = gs.numPlayer;
                var maxPlayer = gs.maxPlayer;
                var rankName1 = gs.rankName1;
                var rankName2 = gs.rankName2;
                var rank1 = gs.rank1;
                var rank2 = gs.rank2;
                // Only rows with both a zone and a point entry are drawn, each 24 pixels tall.
                int count = Math.Min(zones.Length, pts.Length);
                int itemHeight = 24;
                __instance.ITEM_HEIGHT = itemHeight;
                __instance.currentListLength = count;
                // With 10 rows (240 px) and a 150 px view the limit is 90; a list shorter than the
                // view gives 0, and both the current and target scroll are clamped to it.
                int maxScroll = Math.Max(0, count * itemHeight - __instance.hScroll);
                __instance.cmyLim = maxScroll;
                if (__instance.cmtoY < 0) __instance.cmtoY = 0;
                if (__instance.cmtoY > maxScroll) __instance.cmtoY = maxScroll;
                if (__instance.cmy < 0) __instance.cmy = 0;
                if (__instance.cmy > maxScroll) __instance.cmy = maxScroll;

                // Clipping to the list area and shifting up by `cmy` lets rows be drawn at
                // unscrolled positions while only the visible part shows.
                g.setClip(__instance.xScroll, __instance.yScroll, __instance.wScroll, __instance.hScroll);
                g.translate(0, -__instance.cmy);

                var zoneColors = __instance.zoneColor;
                int currentZoneId = Game1.TileMap.zoneID;

                for (int i = 0; i < count; i++)
                {
                    int oy = __instance.yScroll + i * itemHeight;
                    // `oy - cmy` is the row's on-screen top; rows entirely below the view or more
                    // than one row height above it are skipped.
                    if (oy - __instance.cmy > __instance.yScroll + __instance.hScroll || oy - __instance.cmy < __instance.yScroll - itemHeight)
                    {
                        continue;
                    }
                    int px = __instance.xScroll;
                    // Layout: a 34-pixel badge on the left, the row body starting 36 pixels in, at
                    // least 40 pixels wide even in a narrow panel.
                    int wLeft = 34;
                    int rowX = __instance.xScroll + 36;
                    int rowW = Math.Max(40, __instance.wScroll - 36);
                    int depthH = itemHeight - 1;
                    // A negative zone entry is shown using its row index as the id, and that id is
                    // compared with the current map zone.
                    int zoneId = zones[i] >= 0 ? zones[i] : i;
                    bool isCurrentZone = zoneId == currentZoneId;

                    // Background priority is selected row first, then the player's current zone,
                    // then the default color.
                    g.setColor(i == __instance.selected ? 16383818 : isCurrentZone ? 15984824 : 15196114);
                    g.fillRect(rowX, oy, rowW, depthH);

                    int pt = pts[i];
                    // The badge color comes from the panel's `zoneColor` table when `pt` is a
                    // valid index, otherwise from a fallback chosen by `pt` being 2 or more,
                    // exactly 1, or anything else.
                    int colorValue = zoneColors != null && pt >= 0 && pt < zoneColors.Length
                        ? zoneColors[pt]
                        : pt >= 2 ? 13378082 : pt == 1 ? 15120384 : 2271812;
                    g.setColor(colorValue);
                    g.fillRect(px, oy, wLeft, depthH);

                    // Rows whose zone entry is -1 get no id or player count, only the background
                    // and any rank labels.
                    if (zones[i] != -1)
                    {
                        (pt != 1 ? Game1.mFont.tahoma_7_yellow : Game1.mFont.tahoma_7_grey).drawString(g, zoneId.ToString(), px + wLeft / 2, oy + 6, Game1.mFont.CENTER);
                        // Missing player data defaults to 0 players and 12 slots, giving text such
                        // as "0/12".
                        int playersInZone = numPlayer != null && i < numPlayer.Length ? numPlayer[i] : 0;
                        int maxSlots = maxPlayer != null && i < maxPlayer.Length ? maxPlayer[i] : 12;
                        string countStr = playersInZone.ToString() + "/" + maxSlots.ToString();
                        if (isCurrentZone)
                        {
                            countStr += " (Hiện tại)";
                        }
                        Game1.mFont.tahoma_7_green2.drawString(g, countStr, rowX + 5, oy + 6, Game1.mFont.LEFT);
                    }

                    // Rank labels are right-aligned inside the row; the second line, 10 pixels
                    // lower, appears only when its name is non-empty.
                    if (rankName1 != null && i < rankName1.Length && !string.IsNullOrEmpty(rankName1[i]))
                    {
                        int r1 = rank1 != null && i < rank1.Length ? rank1[i] : 0;
                        int r2 = rank2 != null && i < rank2.Length ? rank2[i] : 0;
                        string r2Name = rankName2 != null && i < rankName2.Length ? rankName2[i] : "";
                        Game1.mFont.tahoma_7_grey.drawString(g, rankName1[i] + "(Top " + r1.ToString() + ")", rowX + rowW - 2, oy + 1, Game1.mFont.RIGHT);
                        if (!string.IsNullOrEmpty(r2Name))
                        {
                            Game1.mFont.tahoma_7_grey.drawString(g, r2Name + "(Top " + r2.ToString() + ")", rowX + rowW - 2, oy + 11, Game1.mFont.RIGHT);
                        }
                    }
                }

                __instance.paintScrollArrow(g);
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Logger?.LogWarning($"[LordeTec] Panel.paintZone error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// While the zone panel is shown this other scroll updater is skipped, so only the handler
        /// below moves the zone list.
        /// </summary>
        [HarmonyPatch(typeof(Game1.Panel), nameof(Game1.Panel.updateKeyScrollView222222))]
        [HarmonyPrefix]
        public static bool Panel_UpdateKeyScrollView222222_Prefix(Game1.Panel __instance)
        {
            if (__instance != null && __instance.isShow && __instance.type == Game1.Panel.TYPE_ZONE)
            {
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(Game1.Panel), nameof(Game1.Panel.updateKeyScrollView))]
        [HarmonyPrefix]
        public static bool Panel_UpdateKeyScrollView_Prefix(Game1.Panel __instance)
        {
            // Panels of other types, hidden panels and a null instance fall through to the game's
            // own scrolling.
            if (__instance == null || !__instance.isShow || __instance.type != Game1.Panel.TYPE_ZONE)
            {
                return true;
            }

            try
            {
                var gs = Game1.GameScr.gI();
                var zones = gs?.zones;
                int zoneCount = zones != null ? zones.Length : 0;
                int itemHeight = 24;
                __instance.ITEM_HEIGHT = itemHeight;
                __instance.currentListLength = zoneCount;
                // The limit uses the zone count alone, while painting uses the shorter of zones
                // and points.
                int maxScroll = Math.Max(0, zoneCount * itemHeight - __instance.hScroll);
                __instance.cmyLim = maxScroll;

                float wheel = UnityEngine.Input.mouseScrollDelta.y;
                if (Math.Abs(wheel) > 0.01f)
                {
                    // One wheel notch of 1.0 moves 48 pixels, two rows, with a positive wheel
                    // scrolling toward the top; `cmy` is set to the target at once, so there is no
                    // easing.
                    int wheelDelta = (int)(-wheel * itemHeight * 2f);
                    __instance.cmtoY = Math.Max(0, Math.Min(maxScroll, __instance.cmtoY + wheelDelta));
                    __instance.cmy = __instance.cmtoY;
                }

                int px = Game1.GameCanvas.px;
                int py = Game1.GameCanvas.py;
                // Bounds are inclusive, so a pointer on the exact edge of the list area counts as
                // inside.
                bool inList = px >= __instance.xScroll && px <= __instance.xScroll + __instance.wScroll
                              && py >= __instance.yScroll && py <= __instance.yScroll + __instance.hScroll;

                if (Game1.GameCanvas.isPointerDown && inList)
                {
                    // The first pressed frame inside the list only records the start point; later
                    // frames scroll relative to it, ignoring moves of 4 pixels or less so a tap
                    // does not jitter the list.
                    if (!_zoneDragging)
                    {
                        _zoneDragging = true;
                        _zoneDownY = py;
                        _zoneStartCmy = __instance.cmy;
                    }
                    else
                    {
                        int dragDeltaY = _zoneDownY - py;
                        if (Math.Abs(dragDeltaY) > 4)
                        {
                            int newCmy = Math.Max(0, Math.Min(maxScroll, _zoneStartCmy + dragDeltaY));
                            __instance.cmy = newCmy;
                            __instance.cmtoY = newCmy;
                        }
                    }
                }

                if (Game1.GameCanvas.isPointerJustRelease)
                {
                    // A press that began outside the list has no drag recorded, so its movement
                    // counts as 0.
                    int totalDeltaY = _zoneDragging ? Math.Abs(py - _zoneDownY) : 0;
                    _zoneDragging = false;
                    // A release inside the list with at most 8 pixels of total movement is treated
                    // as a tap on a row.
                    bool isTap = inList && totalDeltaY <= 8 && zoneCount > 0;
                    if (isTap)
                    {
                        // Row index from screen y plus scroll: pointer 30 pixels below the list
                        // top with `cmy` 48 gives (30 + 48) / 24 = 3.
                        int itemIdx = (py - __instance.yScroll + __instance.cmy) / itemHeight;
                        if (itemIdx >= 0 && itemIdx < zoneCount)
                        {
                            __instance.selected = itemIdx;
                            int zoneId = zones[itemIdx] >= 0 ? zones[itemIdx] : itemIdx;
                            // Pointer events are cleared and the panel hidden before the zone
                            // change request, so the same release is not handled again by other
                            // UI.
                            Game1.GameCanvas.clearAllPointerEvent();
                            __instance.hideNow();
                            Game1.Service.gI().requestChangeZone(zoneId, -1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger?.LogWarning($"[LordeTec] Panel.updateKeyScrollView(ZONE) error: {ex.Message}");
            }
            // For the zone panel the original is skipped on every path, including after an error.
            return false;
        }

        [HarmonyPatch(typeof(Game1.Panel), nameof(Game1.Panel.paintBottomMoneyInfo))]
        [HarmonyFinalizer]
        public static Exception Panel_PaintBottomMoneyInfo_Finalizer(Exception __exception)
        {
            // This flag is shared with the Panel.paint finalizer, so only the first failure from
            // either method is logged.
            if (__exception != null && !loggedPanelError)
            {
                loggedPanelError = true;
                Plugin.Logger?.LogWarning($"[LordeTec] Suppressed Panel.paintBottomMoneyInfo error: {__exception.Message}");
            }
            return null;
        }

        [HarmonyPatch(typeof(Game1.Panel), nameof(Game1.Panel.paint))]
        [HarmonyFinalizer]
        public static Exception Panel_Paint_Finalizer(Game1.Panel __instance, Exception __exception)
        {
            // The panel type and tab are included to show which panel failed; the exception is
            // swallowed either way.
            if (__exception != null && !loggedPanelError)
            {
                loggedPanelError = true;
                Plugin.Logger?.LogWarning(
                    $"[LordeTec] Suppressed Panel.paint error (type={__instance?.type}, tab={__instance?.currentTabIndex}): " +
                    $"{__exception.Message}");
            }
            return null;
        }

        [HarmonyPatch(typeof(Game1.Panel), nameof(Game1.Panel.show))]
        [HarmonyPrefix]
        public static bool Panel_Show_Prefix(Game1.Panel __instance)
        {
            // Ngăn mọi panel mở khi đang bấm nút di chuyển trên game
            if (IsMovementKeyHeld()) return false;
            return true;
        }

        /// <summary>
        /// Counts a key as active if held or pressed this frame: arrows, W, A, S, D, J, K and L; if
        /// input querying throws, it reports no key held so panels are not blocked.
        /// </summary>
        private static bool IsMovementKeyHeld()
        {
            try
            {
                return UnityEngine.Input.GetKey(UnityEngine.KeyCode.UpArrow) ||
                       UnityEngine.Input.GetKey(UnityEngine.KeyCode.DownArrow) ||
                       UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftArrow) ||
                       UnityEngine.Input.GetKey(UnityEngine.KeyCode.RightArrow) ||
                       UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.UpArrow) ||
                       UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.DownArrow) ||
                       UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.LeftArrow) ||
                       UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.RightArrow) ||
                       UnityEngine.Input.GetKey(UnityEngine.KeyCode.W) ||
                       UnityEngine.Input.GetKey(UnityEngine.KeyCode.A) ||
                       UnityEngine.Input.GetKey(UnityEngine.KeyCode.S) ||
                       UnityEngine.Input.GetKey(UnityEngine.KeyCode.D) ||
                       UnityEngine.Input.GetKey(UnityEngine.KeyCode.J) ||
                       UnityEngine.Input.GetKey(UnityEngine.KeyCode.K) ||
                       UnityEngine.Input.GetKey(UnityEngine.KeyCode.L);
            }
            catch { return false; }
        }

        // ========== Chặn menu hệ thống phím cứng (key = -1, -2, -3, -4) ==========
        [HarmonyPatch(typeof(Game1.ModFunc), nameof(Game1.ModFunc.UpdateKey))]
        [HarmonyPrefix]
        public static bool ModFunc_UpdateKey_Prefix(int key, ref bool __result)
        {
            // These four key codes get a false result without the original running; all other keys
            // go to the game.
            if (key == -1 || key == -2 || key == -3 || key == -4)
            {
                __result = false;
                return false;
            }
            return true;
        }

        // ========== Chặn perform menu ==========
        [HarmonyPatch(typeof(Game1.ModFunc), nameof(Game1.ModFunc.OpenMenu))]
        [HarmonyPrefix]
        public static bool ModFunc_OpenMenu_Prefix()
        {
            // The menu is also refused while the character is changing or loading a map.
            if (IsMovementKeyHeld() || Game1.Char.ischangingMap || Game1.Char.isLoadingMap)
            {
                return false;
            }
            return true;
        }

        // ========== Bản vá lỗi đọc sát thương / chỉ số dạng int32 ==========
        [HarmonyPatch(typeof(Game1.myReader), nameof(Game1.myReader.readStatLong))]
        [HarmonyPrefix]
        public static bool MyReader_ReadStatLong_Prefix(Game1.myReader __instance, ref double __result)
        {
            // Replaces readStatLong for every command: it reads a 4-byte int when at least 4 bytes
            // remain, else a 2-byte short, else returns 0 without reading; with 6 bytes left it
            // consumes 4.
            try
            {
                if (__instance == null) { __result = 0; return false; }
                int avail = __instance.available();
                if (avail >= 4) { __result = __instance.readInt(); return false; }
                if (avail >= 2) { __result = __instance.readShort(); return false; }
                __result = 0; return false;
            }
            catch { __result = 0; return false; }
        }

        [HarmonyPatch(typeof(Game1.myReader), nameof(Game1.myReader.readIntToLongDQT))]
        [HarmonyPrefix]
        public static bool MyReader_ReadIntToLongDQT_Prefix(Game1.myReader __instance, ref double __result)
        {
            // Outside the commands of `IsInt32DamageOrStatCmd`, including when no message is being
            // dispatched, the game's own reader runs.
            if (!IsInt32DamageOrStatCmd(_currentMsgCmd)) return true;
            try
            {
                if (__instance == null) { __result = 0; return false; }
                int avail = __instance.available();
                if (avail >= 4)
                {
                    int val = __instance.readInt();
                    __result = val;
                    // Only the four pure attack commands are logged, and `loggedDamageFix` is
                    // shared with the readLong and readDouble prefixes, so one such message is
                    // written in total.
                    if (!loggedDamageFix && IsPureInt32AttackCmd(_currentMsgCmd)) {
                        loggedDamageFix = true;
                        Plugin.Logger?.LogInfo($"[LordeTec] readIntToLongDQT fixed for cmd={_currentMsgCmd}: val={val}");
                    }
                    return false;
                }
                if (avail >= 2) { __result = __instance.readShort(); return false; }
                __result = 0; return false;
            }
            catch { __result = 0; return false; }
        }

        [HarmonyPatch(typeof(Game1.myReader), nameof(Game1.myReader.readLong))]
        [HarmonyPrefix]
        public static bool MyReader_ReadLong_Prefix(Game1.myReader __instance, ref long __result)
        {
            // For the four attack commands an 8-byte read becomes a 4-byte int; with fewer than 4
            // bytes it returns 0 and reads nothing, with no short fallback.
            if (!IsPureInt32AttackCmd(_currentMsgCmd)) return true;
            try
            {
                if (__instance == null) { __result = 0; return false; }
                if (__instance.available() >= 4)
                {
                    int val = __instance.readInt();
                    __result = val;
                    if (!loggedDamageFix) {
                        loggedDamageFix = true;
                        Plugin.Logger?.LogInfo($"[LordeTec] readLong fixed for cmd={_currentMsgCmd}: val={val}");
                    }
                    return false;
                }
                __result = 0L; return false;
            }
            catch { __result = 0L; return false; }
        }

        [HarmonyPatch(typeof(Game1.myReader), nameof(Game1.myReader.readDouble))]
        [HarmonyPrefix]
        public static bool MyReader_ReadDouble_Prefix(Game1.myReader __instance, ref double __result)
        {
            // Same substitution as readLong, giving the int as a double for the four attack
            // commands.
            if (!IsPureInt32AttackCmd(_currentMsgCmd)) return true;
            try
            {
                if (__instance == null) { __result = 0; return false; }
                if (__instance.available() >= 4)
                {
                    int val = __instance.readInt();
                    __result = val;
                    if (!loggedDamageFix) {
                        loggedDamageFix = true;
                        Plugin.Logger?.LogInfo($"[LordeTec] readDouble fixed for cmd={_currentMsgCmd}: val={val}");
                    }
                    return false;
                }
                __result = 0; return false;
            }
            catch { __result = 0; return false; }
        }

        // ========== Safe pHead/pBody/pLeg trước khi paintCharBody ==========
        [HarmonyPatch(typeof(Game1.Char), nameof(Game1.Char.paintCharBody))]
        [HarmonyPrefix]
        public static void Char_PaintCharBody_Prefix(Game1.Char __instance, ref bool isPaintBag)
        {
            // Before drawing, any head, body or leg index that is out of range or points to a null
            // part is replaced by a gender default: 2 gives 2, 16, 17; 1 gives 1, 15, 16; other
            // values give 0, 14, 15.
            if (__instance == null) return;
            try
            {
                var parts = Game1.GameScr.parts;
                if (parts == null || parts.Length == 0) return;
                int maxIdx = parts.Length;
                int g = __instance.cgender;
                int defHead = g == 2 ? 2 : g == 1 ? 1 : 0;
                int defBody = g == 2 ? 16 : g == 1 ? 15 : 14;
                int defLeg = g == 2 ? 17 : g == 1 ? 16 : 15;
                if (__instance.head < 0 || __instance.head >= maxIdx || parts[__instance.head] == null)
                    __instance.head = defHead < maxIdx ? defHead : 0;
                if (__instance.body < 0 || __instance.body >= maxIdx || parts[__instance.body] == null)
                    __instance.body = defBody < maxIdx ? defBody : 0;
                if (__instance.leg < 0 || __instance.leg >= maxIdx || parts[__instance.leg] == null)
                    __instance.leg = defLeg < maxIdx ? defLeg : 0;
            }
            catch { }
        }

        // ========== Chặn NRE trong paintCharBody khi avatar chưa load ==========
        [HarmonyPatch(typeof(Game1.Char), nameof(Game1.Char.paintCharBody))]
        [HarmonyFinalizer]
        public static Exception Char_PaintCharBody_Finalizer(Exception __exception)
        {
            // Any exception from paintCharBody is swallowed and only the first is logged, so one
            // bad character does not stop the frame.
            if (__exception != null)
            {
                if (!loggedPaintCharBodyError) { loggedPaintCharBodyError = true; Plugin.Logger?.LogWarning($"[LordeTec] Suppressed Char.paintCharBody error: {__exception.Message}"); }
                return null;
            }
            return null;
        }

        // ========== Bắt dữ liệu Bảng chiến thành tích mốc ==========
        [HarmonyPatch(typeof(Game1.Controller), nameof(Game1.Controller.onMessage))]
        [HarmonyPrefix]
        public static bool Controller_OnMessage_Prefix(Game1.Message msg)
        {
            // Recorded before the null check and the HUD handlers, so every reader prefix called
            // during this dispatch sees the command; a null message records 0.
            _currentMsgCmd = msg?.command ?? 0;
            if (msg == null) return true;
            try
            {
                // Commands -48 and 10 are parsed by the HUD and the game's handler is skipped; if
                // the HUD throws, the error is logged and the game's handler runs instead.
                if (msg.command == -48) { ValrolioHud.HandleMilestoneBoard(msg); return false; }
                if (msg.command == 10) { ValrolioHud.HandleTreasureWheel(msg); return false; }
            }
            catch (Exception ex) { Plugin.Logger?.LogError($"[LordeTec] onMessage({msg.command}) error: {ex}"); }
            return true;
        }

        [HarmonyPatch(typeof(Game1.Controller), nameof(Game1.Controller.onMessage))]
        [HarmonyFinalizer]
        public static Exception Controller_OnMessage_Finalizer(Exception __exception)
        {
            // Runs when dispatch ends, thrown or not, so later reads outside a message are not
            // reinterpreted; returning `__exception` keeps any exception propagating unchanged.
            _currentMsgCmd = 0;
            return __exception;
        }

        // ========== Log chỉ số sau khi server gửi cmd -42 ==========
        [HarmonyPatch(typeof(Game1.Controller), nameof(Game1.Controller.onMessage))]
        [HarmonyPostfix]
        public static void Controller_OnMessage_Postfix(Game1.Message msg)
        {
            // Only the first -42 message for which the player character exists sets the flag, so
            // it keeps trying until one can be logged.
            if (msg != null && msg.command == -42 && !loggedPointStats) {
                try {
                    var c = Game1.Char.myCharz();
                    if (c != null) {
                        loggedPointStats = true;
                        Plugin.Logger?.LogInfo($"[LordeTec] Stats after -42: HP={c.cHP}/{c.cHPFull}, MP={c.cMP}/{c.cMPFull}, Dame={c.cDamFull}, Def={c.cDefull}, Crit={c.cCriticalFull}");
                    }
                } catch { }
            }
        }

        // ========== Main Update/Paint ==========
        [HarmonyPatch(typeof(Game1.GameScr), nameof(Game1.GameScr.update))]
        [HarmonyPostfix]
        public static void GameScr_Update_Postfix()
        {
            // Runs after the game's update each frame; HUD errors are logged and do not stop the
            // game loop.
            try { ValrolioHud.Update(); }
            catch (Exception ex) { Plugin.Logger?.LogError($"[LordeTec] Update error: {ex}"); }
        }

        [HarmonyPatch(typeof(Game1.GameScr), nameof(Game1.GameScr.paint))]
        [HarmonyPrefix]
        public static void GameScr_Paint_Prefix()
        {
            // Marks the in-game context before the game paints, so logo lookups made during this
            // paint return the in-game logo.
            ValrolioHud.SetInGameContext(true);
            ValrolioHud.ApplyCustomLogo();
        }

        [HarmonyPatch(typeof(Game1.GameScr), nameof(Game1.GameScr.paint))]
        [HarmonyPostfix]
        public static void GameScr_Paint_Postfix(Game1.mGraphics g)
        {
            // As a postfix the HUD is drawn after the game screen, on top of it.
            try { ValrolioHud.Paint(g); }
            catch (Exception ex) { Plugin.Logger?.LogError($"[LordeTec] Paint error: {ex}"); }
        }

        [HarmonyPatch(typeof(Game1.GameScr), nameof(Game1.GameScr.updateKey))]
        [HarmonyPrefix]
        public static bool GameScr_UpdateKey_Prefix()
        {
            // When the HUD reports it handled touch input, the game's key handling is skipped for
            // that frame; if UpdateTouch throws, the game's handling still runs.
            try { if (ValrolioHud.UpdateTouch()) return false; }
            catch (Exception ex) { Plugin.Logger?.LogError($"[LordeTec] UpdateTouch error: {ex}"); }
            return true;
        }
    }
}
