/*
 * Adds a static heads-up layer to the game client. It loads PNG skins from the plugin asset
 * folder, replaces the game's logos, sizes the desktop window, and draws a top bar, a mod button
 * and at most one modal per frame. Paint draws everything, and UpdateTouch recomputes the same
 * geometry to hit-test taps, returning true when the game should skip its own input handling.
 * Update runs per-frame automation driven by the public toggle flags. HandleMilestoneBoard and
 * HandleTreasureWheel parse server replies into shared lists and open their modals. The donate
 * modal polls an HTTP endpoint on background threads and hands results to the paint thread under a
 * lock.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Net;
using System.Collections.Generic;
using UnityEngine;
using Game1;
using BepInEx.Logging;
using Game1.Mod.XMAP;
using Game1.Assets.src.g;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace LordeTec
{
    /// <summary>
    /// Valrolio in-game HUD: top bar, modal menus, milestone reward board and treasure wheel.
    /// </summary>
    public static class ValrolioHud
    {
        /// <summary>
        /// When true, the bar shrinks to a single expand arrow. GetTopBarLeftX, and so the in-game
        /// logo clamp, also read this flag.
        /// </summary>
        private static bool topBarCollapsed = false;
        /// <summary>
        /// UpdateTouch sets this to 1 from the fourth quick icon and back to 0 from the back icon.
        /// PaintTopBar and the top-bar hit-testing both branch on it, so the drawn icons and the
        /// tap boxes always follow the same tab.
        /// </summary>
        private static int activeTopTab = 0;          // 0 = quick actions tab, 1 = functions tab
        /// <summary>
        /// Request paths beginning with "/" are appended straight onto this base, so the donate
        /// info, QR and web-page addresses are all built from this one constant.
        /// </summary>
        public const string SERVER_WEB = "http://game-server.example";

        /// <summary>
        /// Paint checks the show* flags in a fixed else-if order and draws only the first one that
        /// is set. Every opener calls CloseAllModals first, so normally only one flag is true at a
        /// time.
        /// </summary>
        public static bool showMilestoneBoard = false;
        public static bool showTreasureWheel = false;

        // Valrolio menu modals + Android asset-based skin bridge
        public static bool showDonateModal = false;
        public static bool showZoneModal = false;
        public static bool showModHub = false;
        public static bool showAutoMenu = false;
        public static bool showBossMenu = false;
        public static bool showGridBag = false;
        public static bool showSpecialMenu = false;
        public static bool showOptimizeMenu = false;
        public static bool showChatCommands = false;
        internal static bool AllowNativeOpenMenu = false;
        /// <summary>
        /// OpenZoneUI raises this before asking the server for the native zone list. It is lowered
        /// only when that request throws.
        /// </summary>
        public static bool pendingUserZoneOpen = false;
        /// <summary>
        /// Zero-based page of the custom zone grid. OpenCustomZoneModal resets it, and both
        /// PaintZoneModal and the zone tap handler clamp it to the current page count before use.
        /// </summary>
        private static int zonePage = 0;

        // In-Game Item Info Popup stats
        private static bool showItemPreview = false;
        /// <summary>
        /// A value of -1 means no item is previewed. PaintItemPreviewPopup returns without drawing
        /// for any negative id.
        /// </summary>
        private static short previewItemId = -1;
        private static int previewItemQty = 1;
        private static int previewAnchorX = 0;
        private static int previewAnchorY = 0;
        /// <summary>
        /// Option pairs carried by the packet for the previewed reward. The value is null when the
        /// item was resolved only from its icon; the popup then shows the "no extra stats" line in
        /// place of stat rows.
        /// </summary>
        private static List<(int optId, int param)> previewItemOptions = null;
        /// <summary>
        /// Stays null until the first FindItemIdByIcon call, which builds the whole
        /// icon-to-template map in one pass.
        /// </summary>
        private static Dictionary<short, short> iconToItemIdCache = null;

        // Polished Valrolio app top-bar logo (smaller HUD + full logo on GameScr menu)
        private static bool isInGameContext = false;
        /// <summary>
        /// One-shot guard: it is set before any other work, so even an early return or an exception
        /// means the startup sizing never runs twice.
        /// </summary>
        private static bool appliedStartupWideWindow = false;
        /// <summary>
        /// Holds the size last applied or written. OnWindowResized writes the config file only when
        /// the current size differs, so repeated resize events do not rewrite the same value.
        /// </summary>
        private static int lastSavedWinW = 0;
        private static int lastSavedWinH = 0;
        /// <summary>
        /// The size file sits in the parent directory of the asset root, not inside it. It holds a
        /// single "WxH" line, for example "1366x820".
        /// </summary>
        private static string WindowConfigPath => Path.Combine(Path.GetDirectoryName(Plugin.AssetsRoot ?? "") ?? "", "valrolio_window_size.txt");

        /// <summary>
        /// Runs only on desktop. The window size is first computed from the monitor and can then be
        /// replaced by a size the user saved earlier.
        /// </summary>
        public static void ApplyWidePcWindowOnStart()
        {
            if (appliedStartupWideWindow) return;
            appliedStartupWideWindow = true;
            try
            {
                // The one-shot flag is already set at this point, so a mobile start skips the
                // sizing for good.
                if (Application.isMobilePlatform) return;

                // 1920x1080 is used when neither Display.main nor Screen.currentResolution reports
                // at least 800x600.
                int monW = 1920;
                int monH = 1080;
                try
                {
                    if (Display.main != null && Display.main.systemWidth >= 800 && Display.main.systemHeight >= 600)
                    {
                        monW = Display.main.systemWidth;
                        monH = Display.main.systemHeight;
                    }
                    else
                    {
                        Resolution res = Screen.currentResolution;
                        if (res.width >= 800 && res.height >= 600)
                        {
                            monW = res.width;
                            monH = res.height;
                        }
                    }
                }
                catch { }

                // Width is 90% of the monitor clamped to 1024..1366, and height is 86% clamped to
                // 600..820. On 1920x1080 this gives 1728→1366 and 928→820. On 1280x720 it gives
                // 1152 wide and 619 high.
                int targetW = Math.Max(1024, Math.Min(1366, (int)(monW * 0.90f)));
                int targetH = Math.Max(600, Math.Min(820, (int)(monH * 0.86f)));

                // Load preserved user-selected window size (from background drag resize)
                try
                {
                    if (File.Exists(WindowConfigPath))
                    {
                        string[] parts = File.ReadAllText(WindowConfigPath).Trim().Split('x');
                        if (parts.Length == 2 && int.TryParse(parts[0], out int savedW) && int.TryParse(parts[1], out int savedH))
                        {
                            // A saved size is accepted only if it is at least 960x540 and fits the
                            // monitor. Otherwise the computed target stays, so a file copied from
                            // a larger screen cannot make the window overflow.
                            if (savedW >= 960 && savedH >= 540 && savedW <= monW && savedH <= monH)
                            {
                                targetW = savedW;
                                targetH = savedH;
                            }
                        }
                    }
                }
                catch { }

                // The false argument keeps the game windowed. Recording the size right away stops
                // the next OnWindowResized from writing the same value back to disk.
                Screen.SetResolution(targetW, targetH, false);
                lastSavedWinW = targetW;
                lastSavedWinH = targetH;
                Plugin.Logger?.LogInfo($"[LordeTec] Wide PC window applied: {targetW}x{targetH} (monitor={monW}x{monH})");
            }
            catch (Exception ex)
            {
                Plugin.Logger?.LogWarning($"[LordeTec] ApplyWidePcWindowOnStart error: {ex.Message}");
            }
        }

        /// <summary>
        /// Forces zoom level 2 on large windows and saves a windowed size so
        /// ApplyWidePcWindowOnStart can restore it next launch. Every error is swallowed so that
        /// resizing never interrupts the game.
        /// </summary>
        public static void OnWindowResized()
        {
            try
            {
                if (Application.isMobilePlatform) return;
                int curW = Screen.width;
                int curH = Screen.height;

                // Ensure font zoom boost on large windows
                if (curW * curH >= 480000 && mGraphics.zoomLevel != 2)
                {
                    // The threshold is an area: 800x600 = 480000 qualifies and 800x599 does not.
                    // The zoom is only ever raised to 2 here, never lowered.
                    mGraphics.zoomLevel = 2;
                }

                // Save dragged window dimensions when maximized or dragged
                if (curW >= 960 && curH >= 540 && !Screen.fullScreen)
                {
                    // Fullscreen sizes and sizes below 960x540 are not written. These bounds match
                    // the smallest size ApplyWidePcWindowOnStart will accept when it reads the
                    // file back.
                    if (curW != lastSavedWinW || curH != lastSavedWinH)
                    {
                        lastSavedWinW = curW;
                        lastSavedWinH = curH;
                        try
                        {
                            File.WriteAllText(WindowConfigPath, $"{curW}x{curH}");
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        public static void SetInGameContext(bool inGame)
        {
            isInGameContext = inGame;
        }

        /// <summary>
        /// An image counts as valid only when both the wrapper and its texture exist. Any exception
        /// thrown while reading the texture also counts as invalid.
        /// </summary>
        private static bool IsImageValid(Image img)
        {
            if (img == null) return false;
            try { return img.texture != null; }
            catch { return false; }
        }

        /// <summary>
        /// Set before loading so that a good load is not repeated. However, EnsureLogoLoaded
        /// reloads whenever both the small and big logos are invalid, so missing logo files are
        /// looked for again on every call.
        /// </summary>
        private static bool logoLoaded = false;
        private static Image imgValrolioLogo = null;
        private static Image imgValrolioLogoBig = null;
        private static Image imgValrolioLogoHd = null;

        // Modern mod panel background assets (user provided)
        private static Image imgModFuc50 = null;
        private static Image imgTab1 = null;
        private static Image imgTab2 = null;
        private static Image imgPhucLoi = null;
        private static Image imgVongQuay = null;
        private static Image imgDonate = null;
        private static Image imgCapsule = null;
        private static Image imgPorata = null;
        private static Image imgZone = null;
        private static Image imgPreMap = null;
        private static Image imgMidMap = null;
        private static Image imgNextMap = null;
        private static Image imgTanSat = null;
        private static Image imgKhungPhucLoi = null;
        private static Image imgKhungItem = null;
        private static Image imgMocQua = null;
        private static Image imgQuaSlot = null;
        private static Image imgNhan = null;
        private static Image imgDaNhan = null;

        // Phúc Lợi Gold flat-color background skin bundle (user requested base references)
        private static Image plPanelBg = null;
        private static Image plModBg = null;
        private static Image plBtnClose = null;
        private static Image plTabOff = null;
        private static Image plTabOn = null;
        private static Image plRowBg = null;
        private static Image plItemSlot = null;
        private static Image plBtnClaim = null;
        private static Image plBtnLocked = null;
        private static Image plBtnClaimed = null;
        private static Image plBtnNav = null;

        // Android-converted skin assets.
        private static Image imgBgTamBao = null;
        private static Image imgBgItem = null;
        private static Image imgClose = null;
        private static Image imgVeQuay = null;
        private static Image imgKhungKey = null;
        private static Image imgNutQuay0 = null;
        private static Image imgBgShowIcon = null;
        private static Image imgMenuAuto = null;
        private static Image imgCheckBoss = null;
        private static Image imgTuiDo = null;
        private static Image imgModSpecial = null;
        private static Image imgGopY = null;
        private static Image imgCmdChat = null;
        private static Image imgX = null;
        /// <summary>
        /// Holds raw file bytes keyed by relative path, ignoring case. A texture that later becomes
        /// invalid is rebuilt from these bytes without reading the disk again. Missing files are
        /// never stored, so their absence is checked on each load.
        /// </summary>
        private static Dictionary<string, byte[]> rawPngCache = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guard against re-entry for TryGetLogoForPath. If loading a logo re-enters that method,
        /// the nested call returns null instead of recursing.
        /// </summary>
        private static bool loadingLogoNow = false;
        /// <summary>
        /// Marks that EnsureTexturesLoaded has run at least once. On its own it does not stop a
        /// reload; the five sentinel images must also still be valid.
        /// </summary>
        private static bool texturesLoaded = false;

        /// <summary>
        /// Fallbacks chain downward: the big logo falls back to the small one, and the HD logo
        /// falls back to the big one (and so to the small one). A single small file is therefore
        /// enough for all three slots.
        /// </summary>
        private static void EnsureLogoLoaded()
        {
            if (logoLoaded)
            {
                // Skips the reload only while at least one of the small or big logos still has a
                // live texture.
                if (IsImageValid(imgValrolioLogo) || IsImageValid(imgValrolioLogoBig))
                    return;
            }
            logoLoaded = true;
            imgValrolioLogo = LoadPng("logo/valrolio_logo.png");
            imgValrolioLogoBig = LoadPng("logo/valrolio_logo_big.png") ?? imgValrolioLogo;
            imgValrolioLogoHd = LoadPng("logo/valrolio_logo_hd.png") ?? imgValrolioLogoBig;

            Plugin.Logger?.LogInfo($"[LordeTec] Custom logo loaded: sm={IsImageValid(imgValrolioLogo)}, big={IsImageValid(imgValrolioLogoBig)}, hd={IsImageValid(imgValrolioLogoHd)}");
        }

        /// <summary>
        /// Replaces the game's global logo images with the custom logos.
        /// </summary>
        public static void ApplyCustomLogo()
        {
            // Swaps the game's logo fields for the custom images. Nothing changes when neither the
            // small nor the big logo loaded.
            try
            {
                EnsureLogoLoaded();
                // With no custom logos at all, the game keeps its own images untouched.
                if (imgValrolioLogo == null && imgValrolioLogoBig == null) return;

                // Small logo for the main game screen, big logo for the login screens.
                Image topLogo = imgValrolioLogo ?? imgValrolioLogoBig;
                Image loginLogo = imgValrolioLogoBig ?? topLogo;

                try
                {
                    // Each slot is assigned only when it does not already hold the target image,
                    // so repeated calls leave the fields unchanged.
                    if (!ReferenceEquals(ModFunc.logo, topLogo)) ModFunc.logo = topLogo;
                    if (!ReferenceEquals(ModFunc.imgLogoBig, loginLogo)) ModFunc.imgLogoBig = loginLogo;
                    if (!ReferenceEquals(Game1.Paint.imgLogo, loginLogo)) Game1.Paint.imgLogo = loginLogo;
                    if (!ReferenceEquals(Game1.Assets.src.g.RegisterScreen.imgTitle, loginLogo)) Game1.Assets.src.g.RegisterScreen.imgTitle = loginLogo;
                    // The array is refilled only when its first slot differs. Every slot then
                    // receives the small logo, whatever it held before.
                    var logos = ModFunc.logos;
                    if (logos != null && logos.Length > 0 && !ReferenceEquals(logos[0], topLogo))
                    {
                        for (int i = 0; i < logos.Length; i++) logos[i] = topLogo;
                    }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Same choice as TryDrawCustomLogo: big logo outside the game, small logo in game, each
        /// falling back to the other. Returns null when neither loaded.
        /// </summary>
        public static Image GetLogoForCurrentContext()
        {
            EnsureLogoLoaded();
            Image logo;
            if (!isInGameContext)
            {
                logo = imgValrolioLogoBig ?? imgValrolioLogo;
            }
            else
            {
                logo = imgValrolioLogo ?? imgValrolioLogoBig;
            }
            return logo;
        }

        /// <summary>
        /// Returns the custom logo that replaces a logo asset path, or null for any other path.
        /// </summary>
        public static Image TryGetLogoForPath(string path)
        {
            // Returns null for an empty path and for any call that arrives while a logo load is in
            // progress.
            if (loadingLogoNow || string.IsNullOrEmpty(path)) return null;

            // Lower-casing and turning backslashes into slashes lets Windows-style and mixed-case
            // paths match the same substrings below.
            string lower = path.ToLowerInvariant().Replace('\\', '/');
            // Paths containing "logoruong" are excluded before the generic logo test, so they keep
            // their own image even though they contain "logo".
            if (lower.Contains("logoruong")) return null;

            // Example: "Res\Logo\1.png" becomes "res/logo/1.png", which matches "/logo/" and then
            // "/logo/1", so it gets the small logo. "ui/gamelogo.png" matches "gamelogo" and gets
            // the big one.
            bool isLogoPath = lower.Contains("gamelogo") || lower.Contains("logo1") || lower.Contains("/logo/") || lower.EndsWith("/logo") || lower.EndsWith("logo.png");
            if (!isLogoPath) return null;

            loadingLogoNow = true;
            try
            {
                EnsureLogoLoaded();
                // Only "logo/1" paths get the small logo. Every other matched path gets the big
                // logo, which falls back to the small one.
                if (lower.Contains("/logo/1") || lower.EndsWith("logo/1"))
                    return imgValrolioLogo ?? imgValrolioLogoBig;

                return imgValrolioLogoBig ?? imgValrolioLogo;
            }
            finally
            {
                loadingLogoNow = false;
            }
        }

        /// <summary>
        /// The bar's right edge sits 42 logical pixels in from the canvas edge. All top-bar drawing
        /// and hit boxes are measured leftward from here.
        /// </summary>
        private static int GetTopBarRight()
        {
            return GameCanvas.w - 42;
        }

        /// <summary>
        /// Returns the leftmost x the bar occupies, measured from the right edge. Collapsed it is
        /// 14 (the arrow). Tab 0 is 4×(26+4)+12 = 132. Tab 1 is 7×(19+2)+22+3+12 = 184. These
        /// figures must match PaintTopBar.
        /// </summary>
        private static int GetTopBarLeftX()
        {
            int rx = GetTopBarRight();
            if (topBarCollapsed) return rx - 14;

            // Expand to left on demand for Functions button
            if (activeTopTab == 0)
            {
                // Tab 0 draws four 26 px icons with 4 px gaps (120) plus the 12 px arrow, giving
                // 132.
                return rx - 132;
            }
            else
            {
                return rx - 184;
            }
        }

        /// <summary>
        /// Returns false when there is no graphics object or no custom logo, which means nothing
        /// was drawn. Outside the game the logo is drawn at the given x unchanged.
        /// </summary>
        public static bool TryDrawCustomLogo(mGraphics g, int x, int y, int anchor)
        {
            if (g == null) return false;
            EnsureLogoLoaded();
            Image logo;
            if (!isInGameContext)
            {
                logo = imgValrolioLogoBig ?? imgValrolioLogo;
            }
            else
            {
                logo = imgValrolioLogo ?? imgValrolioLogoBig;
            }
            if (logo == null) return false;

            try
            {
                int drawX = x;

                if (isInGameContext)
                {
                    // Keep the logo between the mod button and the top-bar icons
                    int zoom = mGraphics.zoomLevel;
                    if (zoom < 1) zoom = 1;
                    // The logo width is converted to logical units by dividing by zoom, with a
                    // floor of 60. For example, a 240 px image at zoom 2 counts as 120.
                    int logicalLogoW = Math.Max(60, logo.w / zoom);
                    int btnRight = GetModBtnX() + 26;
                    int iconLeftBound = GetTopBarLeftX() - 4;

                    // The x is treated as the logo's centre. When the gap between the mod button
                    // and the bar fits the logo, the centre is clamped so both edges stay inside.
                    // Example: button right edge 178, bar edge 462, width 120 gives a centre range
                    // of 238..402.
                    if (iconLeftBound - btnRight >= logicalLogoW)
                    {
                        int minX = btnRight + logicalLogoW / 2;
                        int maxX = iconLeftBound - logicalLogoW / 2;
                        if (drawX < minX) drawX = minX;
                        if (drawX > maxX) drawX = maxX;
                    }
                    else if (iconLeftBound > btnRight)
                    {
                        // When the gap is narrower than the logo, the logo is centred in the gap.
                        // With no gap at all, the caller's x is kept.
                        drawX = (btnRight + iconLeftBound) / 2;
                    }
                }

                g.drawImage(logo, drawX, y, anchor);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Asks the server for the game's native zone list instead of the custom modal. On failure
        /// only the pending flag is rolled back, and the error is logged.
        /// </summary>
        public static void OpenZoneUI()
        {
            try
            {
                pendingUserZoneOpen = true;
                // The ModFunc fields record that the user asked for the zone list and cancel any
                // pending zone tap before the request goes out.
                ModFunc? modFunc = ModFunc.GI();
                if (modFunc != null)
                {
                    modFunc.userOpenZones = true;
                    modFunc.pendingZoneTap = false;
                }
                global::Game1.Service.gI().openUIZone();
            }
            catch (Exception ex)
            {
                pendingUserZoneOpen = false;
                Plugin.Logger?.LogError($"[LordeTec] OpenZoneUI error: {ex}");
            }
        }

        // Valrolio zone modal indexed by the map's actual zone IDs
        // (GameScr.zones[index] -> requestChangeZone(zoneId, -1)); zones need not be 0..N-1.
        public static void OpenCustomZoneModal()
        {
            // The native panel is hidden first because Paint and UpdateTouch both return early
            // while it is shown, so otherwise the zone modal would be neither drawn nor clickable.
            try
            {
                Panel? panel = GameCanvas.panel;
                if (panel != null && panel.isShow)
                {
                    // If hide() throws, the panel is forced hidden by clearing isShow directly.
                    try { panel.hide(); }
                    catch { panel.isShow = false; }
                }

                CloseAllModals();
                zonePage = 0;
                showZoneModal = true;
            }
            catch (Exception ex)
            {
                Plugin.Logger?.LogError($"[LordeTec] OpenCustomZoneModal error: {ex}");
            }
        }

        /// <summary>
        /// Returns null when the file is missing or decoding fails, and logs a warning on
        /// exceptions. The returned image is always created fresh from the cached bytes.
        /// </summary>
        private static Image LoadPng(string relPath)
        {
            try
            {
                byte[] fileBytes;
                if (!rawPngCache.TryGetValue(relPath, out fileBytes))
                {
                    // Path.Combine throws when AssetsRoot is null. The outer catch turns that into
                    // a null return.
                    string fullPath = Path.Combine(Plugin.AssetsRoot, relPath);
                    if (!File.Exists(fullPath)) return null;

                    fileBytes = File.ReadAllBytes(fullPath);
                    rawPngCache[relPath] = fileBytes;
                }

                // Game1.Image.createImage is a static transpiled asset creator
                Image img = Game1.Image.createImage(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(fileBytes));
                if (img != null && img.texture != null)
                {
                    // These flags keep the texture from being freed by Unity's unused-asset
                    // unloading and by scene changes. Without them, the skins would go blank after
                    // a map change.
                    img.texture.hideFlags = HideFlags.DontUnloadUnusedAsset | HideFlags.HideAndDontSave;
                    try { UnityEngine.Object.DontDestroyOnLoad(img.texture); } catch { }
                }
                return img;
            }
            catch (Exception ex)
            {
                Plugin.Logger?.LogWarning($"[LordeTec] LoadPng failed ({relPath}): {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reloads the whole skin set when any of five sentinel images has lost its texture. Images
        /// outside that set are not checked, so one of them failing alone does not trigger a
        /// reload.
        /// </summary>
        private static void EnsureTexturesLoaded()
        {
            // Only plPanelBg, imgPhucLoi, imgModFuc50, imgVongQuay and imgBgShowIcon are tested.
            // If any of them is invalid, every field below is loaded again.
            bool allLoaded = texturesLoaded && IsImageValid(plPanelBg) && IsImageValid(imgPhucLoi) && IsImageValid(imgModFuc50) && IsImageValid(imgVongQuay) && IsImageValid(imgBgShowIcon);
            if (allLoaded) return;
            texturesLoaded = true;

            // High-quality 50px icons (fallback to original 25px logo if missing)
            imgModFuc50 = LoadPng("legion_ui/imgmodfuc_50.png") ?? LoadPng("legion_ui/imgmodfuc.png");
            imgTab1 = LoadPng("legion_ui/btntab1.png");
            imgTab2 = LoadPng("legion_ui/btntab2.png");
            imgPhucLoi = LoadPng("legion_ui/imgphucloi.png");
            // Where a fallback exists, the first path is tried before the second, so a copy in the
            // tambao folder wins over the shared one.
            imgVongQuay = LoadPng("legion_ui/tambao/iconvongquay.png") ?? LoadPng("legion_ui/iconvongquay.png");
            imgDonate = LoadPng("legion_ui/imgdonate.png");
            imgCapsule = LoadPng("legion_ui/btncapsule.png");
            imgPorata = LoadPng("legion_ui/btnporata.png");
            imgZone = LoadPng("legion_ui/btnzone.png");
            imgPreMap = LoadPng("legion_ui/btnpremap.png");
            imgMidMap = LoadPng("legion_ui/btnmidmap.png");
            imgNextMap = LoadPng("legion_ui/btnnextmap.png");
            imgTanSat = LoadPng("legion_ui/imgtansat.png");
            imgKhungPhucLoi = LoadPng("legion_ui/imgkhung.png");
            imgKhungItem = LoadPng("legion_ui/imgkhungitem.png");
            imgMocQua = LoadPng("legion_ui/imgmocqua.png");
            imgQuaSlot = LoadPng("legion_ui/imgqua.png");
            imgNhan = LoadPng("legion_ui/imgnhan.png");
            imgDaNhan = LoadPng("legion_ui/imgdanhan.png");

            plPanelBg = LoadPng("phucloi_gold/panel_bg.png");
            plModBg = LoadPng("phucloi_gold/mod_panel_bg.png");
            plBtnClose = LoadPng("phucloi_gold/btn_close.png");
            plTabOff = LoadPng("phucloi_gold/tab_inactive.png");
            plTabOn = LoadPng("phucloi_gold/tab_active.png");
            plRowBg = LoadPng("phucloi_gold/row_bg.png");
            plItemSlot = LoadPng("phucloi_gold/item_slot.png");
            plBtnClaim = LoadPng("phucloi_gold/btn_claim.png");
            plBtnLocked = LoadPng("phucloi_gold/btn_locked.png");
            plBtnClaimed = LoadPng("phucloi_gold/btn_claimed.png");
            plBtnNav = LoadPng("phucloi_gold/btn_nav.png");

            imgBgTamBao = LoadPng("legion_ui/tambao/bgtambao.png");
            imgBgItem = LoadPng("legion_ui/tambao/bgitem.png");
            imgClose = LoadPng("legion_ui/tambao/imgclose.png");
            imgVeQuay = LoadPng("legion_ui/tambao/imgvequay.png");
            imgKhungKey = LoadPng("legion_ui/tambao/khungkey.png");
            imgNutQuay0 = LoadPng("legion_ui/tambao/nutquay0.png");

            imgBgShowIcon = LoadPng("mod_pig/iconchucnang/bgshowicon.png");
            imgMenuAuto = LoadPng("mod_pig/iconchucnang/menuauto.png");
            imgCheckBoss = LoadPng("mod_pig/iconchucnang/checkboss.png");
            imgTuiDo = LoadPng("mod_pig/iconchucnang/tuido.png");
            imgModSpecial = LoadPng("mod_pig/mainimage/imgmodfuc.png");
            imgGopY = LoadPng("mod_pig/iconchucnang/gopy.png");
            imgCmdChat = LoadPng("mod_pig/mainimage/imgcommandchat.png");
            imgX = LoadPng("mod_pig/iconchucnang/imgx.png");

            Plugin.Logger?.LogInfo($"[LordeTec] Textures loaded: PhucLoi={imgPhucLoi != null}, VongQuay={imgVongQuay != null}, Donate={imgDonate != null}, BgMod={imgBgShowIcon != null}");
        }

        /// <summary>
        /// HUD coordinates are logical units, so the rectangle is multiplied by zoom before
        /// GUI.DrawTexture. For example, at zoom 2, (10,4,26,26) becomes (20,8,52,52). If the
        /// texture is null or drawing throws, it falls back to the game's scaled draw.
        /// </summary>
        private static void DrawImg(mGraphics g, Image? img, int x, int y, int w, int h)
        {
            if (img == null) return;
            try
            {
                Texture2D tex = img.texture;
                if (tex != null)
                {
                    int rawZoom = mGraphics.zoomLevel;
                    if (rawZoom < 1) rawZoom = 1;
                    // Zoom levels below 1 are treated as 1, so the rectangle is never collapsed to
                    // zero size.
                    Rect rect = new Rect(x * rawZoom, y * rawZoom, w * rawZoom, h * rawZoom);
                    GUI.DrawTexture(rect, tex, ScaleMode.StretchToFill, true);
                    return;
                }
            }
            catch { }

            try
            {
                g.drawImageScale(img, x, y, w, h, 0);
            }
            catch { }
        }

        // --- Modal lifecycle helpers for valrolio multi-layer menu tabs ---
        public static bool IsAnyModalOpen()
        {
            // The item preview popup is not counted, since it only appears over the milestone
            // board or the wheel.
            return showDonateModal || showMilestoneBoard || showTreasureWheel || showZoneModal ||
                   showModHub || showAutoMenu || showBossMenu || showGridBag ||
                   showSpecialMenu || showOptimizeMenu || showChatCommands;
        }

        /// <summary>
        /// Clears every modal flag and the item preview. Pagination, selection and scroll state are
        /// left alone so that reopening restores them.
        /// </summary>
        public static void CloseAllModals()
        {
            showDonateModal = false;
            showMilestoneBoard = false;
            showTreasureWheel = false;
            showZoneModal = false;
            showModHub = false;
            showAutoMenu = false;
            showBossMenu = false;
            showGridBag = false;
            showSpecialMenu = false;
            showOptimizeMenu = false;
            showChatCommands = false;
            showItemPreview = false;
        }


        /// <summary>
        /// Tests the last pointer position against an inclusive rectangle, so a box of width w
        /// covers w+1 pixels.
        /// </summary>
        private static bool Hit(int x, int y, int w, int h)
        {
            int px = GameCanvas.px;
            int py = GameCanvas.py;
            return px >= x && px <= x + w && py >= y && py <= y + h;
        }

        // --- Boss detection ---
        private static bool IsBossChar(Game1.Char c)
        {
            // Excludes the player, pets and mini pets. After that, a character counts as a boss by
            // negative id with cTypePk 5, by a name containing "[BOSS]" or starting with "$", or
            // by cTypePk 5 with at least 1,000,000 max HP.
            if (c == null || c.me || c.isPet || c.isMiniPet) return false;
            // Bosses use negative charIDs & cTypePk=5
            if (c.charID < 0 && c.cTypePk == 5) return true;
            if (c.cName != null && (c.cName.Contains("[BOSS]") || c.cName.StartsWith("$") || (c.cTypePk == 5 && c.cHPFull >= 1000000)))
                return true;
            return false;
        }

        // --- Automation controllers (client-side / packet driven) ---

        private static long lastPeanTime = 0;
        /// <summary>
        /// Timestamps from NowMs. Each automation step in Update compares against its own
        /// timestamp, so the cooldowns are independent.
        /// </summary>
        private static long lastReviveTime = 0;
        private static long lastDodgeBossTime = 0;
        private static long lastDoBossTime = 0;
        /// <summary>
        /// Counter for the boss zone scan. Update takes it modulo 15 as the next zone, and toggling
        /// the scan resets it to 0.
        /// </summary>
        private static int doBossNextZone = 0;
        private static long lastVuotMoveTime = 0;
        private static long lastGobackTime = 0;

        public static bool isAutoPeanHp10 = false;
        public static bool isAutoPeanKi10 = false;
        public static bool isAutoRevive = false;
        public static bool isLineToBoss = false;
        public static bool isFocusBoss = false;
        public static bool isAutoDodgeBoss = false;
        public static bool isAutoDoBoss = false;
        public static bool isVuotDiaHinh = false;
        public static bool isDisableBagEffect = false; // Tắt hiệu ứng túi đồ khi opening
        /// <summary>
        /// Both values are cycled by HandleOptimizeAction, which also pushes them into
        /// Time.timeScale and Application.targetFrameRate.
        /// </summary>
        public static float gameSpeed = 1.0f;
        public static int targetFps = 60;

        // Grid bag state
        private static int bagTab = 0;
        /// <summary>
        /// bagTab 0 shows arrItemBag and 1 shows arrItemBody. Both tab taps reset page and
        /// selection to 0.
        /// </summary>
        private static int bagPage = 0;
        /// <summary>
        /// An absolute index into the source array, not a page-relative one, so a selection on page
        /// 2 keeps its index across page turns.
        /// </summary>
        private static int bagSelected = 0;

        /// <summary>
        /// Unix-epoch milliseconds in UTC. Update uses only differences between these values, as
        /// cooldowns.
        /// </summary>
        private static long NowMs()
        {
            return System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Runs the toggled automation for the local character in a fixed order. The nearest boss
        /// is found once per call and shared by the focus, dodge and scan steps. It returns at once
        /// when there is no character.
        /// </summary>
        public static void Update()
        {
            Game1.Char? myChar = Game1.Char.myCharz();
            if (myChar == null) return;

            long now = NowMs();

            // 1. Auto Đậu < 10% HP / KI
            if (isAutoPeanHp10 || isAutoPeanKi10)
            {
                // Beans are used at most once per 1.5 s, even if HP or KI stays low.
                if (!myChar.isDie && (now - lastPeanTime > 1500))
                {
                    // The threshold is 10% of max. For example, with cHPFull 20000, a cHP of 1999
                    // triggers. A max of 0 never triggers.
                    bool lowHp = isAutoPeanHp10 && myChar.cHPFull > 0 && myChar.cHP < myChar.cHPFull * 0.10;
                    bool lowMp = isAutoPeanKi10 && myChar.cMPFull > 0 && myChar.cMP < myChar.cMPFull * 0.10;
                    if (lowHp || lowMp)
                    {
                        lastPeanTime = now;
                        try { GameScr.gI()?.doUseHP(); } catch { }
                    }
                }
            }

            // 2. Auto Hồi Sinh
            if (isAutoRevive)
            {
                // Either the death flag or HP at or below 0 counts as dead. Revive attempts are
                // then spaced at least 2.5 s apart.
                if (myChar.isDie || myChar.cHP <= 0)
                {
                    if (now - lastReviveTime > 2500)
                    {
                        lastReviveTime = now;
                        try
                        {
                            // With at least 1 luong, the character revives in place. Otherwise it
                            // asks to return to town.
                            if (myChar.luong >= 1)
                            {
                                Service.gI().wakeUpFromDead();
                            }
                            else
                            {
                                Service.gI().returnTownFromDead();
                            }
                        }
                        catch { }
                    }
                }
            }

            // Find nearest boss for focus/dodge assist
            Game1.Char? nearestBoss = null;
            int minDist = int.MaxValue;
            // The map character list is scanned only when one of the three boss features is on.
            if (isFocusBoss || isAutoDodgeBoss || isAutoDoBoss)
            {
                try
                {
                    MyVector vCharInMap = GameScr.vCharInMap;
                    if (vCharInMap != null)
                    {
                        for (int i = 0; i < vCharInMap.size(); i++)
                        {
                            Game1.Char? c = vCharInMap.elementAt(i)?.TryCast<Game1.Char>();
                            if (c != null && !c.isDie && c.cHP > 0 && IsBossChar(c))
                            {
                                // Manhattan distance: a boss 30 px away horizontally and 40 px
                                // vertically scores 70. The closest living boss wins.
                                int dist = Math.Abs(c.cx - myChar.cx) + Math.Abs(c.cy - myChar.cy);
                                if (dist < minDist)
                                {
                                    minDist = dist;
                                    nearestBoss = c;
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // Focus BOSS
            if (isFocusBoss && nearestBoss != null)
            {
                // Focus is reassigned every call while a boss is present, so manual retargeting is
                // overridden.
                myChar.charFocus = nearestBoss;
            }

            // Auto Né BOSS
            if (isAutoDodgeBoss && nearestBoss != null && !myChar.isDie && (now - lastDodgeBossTime > 900))
            {
                int dx = Math.Abs(nearestBoss.cx - myChar.cx);
                int dy = Math.Abs(nearestBoss.cy - myChar.cy);
                // Triggers only when the boss is within 110 px on both axes, at most every 0.9 s.
                // The character jumps 140 px away from the boss, staying 40 px inside the map. For
                // example, at x=100 with the boss at 150, it lands at max(40,-40) = 40.
                if (dx < 110 && dy < 110)
                {
                    lastDodgeBossTime = now;
                    int escapeX = myChar.cx < nearestBoss.cx ? Math.Max(40, myChar.cx - 140) : Math.Min(TileMap.pxw - 40, myChar.cx + 140);
                    myChar.cx = escapeX;
                    // The changed position is reported to the server via charMove.
                    try { Service.gI().charMove(); } catch { }
                }
            }

            // Auto Dò BOSS (scan zones 0..14, teleport via requestChangeZone, focus target when found)
            if (isAutoDoBoss && (now - lastDoBossTime > 2000))
            {
                // The scan stops itself once a boss is found in the current map and focuses it.
                // Otherwise it hops to another zone at most every 2 s.
                if (nearestBoss != null)
                {
                    isAutoDoBoss = false;
                    myChar.charFocus = nearestBoss;
                    Notify("Đã tìm thấy BOSS: " + nearestBoss.cName + " tại khu " + TileMap.zoneID.ToString());
                }
                else
                {
                    lastDoBossTime = now;
                    // Zones 0..14 are cycled. If the next target is the current zone, the one
                    // after it is taken. For example, with the counter at 3 while in zone 3, the
                    // request goes to zone 4.
                    int targetZone = doBossNextZone % 15;
                    doBossNextZone++;
                    if (targetZone == TileMap.zoneID) targetZone = (targetZone + 1) % 15;
                    try
                    {
                        Service.gI().requestChangeZone(targetZone, -1);
                    }
                    catch { }
                }
            }

            // Vượt Địa Hình (arrow key walking on client instantly)
            if (isVuotDiaHinh && !IsAnyModalOpen())
            {
                // Moves 36 px at most every 90 ms. Left wins over right and up wins over down, but
                // one horizontal and one vertical key can both apply. The position stays 24 px
                // inside the map. Open modals suspend this movement.
                if (now - lastVuotMoveTime > 90)
                {
                    int speed = 36;
                    bool moved = false;
                    if (Input.GetKey(KeyCode.LeftArrow)) { myChar.cx = Math.Max(24, myChar.cx - speed); moved = true; }
                    else if (Input.GetKey(KeyCode.RightArrow)) { myChar.cx = Math.Min(TileMap.pxw - 24, myChar.cx + speed); moved = true; }
                    if (Input.GetKey(KeyCode.UpArrow)) { myChar.cy = Math.Max(24, myChar.cy - speed); moved = true; }
                    else if (Input.GetKey(KeyCode.DownArrow)) { myChar.cy = Math.Min(TileMap.pxh - 24, myChar.cy + speed); moved = true; }
                    if (moved)
                    {
                        lastVuotMoveTime = now;
                        try { Service.gI().charMove(); } catch { }
                    }
                }
            }

            // Goback tọa độ
            if (PickMob.isGoBack && !myChar.isDie && (now - lastGobackTime > 3000))
            {
                // Acts only on the saved map, at most every 3 s. It first switches to the saved
                // zone, then snaps back when more than 180 px away horizontally. Vertical distance
                // alone never triggers a snap.
                if (TileMap.mapID == PickMob.mapGoback)
                {
                    if (TileMap.zoneID != PickMob.zoneGoback)
                    {
                        lastGobackTime = now;
                        try { Service.gI().requestChangeZone(PickMob.zoneGoback, -1); } catch { }
                    }
                    else if (Math.Abs(myChar.cx - PickMob.xGoback) > 180)
                    {
                        lastGobackTime = now;
                        myChar.cx = PickMob.xGoback;
                        myChar.cy = PickMob.yGoback;
                        try { Service.gI().charMove(); } catch { }
                    }
                }
            }
        }

        // --- Milestone board & treasure wheel state ---

        private static readonly List<MilestoneTab> milestoneTabs = new List<MilestoneTab>();
        /// <summary>
        /// milestoneTabs is replaced wholesale by HandleMilestoneBoard. selectedTabIndex is kept
        /// across refreshes while still in range, and milestoneScroll is the first visible row.
        /// </summary>
        private static int selectedTabIndex = 0;
        private static int milestoneScroll = 0;

        /// <summary>
        /// wheelRewards holds icon ids, drawn with SmallImage. wheelRewardMetas is index-aligned
        /// with it when the packet carries metadata: meta i describes reward i.
        /// </summary>
        private static readonly List<short> wheelRewards = new List<short>();
        private static readonly List<WheelRewardMeta> wheelRewardMetas = new List<WheelRewardMeta>();
        /// <summary>
        /// Only value 7 is labelled "ngọc" in the price banner, and only when there is no positive
        /// ticket id. Every other value is labelled "vàng".
        /// </summary>
        private static sbyte wheelPayType = 0;
        private static int wheelPrice = 1;
        private static short wheelTicketId = -1;
        private static int wheelTotalSpins = 0;
        private static readonly List<WheelMilestone> wheelMilestones = new List<WheelMilestone>();
        /// <summary>
        /// Newest first and capped at 10 by the spin handler.
        /// </summary>
        private static readonly List<short> wheelRecentResults = new List<short>();
        /// <summary>
        /// Holds the results of the latest spin only. When non-empty, it is drawn and hit-tested
        /// instead of wheelRecentResults.
        /// </summary>
        private static readonly List<short> wheelLastSpinResults = new List<short>();

        // --- Network packet helpers (-52 milestone board, -48 claim, -53 wheel, 10 spin) ---

        public static void RequestOpenMilestoneBoard()
        {
            // Sends an empty -52 command. The board appears only after a reply reaches
            // HandleMilestoneBoard, not from this call.
            try
            {
                Message msg = new Message(-52);
                Session_ME.gI().sendMessage(msg);
                msg.cleanup();
            }
            catch { }
        }

        /// <summary>
        /// The tab index is written as a signed byte and the milestone index as a short, so tab
        /// indices must stay within 0..127. Exceptions are swallowed, and a failed send is silent.
        /// </summary>
        public static void RequestClaimMilestone(int tabIndex, int milestoneIndex)
        {
            try
            {
                Message msg = new Message(-48);
                msg.writer().writeByte((sbyte)tabIndex);
                msg.writer().writeShort((short)milestoneIndex);
                Session_ME.gI().sendMessage(msg);
                msg.cleanup();
            }
            catch { }
        }

        public static void RequestOpenTreasureWheel()
        {
            try
            {
                Message msg = new Message(-53);
                Session_ME.gI().sendMessage(msg);
                msg.cleanup();
            }
            catch { }
        }

        /// <summary>
        /// The count is written as a signed byte. The wheel buttons send only 1, 5 or 10.
        /// </summary>
        public static void RequestSpinTreasureWheel(int count)
        {
            try
            {
                Message msg = new Message(10);
                msg.writer().writeByte((sbyte)count);
                Session_ME.gI().sendMessage(msg);
                msg.cleanup();
            }
            catch { }
        }



        /// <summary>
        /// Parses tabs, then entries, then reward items, then an optional trailing block of item
        /// options. It then reopens the board, with all other modals closed. Exceptions in the main
        /// body are not caught here.
        /// </summary>
        public static void HandleMilestoneBoard(Message msg)
        {
            myReader reader = msg.reader();
            int tabCount = reader.readUnsignedByte();
            milestoneTabs.Clear();
            // A flat list of every reward in packet order, across all tabs and entries. The
            // trailing block attaches options by position in this list. For example, entry 0 with
            // 2 items and entry 1 with 1 item give indices 0,1,2, and group 2 belongs to entry 1's
            // item.
            List<RewardItem> allRewards = new List<RewardItem>();
            for (int i = 0; i < tabCount; i++)
            {
                MilestoneTab tab = new MilestoneTab();
                // Newlines become spaces so each tab label draws on a single line.
                tab.tabName = (reader.readUTF() ?? "").Replace("\n", " ");
                tab.currentPoint = reader.readInt();
                int miles = reader.readUnsignedByte();
                for (int j = 0; j < miles; j++)
                {
                    MilestoneEntry entry = new MilestoneEntry();
                    entry.milestone = reader.readInt();
                    entry.label = reader.readUTF() ?? "";
                    entry.status = reader.readByte();
                    int itemCount = reader.readUnsignedByte();
                    for (int k = 0; k < itemCount; k++)
                    {
                        RewardItem ri = new RewardItem
                        {
                            itemId = reader.readShort(),
                            quantity = reader.readInt()
                        };
                        entry.rewards.Add(ri);
                        allRewards.Add(ri);
                    }
                    tab.entries.Add(entry);
                }
                milestoneTabs.Add(tab);
            }

            // Rare option flags appended after milestone tabs.
            // Use posRead + buffer length for trailing bytes when available() reports none.
            // Layout: short magic(0x4f30); int countGroups; per group: byte k; k*(short,int)
            try
            {
                // The remaining byte count comes from available() first, then from buffer length
                // minus read position when that reports nothing. At least 2 bytes are needed to
                // read the marker short.
                int rem = 0;
                try { rem = reader.available(); } catch { }
                try
                {
                    if (rem <= 0 && reader.buffer != null)
                        rem = reader.buffer.Length - reader.posRead;
                }
                catch { }
                if (rem >= 2)
                {
                    short magic = reader.readShort();
                    if (magic == 0x4f30)
                    {
                        int declaredTotalRare = reader.readInt();
                        int attachedOptions = 0;
                        // Groups past the end of the flat list are still read, so the reader stays
                        // aligned, but their options are dropped and not counted.
                        for (int g = 0; g < declaredTotalRare; g++)
                        {
                            int perGroup = reader.readUnsignedByte();
                            for (int p = 0; p < perGroup; p++)
                            {
                                short optId = reader.readShort();
                                int optParam = reader.readInt();
                                if (g < allRewards.Count)
                                {
                                    allRewards[g].options.Add((optId, optParam));
                                    attachedOptions++;
                                }
                            }
                        }
                        Plugin.Logger?.LogInfo($"[LordeTec] HandleMilestoneBoard OK: tabs={milestoneTabs.Count} flat={allRewards.Count} opts={attachedOptions}");
                    }
                    else
                    {
                        Plugin.Logger?.LogWarning($"[LordeTec] HandleMilestoneBoard unexpected trailing magic=0x{magic:X4} rem={rem} flat={allRewards.Count}");
                    }
                }
                else
                {
                    Plugin.Logger?.LogWarning($"[LordeTec] HandleMilestoneBoard no trailing options block (rem={rem}, flat={allRewards.Count})");
                }
            }
            catch (Exception ex)
            {
                // A failure in the trailing block keeps any options already attached and still
                // opens the board below.
                Plugin.Logger?.LogWarning($"[LordeTec] HandleMilestoneBoard trailing options parse warning: {ex.Message}");
            }
            // An out-of-range tab index falls back to 0 after a refresh with fewer tabs. Scroll
            // always returns to the top.
            if (selectedTabIndex >= milestoneTabs.Count)
                selectedTabIndex = 0;
            milestoneScroll = 0;
            // Other modals are closed first, so the board shows even if another modal was open.
            CloseAllModals();
            showMilestoneBoard = true;
        }

        /// <summary>
        /// Command 0 rebuilds the whole wheel and opens it. Command 1 appends spin results to the
        /// open wheel. Any other command byte is ignored, and the rest of the message is left
        /// unread.
        /// </summary>
        public static void HandleTreasureWheel(Message msg)
        {
            myReader reader = msg.reader();
            sbyte cmd = reader.readByte();
            if (cmd == 0)
            {
                // Board open
                wheelRewards.Clear();
                wheelRewardMetas.Clear();
                // The reward count is an unsigned byte, so at most 255 icons. The modal draws only
                // the first 30.
                int items = reader.readUnsignedByte();
                for (int i = 0; i < items; i++)
                {
                    wheelRewards.Add(reader.readShort());
                }
                wheelPayType = reader.readByte();
                wheelPrice = reader.readInt();
                wheelTicketId = reader.readShort();
                wheelTotalSpins = reader.readInt();

                wheelMilestones.Clear();
                int miles = reader.readUnsignedByte();
                for (int i = 0; i < miles; i++)
                {
                    WheelMilestone wm = new WheelMilestone();
                    wm.target = reader.readInt();
                    int rewardsCount = reader.readUnsignedByte();
                    for (int j = 0; j < rewardsCount; j++)
                    {
                        wm.iconIds.Add(reader.readShort());
                        wm.quantities.Add(reader.readInt());
                    }
                    wheelMilestones.Add(wm);
                }

                wheelRecentResults.Clear();
                int recents = reader.readUnsignedByte();
                for (int i = 0; i < recents; i++)
                {
                    wheelRecentResults.Add(reader.readShort());
                }

                // Rare meta after recent results: 0x4f30, countItems, for each: short item, int qty, byte nOptions, then option pairs.
                try
                {
                    int rem = 0;
                    try { rem = reader.available(); } catch { }
                    try
                    {
                        if (rem <= 0 && reader.buffer != null)
                            rem = reader.buffer.Length - reader.posRead;
                    }
                    catch { }
                    if (rem >= 2)
                    {
                        short magic = reader.readShort();
                        if (magic == 0x4f30)
                        {
                            // Here the metadata count is one unsigned byte, unlike the int group
                            // count in the milestone block. Each entry's position lines it up with
                            // the wheelRewards entry at the same index.
                            int declaredRareItems = reader.readUnsignedByte();
                            for (int i = 0; i < declaredRareItems; i++)
                            {
                                WheelRewardMeta meta = new WheelRewardMeta();
                                meta.itemId = reader.readShort();
                                meta.quantity = reader.readInt();
                                int optCount = reader.readUnsignedByte();
                                for (int j = 0; j < optCount; j++)
                                {
                                    // The option id is read as a short and widened to int to fit
                                    // the shared tuple type used by OpenItemPreview.
                                    int optId = reader.readShort();
                                    int optParam = reader.readInt();
                                    meta.options.Add((optId, optParam));
                                }
                                wheelRewardMetas.Add(meta);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Logger?.LogWarning($"[LordeTec] HandleTreasureWheel trailing options parse warning: {ex.Message}");
                }


                // Metadata parse errors are logged, but the wheel still opens with whatever was
                // read.
                CloseAllModals();
                showTreasureWheel = true;
            }
            else if (cmd == 1)
            {
                // Spin response
                wheelLastSpinResults.Clear();
                // Each result is prepended to the recent list, which is then trimmed to the 10
                // newest. For example, a 5-spin result on a full list pushes out the 5 oldest.
                int count = reader.readUnsignedByte();
                for (int i = 0; i < count; i++)
                {
                    short iconReward = reader.readShort();
                    wheelLastSpinResults.Add(iconReward);
                    wheelRecentResults.Insert(0, iconReward);
                    if (wheelRecentResults.Count > 10)
                        wheelRecentResults.RemoveAt(wheelRecentResults.Count - 1);
                }
                // The spin total is kept locally by adding the count. No modal flag changes, so
                // the wheel stays open.
                wheelTotalSpins += count;
                // Keep wheel open
            }
        }

        // --- Skin rendering & drawing helpers ---

        private static bool TryUseBagItem(params int[] templateIds)
        {
            // Template ids are tried in argument order, and within each id the first matching bag
            // slot wins. For example, TryUseBagItem(194, 193) uses a 194 item when both exist. It
            // returns true once the request is sent, whatever the server does with it.
            try
            {
                Game1.Char? myChar = Game1.Char.myCharz();
                if (myChar == null || myChar.arrItemBag == null) return false;
                var bag = myChar.arrItemBag;
                for (int t = 0; t < templateIds.Length; t++)
                {
                    int wanted = templateIds[t];
                    for (int i = 0; i < bag.Length; i++)
                    {
                        Item item = bag[i];
                        if (item != null && item.template != null && item.template.id == wanted)
                        {
                            // Native useItem(type=0 bag, index)
                            Service.gI().useItem((sbyte)0, (sbyte)1, (sbyte)i, (short)(-1));
                            return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Posts a line to the game's info feed. When that feed is missing or throws, the message
        /// is dropped.
        /// </summary>
        private static void Notify(string text)
        {
            try
            {
                GameScr.info1?.addInfo(text, 0);
            }
            catch { }
        }

        /// <summary>
        /// Draw order: intercept native reward panels, bail out during map loads or while the
        /// native panel shows, ensure textures, draw boss lines, mod button and top bar, then one
        /// modal and the preview.
        /// </summary>
        public static void Paint(mGraphics g)
        {
            if (g == null) return;

            // Replace the native reward/wheel panels with the custom modals.
            try
            {
                // The native PhucLoi and TamBao panels are hidden on sight and replaced by server
                // requests. The custom modals appear when their replies arrive.
                if (Game1.BagVip.PhucLoi.instance != null && Game1.BagVip.PhucLoi.instance.isShow)
                {
                    Game1.BagVip.PhucLoi.instance.isShow = false;
                    RequestOpenMilestoneBoard();
                }
                if (Game1.BagVip.TamBao.instance != null && Game1.BagVip.TamBao.instance.isShow)
                {
                    Game1.BagVip.TamBao.instance.isShow = false;
                    RequestOpenTreasureWheel();
                }
            }
            catch { }

            // Safe Loading Skip
            if (Game1.Char.ischangingMap || Game1.Char.isLoadingMap)
            {
                // All modals are closed during map changes and nothing is drawn, so a modal does
                // not survive a map load.
                CloseAllModals();
                return;
            }

            // Hide when native Panel is open
            if (GameCanvas.panel != null && GameCanvas.panel.isShow)
            {
                // The HUD draws nothing while the native panel is open. UpdateTouch also yields
                // input in that case, so the two stay consistent.
                return;
            }

            // Textures load lazily on the first painted frame, after the early returns above.
            EnsureTexturesLoaded();

            // Draw Line to Boss (Kẻ đường tới Boss) world path drawing
            if (isLineToBoss)
            {
                try
                {
                    Game1.Char? myChar = Game1.Char.myCharz();
                    MyVector vCharInMap = GameScr.vCharInMap;
                    if (myChar != null && vCharInMap != null)
                    {
                        // World coordinates become screen coordinates by subtracting the camera
                        // offset. Both ends are raised 20 px to aim at the body rather than the
                        // feet.
                        GameScr.resetTranslate(g);
                        int camX = GameScr.cmx;
                        int camY = GameScr.cmy;
                        for (int i = 0; i < vCharInMap.size(); i++)
                        {
                            Game1.Char? c = vCharInMap.elementAt(i)?.TryCast<Game1.Char>();
                            if (c != null && !c.isDie && c.cHP > 0 && IsBossChar(c))
                            {
                                g.setColor(0xFF2222); // Red line
                                g.drawLine(myChar.cx - camX, myChar.cy - 20 - camY, c.cx - camX, c.cy - 20 - camY);
                            }
                        }
                    }
                }
                catch { }
            }

            // Top bar via mGraphics HUD coords
            try { GameScr.resetTranslate(g); } catch { }
            // Mod button right after the game's left panel; a tap opens the mod hub. Drawn whether or
            // not the bar is collapsed.
            int modBtnX = GetModBtnX();
            // The mod button is a 26x26 square at y=4. UpdateTouch tests the same rectangle to
            // open the mod hub.
            if (imgModFuc50 != null) DrawImg(g, imgModFuc50, modBtnX, 4, 26, 26);
            else
            {
                DrawPill(g, modBtnX, 7, 26, 18, 0x1E2A45, 0xE6B84C);
                mFont.tahoma_7b_white.drawString(g, "MOD", modBtnX + 13, 10, mFont.CENTER);
            }
            PaintTopBar(g);

            // Modals
            if (showDonateModal) PaintDonateModal(g);
            else if (showMilestoneBoard) PaintMilestoneModal(g);
            else if (showTreasureWheel) PaintWheelModal(g);
            else if (showZoneModal) PaintZoneModal(g);
            else if (showModHub) PaintModHubModal(g);
            else if (showAutoMenu) PaintAutoModal(g);
            else if (showBossMenu) PaintBossModal(g);
            else if (showGridBag) PaintGridBagModal(g);
            else if (showSpecialMenu) PaintSpecialModal(g);
            else if (showOptimizeMenu) PaintOptimizeModal(g);
            else if (showChatCommands) PaintChatCommandsModal(g);

            // The preview popup is drawn last, so it sits above the milestone board or the wheel,
            // the only modals that open it.
            if (showItemPreview && (showMilestoneBoard || showTreasureWheel))
            {
                PaintItemPreviewPopup(g);
            }
        }

        /// <summary>
        /// The default width of 140 applies when the panel image is missing, which puts the button
        /// at x=152.
        /// </summary>
        private static int GetModBtnX()
        {
            // Anchor right after the game's left panel image
            return (GameScr.imgPanel != null ? GameScr.imgPanel.getWidth() : 140) + 12;
        }

        /// <summary>
        /// A 1 px near-black frame around an orange fill, with the glyph drawn 2 px from the top.
        /// </summary>
        private static void DrawOrangeArrow(mGraphics g, int x, int y, bool pointRight)
        {
            // Orange 12x16 collapse/expand button with a ">" or "<" glyph
            int w = 12;
            int h = 16;

            g.setColor(0x141414);
            g.fillRect(x, y, w, h);
            g.setColor(0xFF7A18);
            g.fillRect(x + 1, y + 1, w - 2, h - 2);
            mFont.tahoma_7b_white.drawString(g, pointRight ? ">" : "<", x + w / 2, y + 2, mFont.CENTER);
        }

        /// <summary>
        /// Icons are laid out right to left from GetTopBarRight. UpdateTouch repeats the same
        /// arithmetic, so spacing changes here must be made there as well.
        /// </summary>
        private static void PaintTopBar(mGraphics g)
        {
            int rx = GetTopBarRight();
            int y = 4;

            if (topBarCollapsed)
            {
                // Single expand arrow
                DrawOrangeArrow(g, rx - 13, y + 4, false);
                return;
            }

            // Tab system: 0 = quick actions, 1 = functions
            if (activeTopTab == 0)
            {
                // STATE 0: Quick functions (Donate, Vòng Quay, Phúc Lợi, Tab2)
                int iconSize = 26;
                int gap = 4;
                int x = rx;

                // Draw icons right-to-left
                Image[] list0 = new Image[] { imgDonate, imgVongQuay, imgPhucLoi, imgTab2 };
                // The first array entry is the rightmost icon. With the bar's right edge at 598,
                // Donate sits at 572, V.Quay at 542, P.Lợi at 512 and Tab2 at 482, and the arrow
                // at 466. A missing image becomes a labelled pill.
                string[] lbl0 = new string[] { "Donate", "V.Quay", "P.Lợi", "Tab2" };

                for (int i = 0; i < 4; i++)
                {
                    x -= iconSize;
                    if (list0[i] != null)
                        DrawImg(g, list0[i], x, y, iconSize, iconSize);
                    else
                    {
                        DrawPill(g, x, y + 3, iconSize, 18, 0x1E2A45, 0xE6B84C);
                        mFont.tahoma_7b_white.drawString(g, lbl0[i], x + iconSize / 2, y + 6, mFont.CENTER);
                    }
                    x -= gap;
                }

                // Collapse arrow
                DrawOrangeArrow(g, x - 12, y + 5, true);
            }
            else
            {
                // STATE 1: Functions buttons
                int iconSize = 19;
                int gap = 2;
                int iconY = y + 3;
                int x = rx;

                Image[] list1 = new Image[] { imgTanSat, imgNextMap, imgMidMap, imgPreMap, imgZone, imgPorata, imgCapsule };

                // TanSat is the rightmost of the seven 19 px icons. It gets a gold outline while
                // PickMob.tanSat is on.
                for (int i = 0; i < 7; i++)
                {
                    x -= iconSize;

                    if (i == 0 && Game1.Mod.XMAP.PickMob.tanSat)
                    {
                        g.setColor(0xFFD700);
                        g.drawRect(x - 1, iconY - 1, iconSize + 2, iconSize + 2);
                    }

                    // A missing image leaves an empty gap, but the tap box in UpdateTouch still
                    // exists there.
                    if (list1[i] != null) DrawImg(g, list1[i], x, iconY, iconSize, iconSize);
                    x -= gap;
                }

                // Back-to-tab-0 icon
                int tabIconSize = 21;
                // The back icon sits one pixel left of the last gap, 21 px wide. The arrow follows
                // 3 px further left.
                x = x - tabIconSize - 1;

                if (imgTab1 != null)
                    DrawImg(g, imgTab1, x, y + 2, tabIconSize, tabIconSize);
                else
                {
                    DrawPill(g, x, y + 3, tabIconSize, 17, 0x8F4B12, 0xFFE28A);
                    mFont.tahoma_7b_white.drawString(g, "T1", x + tabIconSize / 2, y + 6, mFont.CENTER);
                }

                x -= 3;
                DrawOrangeArrow(g, x - 12, y + 4, true);
            }
        }

        private static void PaintModHubModal(mGraphics g)
        {
            // The hub is capped at 236x162 and pushed 12 px below centre to clear the top bar. The
            // same numbers are repeated in UpdateTouch.
            int w = Math.Min(GameCanvas.w - 24, 236);
            int h = Math.Min(GameCanvas.h - 36, 162);
            int x = (GameCanvas.w - w) / 2;
            int y = (GameCanvas.h - h) / 2 + 12;

            g.setColor(0x000000, 0.55f);
            g.fillRect(0, 0, GameCanvas.w, GameCanvas.h);
            // Dark backdrop
            if (imgBgShowIcon != null)
                DrawImg(g, imgBgShowIcon, x, y, w, h);
            else
            {
                g.setColor(0x161214);
                g.fillRect(x, y, w, h);
                g.setColor(0xD89B35);
                g.drawRect(x, y, w, h);
            }

            g.setColor(0x000000, 0.44f);
            g.fillRect(x + 8, y + 22, w - 16, h - 30);

            mFont.tahoma_7b_yellow.drawString(g, "CHỨC NĂNG MOD", x + w / 2, y + 6, mFont.CENTER, mFont.tahoma_7_grey);

            // Close X header icon
            int closeSize = 18;
            int closeX = x + w - closeSize - 5;
            int closeY = y + 4;
            if (imgX != null) DrawImg(g, imgX, closeX, closeY, closeSize, closeSize);
            else
            {
                g.setColor(0xCC2222);
                g.fillRect(closeX, closeY, closeSize, closeSize);
                mFont.tahoma_7b_white.drawString(g, "X", closeX + 9, closeY + 3, mFont.CENTER);
            }

            Image[] hubIcons = new Image[] { imgMenuAuto, imgCheckBoss, imgTuiDo, imgModSpecial, imgGopY, imgCmdChat };
            string[] hubLabels = new string[] { "Menu Auto", "Săn BOSS", "Túi Lưới", "Đặc Biệt", "Tối Ưu/Ẩn", "Lệnh Chat" };

            int cols = 3;
            // Six cells in three columns. For example, with w=236 each cell is 70 px wide, and the
            // rows start at y+28 and y+90.
            int cellW = (w - 24) / cols;
            int cellH = 56;
            int startX = x + 12;
            int startY = y + 28;

            for (int i = 0; i < 6; i++)
            {
                int row = i / cols;
                int col = i % cols;
                int cx = startX + col * cellW;
                int cy = startY + row * (cellH + 6);

                g.setColor(0x101824, 0.72f);
                g.fillRect(cx + 3, cy, cellW - 6, cellH);
                g.setColor(0xD49B38);
                g.drawRect(cx + 3, cy, cellW - 6, cellH);

                int iSize = 28;
                int ix = cx + (cellW - iSize) / 2;
                int iy = cy + 6;
                if (hubIcons[i] != null) DrawImg(g, hubIcons[i], ix, iy, iSize, iSize);

                mFont.tahoma_7b_white.drawString(g, hubLabels[i], cx + cellW / 2, cy + cellH - 17, mFont.CENTER, mFont.tahoma_7_grey);
            }
        }

        private static void PaintAutoModal(mGraphics g)
        {
            // The labels' order is the index HandleAutoAction receives. UpdateTouch assumes 8
            // entries for this menu.
            ModFunc modFunc = ModFunc.GI();
            string[] items = new string[]
            {
                "Tự Đánh: " + ((modFunc != null && modFunc.autoAttack) ? "BẬT" : "TẮT"),
                "Tàn Sát: " + (PickMob.tanSat ? "BẬT" : "TẮT"),
                "Goback Tọa Độ: " + (PickMob.isGoBack ? "BẬT" : "TẮT"),
                "Tự Hồi Sinh: " + (isAutoRevive ? "BẬT" : "TẮT"),
                "Auto Đậu <10% HP: " + (isAutoPeanHp10 ? "BẬT" : "TẮT"),
                "Auto Đậu <10% KI: " + (isAutoPeanKi10 ? "BẬT" : "TẮT"),
                "Mở Xmap Nhanh",
                "Đổi Khu Nhanh"
            };
            PaintToggleGridModal(g, "CHỨC NĂNG AUTO", items);
        }

        private static void PaintBossModal(mGraphics g)
        {
            // Six entries, matching the indices in HandleBossAction and the count of 6 assumed by
            // UpdateTouch.
            string[] items = new string[]
            {
                "Kẻ Đường BOSS: " + (isLineToBoss ? "BẬT" : "TẮT"),
                "Focus BOSS: " + (isFocusBoss ? "BẬT" : "TẮT"),
                "Auto Né BOSS: " + (isAutoDodgeBoss ? "BẬT" : "TẮT"),
                "Tự Động Dò BOSS: " + (isAutoDoBoss ? "BẬT" : "TẮT"),
                "Danh Sách BOSS",
                "Đổi Khu Nhanh"
            };
            PaintToggleGridModal(g, "HỖ TRỢ SĂN BOSS", items);
        }

        private static void PaintSpecialModal(mGraphics g)
        {
            // Six entries, matching the indices in HandleSpecialAction. Entries without a state
            // suffix draw as inactive buttons.
            string[] items = new string[]
            {
                "Mở Xmap Nhanh",
                "Vượt Địa Hình: " + (isVuotDiaHinh ? "BẬT" : "TẮT"),
                "Auto Bán Vàng",
                "Auto Pha Lê Hóa",
                "Dùng Bông Tai",
                "Quản Lý Acc"
            };
            PaintToggleGridModal(g, "CHỨC NĂNG ĐẶC BIỆT", items);
        }

        private static void PaintOptimizeModal(mGraphics g)
        {
            // Eight entries, matching HandleOptimizeAction. The FPS and speed labels never end in
            // "BẬT", so they always draw in the inactive colour.
            string[] items = new string[]
            {
                "Max FPS: " + targetFps.ToString(),
                "Tốc Độ: " + gameSpeed.ToString("0.0") + "x",
                "Ẩn Người: " + (ModFunc.AnPlayer ? "BẬT" : "TẮT"),
                "Ẩn Hào Quang: " + (ModFunc.HidePowerAura ? "BẬT" : "TẮT"),
                "Giảm Dung Lượng: " + (ModFunc.GiamDungLuong ? "BẬT" : "TẮT"),
                "Logo Game: " + (ModFunc.isLogo ? "BẬT" : "TẮT"),
                "Hiện ID: " + (ModFunc.isShowID ? "BẬT" : "TẮT"),
                "Tắt H.Ứng Túi: " + (isDisableBagEffect ? "BẬT" : "TẮT")
            };
            PaintToggleGridModal(g, "TỐI ƯU / ẨN ĐỒ HỌA", items);
        }

        private static void PaintChatCommandsModal(mGraphics g)
        {
            ModFunc modFunc = ModFunc.GI();
            // Eight entries, matching HandleChatCommandAction. The bracketed codes are only labels
            // here; the taps call the handler by index.
            string[] commands = new string[]
            {
                "[ak] Tự Đánh: " + ((modFunc != null && modFunc.autoAttack) ? "BẬT" : "TẮT"),
                "[ts] Tàn Sát: " + (PickMob.tanSat ? "BẬT" : "TẮT"),
                "[gb] Goback: " + (PickMob.isGoBack ? "BẬT" : "TẮT"),
                "[hs] Hồi Sinh: " + (isAutoRevive ? "BẬT" : "TẮT"),
                "[boss] Dò BOSS: " + (isAutoDoBoss ? "BẬT" : "TẮT"),
                "[kb] Kẻ Đường: " + (isLineToBoss ? "BẬT" : "TẮT"),
                "[vdh] Vượt Đ.Hình: " + (isVuotDiaHinh ? "BẬT" : "TẮT"),
                "[an] Ẩn Người: " + (ModFunc.AnPlayer ? "BẬT" : "TẮT")
            };
            PaintToggleGridModal(g, "LỆNH CHAT & BẬT NHANH MOD", commands);
        }

        private static void PaintGridBagModal(mGraphics g)
        {
            // Draws nothing when there is no local character, but UpdateTouch still consumes taps
            // while the flag is set.
            Game1.Char? myChar = Game1.Char.myCharz();
            if (myChar == null) return;

            int w = Math.Min(GameCanvas.w - 16, 356);
            int h = Math.Min(GameCanvas.h - 14, 224);
            int x = (GameCanvas.w - w) / 2;
            int y = (GameCanvas.h - h) / 2;

            g.setColor(0x000000, 0.62f);
            g.fillRect(0, 0, GameCanvas.w, GameCanvas.h);

            g.setColor(0x0D1626);
            g.fillRect(x, y, w, h);
            g.setColor(0x4EE8FF);
            g.drawRect(x, y, w, h);

            // Top Tabs
            g.setColor(0x152540);
            g.fillRect(x + 1, y + 1, w - 2, 22);

            DrawPill(g, x + 6, y + 3, 68, 17, bagTab == 0 ? 0x1D5C8A : 0x1A2638, bagTab == 0 ? 0x6CF2FF : 0x4E6480);
            mFont.tahoma_7b_white.drawString(g, "Hành Trang", x + 40, y + 6, mFont.CENTER);

            DrawPill(g, x + 78, y + 3, 62, 17, bagTab == 1 ? 0x1D5C8A : 0x1A2638, bagTab == 1 ? 0x6CF2FF : 0x4E6480);
            mFont.tahoma_7b_white.drawString(g, "Đang Mặc", x + 109, y + 6, mFont.CENTER);

            DrawPill(g, x + 146, y + 3, 52, 17, 0x523914, 0xE8B44C);
            mFont.tahoma_7b_yellow.drawString(g, "Túi Cũ", x + 172, y + 6, mFont.CENTER);

            int closeSize = 18;
            int closeX = x + w - closeSize - 4;
            int closeY = y + 3;
            if (imgX != null) DrawImg(g, imgX, closeX, closeY, closeSize, closeSize);
            else
            {
                DrawPill(g, closeX, closeY, closeSize, closeSize, 0xCC2222, 0xFFAAAA);
                mFont.tahoma_7b_white.drawString(g, "X", closeX + 9, closeY + 3, mFont.CENTER);
            }

            // Tab 0 lists the bag and tab 1 the equipped items. A null array is treated as zero
            // items.
            Il2CppReferenceArray<Item>? source = bagTab == 0 ? myChar.arrItemBag : myChar.arrItemBody;
            int totalItems = source != null ? source.Length : 0;

            int cols = 5;
            int rows = 4;
            int slotCount = 20;
            // Twenty slots per page, with at least one page. For example, 45 items give 3 pages.
            // The page is clamped only here, so UpdateTouch relies on a prior paint.
            int pages = Math.Max(1, (totalItems + slotCount - 1) / slotCount);
            if (bagPage >= pages) bagPage = pages - 1;
            if (bagPage < 0) bagPage = 0;

            // Left inventory grid matrix
            int gridX = x + 8;
            int gridY = y + 28;
            int slotSize = 35;
            int gap = 3;

            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    // Slot indices are absolute. Slots beyond the array, or holding null, draw as
                    // empty frames.
                    int index = bagPage * slotCount + r * cols + c;
                    int sx = gridX + c * (slotSize + gap);
                    int sy = gridY + r * (slotSize + gap);

                    bool selected = index == bagSelected;
                    DrawPill(g, sx, sy, slotSize, slotSize, 0x162942, selected ? 0xFFE033 : 0x4EE8FF);

                    Item icon = (source != null && index < totalItems) ? source[index] : null;
                    if (icon != null && icon.template != null)
                    {
                        SmallImage.drawSmallImage(g, icon.template.iconID, sx + slotSize / 2, sy + slotSize / 2, 0, mGraphics.VCENTER | mGraphics.HCENTER);
                        if (icon.quantity > 1)
                        {
                            mFont.tahoma_7_yellow.drawString(g, icon.quantity.ToString(), sx + slotSize - 2, sy + slotSize - 11, mFont.RIGHT);
                        }
                    }
                }
            }

            int pageY = gridY + rows * (slotSize + gap) + 3;
            DrawPill(g, gridX, pageY, 34, 16, 0x1A2E4C, 0x6CF2FF);
            mFont.tahoma_7b_white.drawString(g, "<", gridX + 17, pageY + 2, mFont.CENTER);

            mFont.tahoma_7b_yellow.drawString(g, "Trang " + (bagPage + 1) + "/" + pages, gridX + 94, pageY + 3, mFont.CENTER);

            DrawPill(g, gridX + 153, pageY, 34, 16, 0x1A2E4C, 0x6CF2FF);
            mFont.tahoma_7b_white.drawString(g, ">", gridX + 170, pageY + 2, mFont.CENTER);

            // Right details panel
            int sideX = gridX + cols * (slotSize + gap) + 6;
            int sideW = x + w - sideX - 8;
            int sideH = h - 36;
            int sideY = gridY;

            DrawPill(g, sideX, sideY, sideW, sideH, 0x111E33, 0x3B729E);

            mFont.tahoma_7_yellow.drawString(g, "Vàng: " + myChar.xu, sideX + 5, sideY + 4, mFont.LEFT);
            mFont.tahoma_7_green2.drawString(g, "Ngọc: " + myChar.luong + " | HN: " + myChar.luongKhoa, sideX + 5, sideY + 14, mFont.LEFT);

            // The details panel follows bagSelected even when it lies on another page. An
            // out-of-range or empty selection shows the prompt instead.
            Item selectedItem = (source != null && bagSelected >= 0 && bagSelected < totalItems) ? source[bagSelected] : null;
            if (selectedItem != null && selectedItem.template != null)
            {
                string itemName = selectedItem.template.name + " [" + selectedItem.template.id + "]";
                // Names longer than 22 characters, including the id suffix, are cut and end with
                // "..".
                if (itemName.Length > 22) itemName = itemName.Substring(0, 22) + "..";
                mFont.tahoma_7b_yellow.drawString(g, itemName, sideX + 5, sideY + 28, mFont.LEFT);

                // Item stats
                int statsY = sideY + 42;
                if (selectedItem.itemOption != null)
                {
                    int count = 0;
                    // Shows at most 8 option lines, 11 px apart. Options with no template or empty
                    // text are skipped without using up a line.
                    for (int i = 0; i < selectedItem.itemOption.Length && count < 8; i++)
                    {
                        ItemOption opt = selectedItem.itemOption[i];
                        if (opt != null && opt.optionTemplate != null)
                        {
                            string s = opt.getOptionString();
                            if (!string.IsNullOrEmpty(s))
                            {
                                if (s.Length > 24) s = s.Substring(0, 24) + "..";
                                mFont.tahoma_7_white.drawString(g, "- " + s, sideX + 5, statsY, mFont.LEFT);
                                statsY += 11;
                                count++;
                            }
                        }
                    }
                }

                // Equip & Discard buttons
                int btnY = sideY + sideH - 22;
                int btnW = (sideW - 10) / 2;

                DrawPill(g, sideX + 4, btnY, btnW, 18, 0x1E7B3A, 0x7CFF9C);
                // On the bag tab the green button reads "Dùng" (use); on the body tab it reads
                // "Tháo" (remove).
                mFont.tahoma_7b_white.drawString(g, bagTab == 0 ? "Dùng" : "Tháo", sideX + 4 + btnW / 2, btnY + 4, mFont.CENTER);

                DrawPill(g, sideX + 4 + btnW + 2, btnY, btnW, 18, 0x8F2323, 0xFF8888);
                mFont.tahoma_7b_white.drawString(g, "Vứt", sideX + 4 + btnW + 2 + btnW / 2, btnY + 4, mFont.CENTER);
            }
            else
            {
                mFont.tahoma_7_white.drawString(g, "Chọn 1 ô vật phẩm", sideX + sideW / 2, sideY + 66, mFont.CENTER);
            }
        }

        /// <summary>
        /// Two columns of buttons. A button counts as on when its label ends with "BẬT", so labels
        /// without a state suffix draw as off. For example, 8 items give 4 rows and a height of
        /// 38+4×32 = 166.
        /// </summary>
        private static void PaintToggleGridModal(mGraphics g, string title, string[] items)
        {
            int cols = 2;
            int rows = (items.Length + cols - 1) / cols;
            int btnH = 26;

            int w = Math.Min(GameCanvas.w - 20, 276);
            int h = Math.Min(GameCanvas.h - 24, 38 + rows * (btnH + 6));
            int x = (GameCanvas.w - w) / 2;
            int y = (GameCanvas.h - h) / 2 + 8;

            g.setColor(0x000000, 0.58f);
            g.fillRect(0, 0, GameCanvas.w, GameCanvas.h);

            DrawPanelBox(g, x, y, w, h, title);

            // Close button X in header panel
            int closeSize = 18;
            int closeX = x + w - closeSize - 4;
            int closeY = y + 3;
            if (imgX != null) DrawImg(g, imgX, closeX, closeY, closeSize, closeSize);
            else
            {
                DrawPill(g, closeX, closeY, closeSize, closeSize, 0xAA2222, 0xFFAAAA);
                mFont.tahoma_7b_white.drawString(g, "X", closeX + 9, closeY + 3, mFont.CENTER);
            }

            int colW = (w - 20) / cols;
            int startX = x + 10;
            int startY = y + 26;

            for (int i = 0; i < items.Length; i++)
            {
                int row = i / cols;
                int col = i % cols;
                int bx = startX + col * colW;
                int by = startY + row * (btnH + 6);

                bool on = items[i].EndsWith("BẬT");
                // Toggle button colored by state
                DrawPill(g, bx + 2, by, colW - 4, btnH, on ? 0x174B2D : 0x162033, on ? 0x55FF88 : 0xC99B3B);
                mFont.tahoma_7b_white.drawString(g, items[i], bx + colW / 2, by + 7, mFont.CENTER);
            }
        }

        /// <summary>
        /// Maps an icon id to the first item template using it, scanning template ids 0..2199 once
        /// and caching the result. Returns -1 for non-positive icons, icons not found, or templates
        /// without names. Templates that throw are skipped.
        /// </summary>
        private static short FindItemIdByIcon(short iconId)
        {
            if (iconId <= 0) return -1;
            try
            {
                if (iconToItemIdCache == null)
                {
                    iconToItemIdCache = new Dictionary<short, short>();
                    for (short j = 0; j < 2200; j++)
                    {
                        try
                        {
                            ItemTemplate t = ItemTemplates.get(j);
                            if (t != null && t.iconID > 0 && !string.IsNullOrEmpty(t.name))
                            {
                                if (!iconToItemIdCache.ContainsKey(t.iconID))
                                    iconToItemIdCache[t.iconID] = j;
                            }
                        }
                        catch { }
                    }
                }
                if (iconToItemIdCache.TryGetValue(iconId, out short foundId))
                    return foundId;
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Tapping the same item again within 6 px of the previous anchor closes the popup instead
        /// of reopening it. A negative item id is ignored.
        /// </summary>
        private static void OpenItemPreview(short itemId, int qty, int anchorX, int anchorY, List<(int optId, int param)>? options = null)
        {
            if (itemId < 0) return;
            // Same-slot toggle so second tap closes popup
            if (showItemPreview && previewItemId == itemId && Math.Abs(previewAnchorX - anchorX) < 6 && Math.Abs(previewAnchorY - anchorY) < 6)
            {
                showItemPreview = false;
                return;
            }

            previewItemId = itemId;
            previewItemQty = Math.Max(1, qty);
            previewAnchorX = anchorX;
            previewAnchorY = anchorY;
            previewItemOptions = options;
            showItemPreview = true;
        }

        // Option text via ItemOption.getOptionString(), falling back to the
        // option templates. Never throws back into painting/input.
        private static string FormatItemOption(int optId, int param)
        {
            // The game's own option text is tried first. After that comes the option template
            // name, with "#" or "$" replaced by the value (for example "+#%" with param 10 gives
            // "+10%"), then a generic "Chỉ số #id: +param" line.
            try
            {
                ItemOption op = new ItemOption(optId, param);
                string s = op.getOptionString();
                if (!string.IsNullOrEmpty(s)) return s;
            }
            catch { }

            try
            {
                Il2CppReferenceArray<ItemOptionTemplate>? tpls = GameScr.gI()?.iOptionTemplates;
                if (tpls != null)
                {
                    ItemOptionTemplate tpl = null;
                    // The template array is indexed directly when the slot's id matches. Otherwise
                    // it is searched linearly, so gaps in the array are handled.
                    if (optId >= 0 && optId < tpls.Length && tpls[optId] != null && tpls[optId].id == optId)
                        tpl = tpls[optId];
                    else
                    {
                        for (int k = 0; k < tpls.Length; k++)
                        {
                            ItemOptionTemplate t = tpls[k];
                            if (t != null && t.id == optId)
                            {
                                tpl = t;
                                break;
                            }
                        }
                    }

                    if (tpl != null && !string.IsNullOrEmpty(tpl.name))
                    {
                        string s = tpl.name;
                        if (s.Contains("#")) return s.Replace("#", param.ToString());
                        if (s.Contains("$")) return s.Replace("$", param.ToString());
                        return s;
                    }
                }
            }
            catch { }

            return "Chỉ số #" + optId + ": +" + param;
        }

        private static bool IsWarningOption(int optId)
        {
            // Options drawn in red
            return optId == 30 || optId == 93 || optId == 73 || optId == 21 || optId == 86 || optId == 87;
        }

        private static string GetGenderLabel(sbyte gender)
        {
            // Values 0..2 map to a planet name. Value 3 and every other value read as all planets.
            switch (gender)
            {
                case 2: return "Xayda";
                case 1: return "Namec";
                case 0: return "Trái Đất";
                case 3: return "Mọi hành tinh";
                default: return "Mọi hành tinh";
            }
        }

        /// <summary>
        /// Sizes the popup from the wrapped name, optional requirement line, stat rows and
        /// description, so that it fits the canvas height. Stats that do not fit collapse into a
        /// "... +N" line.
        /// </summary>
        private static void PaintItemPreviewPopup(mGraphics g)
        {
            if (!showItemPreview || previewItemId < 0) return;

            ItemTemplate t = null;
            try { t = ItemTemplates.get(previewItemId); } catch { }
            string rawName = (t != null && !string.IsNullOrEmpty(t.name)) ? t.name : "Vật phẩm #" + previewItemId;
            string rawArea = (t != null && !string.IsNullOrEmpty(t.description)) ? t.description : "Vật phẩm phần thưởng sự kiện.";

            int popupW = Math.Min(GameCanvas.w - 16, 236);
            int contentW = popupW - 16;

            Il2CppStringArray? sName = null;
            Il2CppStringArray? sArea = null;
            try { sName = mFont.tahoma_7b_yellow.splitFontArray(rawName, popupW - 48); } catch { }
            try { sArea = mFont.tahoma_7_white.splitFontArray(rawArea, contentW); } catch { }

            // Only add values that the packet actually carries; no guessed placeholders.
            List<(string text, bool warning)> displayOptions = new List<(string text, bool warning)>();
            if (previewItemOptions != null && previewItemOptions.Count > 0)
            {
                foreach (var opt in previewItemOptions)
                {
                    string statStr = FormatItemOption(opt.optId, opt.param);
                    if (string.IsNullOrEmpty(statStr)) continue;
                    bool isWarn = IsWarningOption(opt.optId);

                    Il2CppStringArray? statLines = null;
                    try { statLines = mFont.tahoma_7_green2.splitFontArray(statStr, contentW - 6); } catch { }
                    if (statLines != null && statLines.Length > 0)
                    {
                        for (int k = 0; k < statLines.Length; k++)
                            displayOptions.Add(((k == 0 ? "- " : "  ") + statLines[k], isWarn));
                    }
                    else
                    {
                        displayOptions.Add(("- " + FitText(mFont.tahoma_7_green2, statStr, contentW - 6), isWarn));
                    }
                }
            }

            // The name shows at most 2 lines. The description shows 4 lines, or 2 when stats
            // exist. When splitting fails, one line is assumed for each.
            int nameLines = (sName != null) ? Math.Min(2, sName.Length) : 1;
            int areaLines = (sArea != null) ? Math.Min(displayOptions.Count > 0 ? 2 : 4, sArea.Length) : 1;
            // The requirement line appears for gender 0..2 or any positive strength requirement.
            bool hasReq = (t != null && ((t.gender >= 0 && t.gender <= 2) || (t.strRequire > 0)));

            // The top section is at least 34 px high. For example, a two-line name needs 14+22+11
            // = 47.
            int topSectionH = Math.Max(34, 14 + nameLines * 11 + 11);
            int maxPopupH = Math.Max(110, GameCanvas.h - 12);
            int baseContentH = topSectionH + (hasReq ? 13 : 0) + 6 + areaLines * 11 + 16;
            int minBottomGap = 6;
            // Example: canvas height 240 gives maxPopupH 228. With a 47 px top, a requirement line
            // and 2 description lines, the base is 47+13+6+22+16 = 104, leaving 228−104−6 = 118
            // px, which fits 10 stat rows.
            int availableStatsPx = maxPopupH - baseContentH - minBottomGap;
            int maxStatRows = Math.Max(0, availableStatsPx / 11);
            // With no options but room to spare, one row is kept for the "no extra stats" line.
            // When options overflow, one row is given up for the "... +N" line. For example, 12
            // options and 10 rows show 9 lines plus "+3".
            int statRows = displayOptions.Count > 0 ? Math.Min(displayOptions.Count, maxStatRows) : (maxStatRows > 0 ? 1 : 0);
            bool hasExtraStats = displayOptions.Count > statRows && statRows > 0;
            if (hasExtraStats) statRows = Math.Max(1, statRows - 1);

            // Continuing the example: 104 + 6 + (9+1)×11 = 220, under the 228 cap.
            int popupH = Math.Min(maxPopupH, baseContentH + (statRows > 0 ? minBottomGap + (statRows + (hasExtraStats ? 1 : 0)) * 11 : 0));

            // Anchor beside the clicked slot.
            int x = previewAnchorX + 28;
            // The popup goes 28 px right of the tapped slot, then flips to the left side if it
            // would cross the right margin, and is centred if even that goes off-screen.
            // Vertically it is pulled up to stay 6 px inside the canvas.
            if (x + popupW > GameCanvas.w - 6)
                x = previewAnchorX - popupW - 6;
            if (x < 6) x = (GameCanvas.w - popupW) / 2;

            int y = previewAnchorY - 8;
            if (y + popupH > GameCanvas.h - 6)
                y = GameCanvas.h - popupH - 6;
            if (y < 6) y = 6;

            g.setColor(0x000000, 0.35f);
            g.fillRect(x + 2, y + 2, popupW, popupH);
            g.setColor(0x101828);
            g.fillRect(x, y, popupW, popupH);
            g.setColor(0xF5C842);
            g.drawRect(x, y, popupW, popupH);
            g.setColor(0x5A3F10);
            g.drawRect(x + 1, y + 1, popupW - 2, popupH - 2);

            int iconSize = 26;
            int iconX = x + 7;
            int iconY = y + 7;
            DrawPill(g, iconX, iconY, iconSize, iconSize, 0x1E2D47, 0xE6B84C);
            if (t != null)
            {
                try { SmallImage.drawSmallImage(g, t.iconID, iconX + iconSize / 2, iconY + iconSize / 2, 0, mGraphics.VCENTER | mGraphics.HCENTER); } catch { }
            }

            int tx = iconX + iconSize + 6;
            int ty = y + 6;
            if (sName != null && sName.Length > 0)
            {
                for (int i = 0; i < nameLines; i++)
                {
                    mFont.tahoma_7b_yellow.drawString(g, sName[i], tx, ty, mFont.LEFT);
                    ty += 11;
                }
            }
            else
            {
                mFont.tahoma_7b_yellow.drawString(g, FitText(mFont.tahoma_7b_yellow, rawName, popupW - 48), tx, ty, mFont.LEFT);
                ty += 11;
            }

            mFont.tahoma_7_green2.drawString(g, "SL: x" + previewItemQty + "  |  ID: " + previewItemId, tx, ty + 1, mFont.LEFT);

            int bodyY = y + topSectionH;
            if (hasReq)
            {
                string reqStr = "";
                if (t.gender >= 0 && t.gender <= 2)
                    reqStr += "Hành tinh: " + GetGenderLabel(t.gender);
                if (t.strRequire > 0)
                    reqStr += (reqStr.Length > 0 ? " | " : "") + "YC SM: " + t.strRequire;

                mFont.tahoma_7_yellow.drawString(g, FitText(mFont.tahoma_7_yellow, reqStr, contentW), x + 8, bodyY, mFont.LEFT);
                bodyY += 13;
            }

            g.setColor(0x6E531A);
            g.fillRect(x + 8, bodyY + 1, popupW - 16, 1);
            bodyY += 6;

            if (statRows > 0)
            {
                if (displayOptions.Count > 0)
                {
                    for (int i = 0; i < statRows; i++)
                    {
                        mFont statFont = displayOptions[i].warning ? mFont.tahoma_7_red : mFont.tahoma_7_green2;
                        statFont.drawString(g, displayOptions[i].text, x + 8, bodyY, mFont.LEFT);
                        bodyY += 11;
                    }
                    if (hasExtraStats)
                    {
                        int moreCount = displayOptions.Count - statRows;
                        mFont.tahoma_7_yellow.drawString(g, "... +" + moreCount + " dòng chỉ số khác", x + 8, bodyY, mFont.LEFT);
                        bodyY += 11;
                    }
                }
                else
                {
                    mFont.tahoma_7_grey.drawString(g, "Không có chỉ số cộng thêm", x + 8, bodyY, mFont.LEFT);
                    bodyY += 11;
                }

                g.setColor(0x403110);
                g.fillRect(x + 8, bodyY + 1, popupW - 16, 1);
                bodyY += 6;
            }

            if (sArea != null && sArea.Length > 0)
            {
                for (int i = 0; i < areaLines; i++)
                {
                    mFont.tahoma_7_white.drawString(g, sArea[i], x + 8, bodyY, mFont.LEFT);
                    bodyY += 11;
                }
            }
            else
            {
                mFont.tahoma_7_white.drawString(g, FitText(mFont.tahoma_7_white, rawArea, contentW), x + 8, bodyY, mFont.LEFT);
                bodyY += 11;
            }

            mFont.tahoma_7_grey.drawString(g, "(Bấm để đóng)", x + popupW / 2, y + popupH - 12, mFont.CENTER);
        }

        /// <summary>
        /// Shared by PaintZoneModal and UpdateTouch so that painted cells and tap boxes use the
        /// same numbers.
        /// </summary>
        private static void GetZoneModalLayout(
            out int x, out int y, out int w, out int h,
            out int cols, out int rows, out int cellW, out int cellH, out int gapX, out int gapY,
            out int gridX, out int gridY)
        {
            // Enlarged modal for high-resolution monitors, perfect grid alignments, all items normal font
            w = Math.Min(GameCanvas.w - 16, 316);
            // A 4x4 grid. With a 316x206 modal, cells are (316−20−15)/4 = 70 wide and
            // (206−54−15)/4 = 34 high. Cell height never goes below 26.
            h = Math.Min(GameCanvas.h - 18, 206);
            x = (GameCanvas.w - w) / 2;
            y = (GameCanvas.h - h) / 2;

            cols = 4;
            rows = 4;
            gapX = 5;
            gapY = 5;
            gridX = x + 10;
            gridY = y + 26;

            cellW = (w - 20 - gapX * (cols - 1)) / cols;
            cellH = (h - 54 - gapY * (rows - 1)) / rows;
            if (cellH < 26) cellH = 26;
        }

        private static void PaintZoneModal(mGraphics g)
        {
            int x, y, w, h, cols, rows, cellW, cellH, gapX, gapY, gridX, gridY;
            GetZoneModalLayout(out x, out y, out w, out h, out cols, out rows, out cellW, out cellH, out gapX, out gapY, out gridX, out gridY);

            g.setColor(0, 0.58f);
            g.fillRect(0, 0, GameCanvas.w, GameCanvas.h);

            string mapName = Game1.TileMap.mapName ?? "Bản đồ";
            string header = FitText(mFont.tahoma_7b_yellow, "ĐỔI KHU - " + mapName + " (Khu " + Game1.TileMap.zoneID + ")", w - 36);
            DrawPanelBox(g, x, y, w, h, header);

            // Close X button top-right
            int closeSize = 18;
            int closeX = x + w - closeSize - 4;
            int closeY = y + 2;
            if (imgX != null) DrawImg(g, imgX, closeX, closeY, closeSize, closeSize);
            else
            {
                DrawPill(g, closeX, closeY, closeSize, closeSize, 0xAA2222, 0xFFAAAA);
                mFont.tahoma_7b_white.drawString(g, "X", closeX + 9, closeY + 3, mFont.CENTER);
            }

            global::Game1.GameScr gs = global::Game1.GameScr.gI();
            Il2CppStructArray<int>? zones = gs != null ? gs.zones : null;
            Il2CppStructArray<int>? numPlayers = gs != null ? gs.numPlayer : null;
            Il2CppStructArray<int>? maxPlayers = gs != null ? gs.maxPlayer : null;
            Il2CppStructArray<int>? pts = gs != null ? gs.pts : null;

            // GameScr.zones is empty until the server sends the list, so the modal shows a loading
            // message and no pager.
            int zoneCount = zones != null ? zones.Length : 0;
            if (zoneCount == 0)
            {
                mFont.tahoma_7b_white.drawString(g, "Đang tải danh sách khu...", x + w / 2, y + h / 2, mFont.CENTER);
                return;
            }

            int perPage = cols * rows;
            int maxPage = Math.Max(1, (zoneCount + perPage - 1) / perPage);
            if (zonePage >= maxPage) zonePage = maxPage - 1;
            if (zonePage < 0) zonePage = 0;

            int start = zonePage * perPage;
            for (int k = 0; k < perPage && start + k < zoneCount; k++)
            {
                int gi = start + k;
                // A negative zone id falls back to its array index, both for the label here and
                // for the zone requested on tap.
                int visibleZoneNumber = zones[gi];
                if (visibleZoneNumber < 0) visibleZoneNumber = gi;
                int numP = (numPlayers != null && gi < numPlayers.Length) ? numPlayers[gi] : 0;
                // Missing per-zone arrays default to 0 players, a 12-player cap and 0 points.
                int maxP = (maxPlayers != null && gi < maxPlayers.Length) ? maxPlayers[gi] : 12;
                int zonePts = (pts != null && gi < pts.Length) ? pts[gi] : 0;

                int col = k % cols;
                int row = k / cols;
                int cx = gridX + col * (cellW + gapX);
                int cy = gridY + row * (cellH + gapY);

                bool selected = visibleZoneNumber == Game1.TileMap.zoneID;
                int fill, border;
                // Colour priority: the current zone is gold. Zones with points ≥2 or at capacity
                // are red, points of 1 are amber, and the rest are green.
                if (selected) { fill = 0x5C420A; border = 0xFFE24A; }
                else if (zonePts >= 2 || (maxP > 0 && numP >= maxP)) { fill = 0x4E1616; border = 0xFF5A5A; }
                else if (zonePts == 1) { fill = 0x4A3A10; border = 0xF2B83B; }
                else { fill = 0x133824; border = 0x4CE08A; }

                DrawPill(g, cx, cy, cellW, cellH, fill, border);
                mFont nameFont = selected ? mFont.tahoma_7b_yellow : mFont.tahoma_7b_white;
                nameFont.drawString(g, "Khu " + visibleZoneNumber, cx + cellW / 2, cy + 4, mFont.CENTER);

                string capStr = selected ? numP + "/" + maxP + " *" : numP + "/" + maxP;

                mFont ptsFont = (zonePts >= 2 || (maxP > 0 && numP >= maxP)) ? mFont.tahoma_7_red : (zonePts == 1 ? mFont.tahoma_7_yellow : mFont.tahoma_7_green2);
                ptsFont.drawString(g, capStr, cx + cellW / 2, cy + cellH - 13, mFont.CENTER);
            }

            // Footer pagination
            int nav = y + h - 22;
            DrawPill(g, x + 10, nav, 52, 16, 0x1A2E4C, 0x6CF2FF);
            mFont.tahoma_7b_white.drawString(g, "< Trước", x + 36, nav + 3, mFont.CENTER);

            mFont.tahoma_7b_yellow.drawString(g, "Trang " + (zonePage + 1) + "/" + maxPage + " (" + zoneCount + " khu)", x + w / 2, nav + 3, mFont.CENTER);

            DrawPill(g, x + w - 62, nav, 52, 16, 0x1A2E4C, 0x6CF2FF);
            mFont.tahoma_7b_white.drawString(g, "Sau >", x + w - 36, nav + 3, mFont.CENTER);
        }

        // Valrolio Gold/Dark Shiny Modals
        private static void GetPhucLoiLayout(
            out int x, out int y, out int w, out int h,
            out int innerX, out int innerW,
            out int tabY, out int tabH,
            out int boxX, out int boxY, out int boxW, out int boxH,
            out int listY, out int rowH, out int rowGap, out int visibleRows)
        {
            // Keep a true Android-style 430x230 view by default. Only shrink on tiny windows.
            w = Math.Min(Game1.GameCanvas.w - 14, 430);
            // Scales the 430x230 reference layout to the actual modal. At full size the box sits
            // 12 px in and 55 px down and is 144 px high, giving 119 px for rows, so 3 rows of
            // min(36, (119−8)/3) = 36 px.
            h = Math.Min(Game1.GameCanvas.h - 14, 230);
            x = (Game1.GameCanvas.w - w) / 2;
            y = (Game1.GameCanvas.h - h) / 2;

            // Android layout ratios: frame 430x230dp, tabs at y+30dp (20dp high),
            // paper box 12dp in, starts at y+55dp, 144dp high; rows 4dp apart.
            innerX = x + 12;
            innerW = w - 24;
            tabY = y + 30;
            tabH = 20;
            boxX = x + (int)Math.Round(w * (12.0 / 430.0));
            boxY = y + (int)Math.Round(h * (55.0 / 230.0));
            boxW = w - (boxX - x) * 2;
            boxH = (int)Math.Round(h * (144.0 / 230.0));
            listY = boxY + 20;
            rowGap = 4;
            int available = Math.Max(34, boxH - 25);
            // Fewer rows on short windows. For example, a 150 px modal gives a box of
            // round(150×144/230) = 94 px and 69 px available, which is one row.
            visibleRows = available >= 108 ? 3 : available >= 72 ? 2 : 1;
            rowH = Math.Min(36, (available - rowGap * (visibleRows - 1)) / visibleRows);
        }

        /// <summary>
        /// Drops one trailing character at a time until the text plus ".." fits, keeping at least 2
        /// characters. Text that already fits is returned unchanged. A width error returns the text
        /// as is.
        /// </summary>
        private static string FitText(mFont font, string text, int maxW)
        {
            if (string.IsNullOrEmpty(text) || font == null) return text ?? "";
            try
            {
                if (font.getWidth(text) <= maxW) return text;
                string result = text;
                while (result.Length > 2 && font.getWidth(result + "..") > maxW)
                    result = result.Substring(0, result.Length - 1);
                return result + "..";
            }
            catch { return text; }
        }

        /// <summary>
        /// Draws tabs, the current point total, the visible reward rows and two paging buttons. The
        /// tab, row and item geometry is repeated in UpdateTouch's milestone branch and must match
        /// it.
        /// </summary>
        private static void PaintMilestoneModal(mGraphics g)
        {
            int x, y, w, h, innerX, innerW, tabY, tabH, boxX, boxY, boxW, boxH, listY, rowH, rowGap, visibleRows;
            GetPhucLoiLayout(out x, out y, out w, out h, out innerX, out innerW, out tabY, out tabH, out boxX, out boxY, out boxW, out boxH, out listY, out rowH, out rowGap, out visibleRows);

            g.setColor(0x000000, 0.58f);
            g.fillRect(0, 0, GameCanvas.w, GameCanvas.h);

            if (plPanelBg != null) DrawImg(g, plPanelBg, x, y, w, h);
            else if (imgKhungPhucLoi != null) DrawImg(g, imgKhungPhucLoi, x, y, w, h);
            else DrawPanelBox(g, x, y, w, h, "PHÚC LỢI");

            // Close button X
            int closeSize = 18;
            int closeX = x + w - closeSize - 6;
            int closeY = y + 6;
            if (plBtnClose != null) DrawImg(g, plBtnClose, closeX, closeY, closeSize, closeSize);
            else if (imgClose != null) DrawImg(g, imgClose, closeX, closeY, closeSize, closeSize);
            else
            {
                DrawPill(g, closeX, closeY, closeSize, closeSize, 0x3A2002, 0xF5D061);
                mFont.tahoma_7b_yellow.drawString(g, "X", closeX + closeSize / 2, closeY + 4, mFont.CENTER);
            }

            if (milestoneTabs.Count == 0)
            {
                mFont.tahoma_7b_dark.drawString(g, "Chưa có dữ liệu mốc thưởng.", x + w / 2, y + h / 2, mFont.CENTER);
                return;
            }

            // Single row of tabs sharing the inner width.
            int gap = 3;
            int tabCount = milestoneTabs.Count;
            // Tabs split the inner width evenly. For example, 406 px with 4 tabs and 3 px gaps
            // gives (406−9)/4 = 99 px each.
            int tabW = (innerW - gap * (tabCount - 1)) / tabCount;
            for (int i = 0; i < tabCount; i++)
            {
                int tx = innerX + i * (tabW + gap);
                bool selected = i == selectedTabIndex;
                if (selected && plTabOn != null) DrawImg(g, plTabOn, tx, tabY, tabW, tabH);
                else if (!selected && plTabOff != null) DrawImg(g, plTabOff, tx, tabY, tabW, tabH);
                else DrawPill(g, tx, tabY, tabW, tabH, selected ? 0xF6C226 : 0x381F02, selected ? 0x3A2002 : 0xB8851E);

                mFont font = selected ? mFont.tahoma_7b_dark : mFont.tahoma_7b_white;
                string label = milestoneTabs[i].tabName ?? "";
                try
                {
                    // Known long phrases are shortened only when the label overflows. FitText then
                    // trims whatever still does not fit.
                    if (font.getWidth(label) > tabW - 4)
                        label = label.Replace("Điểm Danh", "Đ.Danh").Replace("Mốc Online", "Online").Replace("Vòng Quay", "V.Quay").Replace("Gift Code", "GiftCode");
                }
                catch { }
                label = FitText(font, label, tabW - 4);
                font.drawString(g, label, tx + tabW / 2, tabY + (tabH - 10) / 2, mFont.CENTER);
            }

            // selectedTabIndex is kept in range by HandleMilestoneBoard and by tab taps, both of
            // which bound it by the tab count.
            MilestoneTab tab = milestoneTabs[selectedTabIndex];
            mFont.tahoma_7b_dark.drawString(g, "Điểm hiện tại: " + tab.currentPoint, boxX + 8, boxY + 5, mFont.LEFT);

            // The last scroll position shows the final full page. For example, 7 entries with 3
            // visible give maxStart 4, and the counter reads "1/5" at the top.
            int maxStart = Math.Max(0, tab.entries.Count - visibleRows);
            if (milestoneScroll > maxStart) milestoneScroll = maxStart;
            if (milestoneScroll < 0) milestoneScroll = 0;

            // Reward rows: title on the left, item icons in the middle, status button on the right.
            int rowInnerX = boxX + 7;
            int rowInnerW = boxW - 14;
            int btnW = 58;
            int btnH = Math.Min(24, rowH - 10);
            int itemSize = Math.Min(22, rowH - 10);
            int titleW = 82;

            for (int i = 0; i < visibleRows && milestoneScroll + i < tab.entries.Count; i++)
            {
                int idx = milestoneScroll + i;
                MilestoneEntry entry = tab.entries[idx];
                int rowTop = listY + i * (rowH + rowGap);

                if (plRowBg != null) DrawImg(g, plRowBg, rowInnerX, rowTop, rowInnerW, rowH);
                else DrawPill(g, rowInnerX, rowTop, rowInnerW, rowH, 0x3C2203, 0xA8761C);

                string title = string.IsNullOrEmpty(entry.label) ? "Mốc " + entry.milestone : entry.label;
                title = FitText(mFont.tahoma_7b_white, title, titleW);
                mFont.tahoma_7b_white.drawString(g, title, rowInnerX + 8, rowTop + (rowH - 10) / 2, mFont.LEFT);

                int statBtnX = rowInnerX + rowInnerW - btnW - 6;
                int statBtnY = rowTop + (rowH - btnH) / 2;
                // Rewards pack from 94 px in, past the title, and stop before the first item whose
                // icon plus quantity would cross into the status button. The tap handler stops at
                // the same item.
                int packX = rowInnerX + 94;
                int packEndX = statBtnX - 6;
                int packY = rowTop + (rowH - itemSize) / 2;
                for (int j = 0; j < entry.rewards.Count; j++)
                {
                    RewardItem reward = entry.rewards[j];
                    string qty = "x" + reward.quantity;
                    int qtyW = 14;
                    try { qtyW = Math.Max(12, mFont.tahoma_7b_yellow.getWidth(qty)); } catch { }
                    if (packX + itemSize + 2 + qtyW > packEndX) break;

                    if (plItemSlot != null)
                        DrawImg(g, plItemSlot, packX, packY, itemSize, itemSize);
                    else
                        DrawPill(g, packX, packY, itemSize, itemSize, 0x264882, 0xF0F6FF);

                    ItemTemplate template = ItemTemplates.get(reward.itemId);
                    if (template != null)
                    {
                        SmallImage.drawSmallImage(g, template.iconID, packX + itemSize / 2, packY + itemSize / 2, 0, mGraphics.VCENTER | mGraphics.HCENTER);
                    }
                    mFont.tahoma_7b_yellow.drawString(g, qty, packX + itemSize + 2, rowTop + (rowH - 10) / 2, mFont.LEFT);

                    // Each step covers the icon, 2 px, the quantity text (at least 12 px wide) and
                    // a 6 px gap.
                    packX += itemSize + 2 + qtyW + 6;
                }

                int textY = statBtnY + (btnH - 10) / 2;
                // Status 1 is claimable, 2 is already claimed, and any other value is shown as not
                // yet reached. Only status 1 responds to taps.
                if (entry.status == 1)
                {
                    if (plBtnClaim != null) DrawImg(g, plBtnClaim, statBtnX, statBtnY, btnW, btnH);
                    else DrawPill(g, statBtnX, statBtnY, btnW, btnH, 0xF8C524, 0xFFF7C2);
                    mFont.tahoma_7b_dark.drawString(g, "Nhận", statBtnX + btnW / 2, textY, mFont.CENTER);
                }
                else if (entry.status == 2)
                {
                    if (plBtnClaimed != null) DrawImg(g, plBtnClaimed, statBtnX, statBtnY, btnW, btnH);
                    else DrawPill(g, statBtnX, statBtnY, btnW, btnH, 0x2D4B2A, 0x8BC47E);
                    mFont.tahoma_7b_white.drawString(g, "Đã nhận", statBtnX + btnW / 2, textY, mFont.CENTER);
                }
                else
                {
                    if (plBtnLocked != null) DrawImg(g, plBtnLocked, statBtnX, statBtnY, btnW, btnH);
                    else DrawPill(g, statBtnX, statBtnY, btnW, btnH, 0x4A505A, 0x828A96);
                    mFont.tahoma_7_white.drawString(g, "Chưa đạt", statBtnX + btnW / 2, textY, mFont.CENTER);
                }
            }

            // Two bottom page buttons: up and down.
            int sbw = 42;
            // The Lên and Xuống buttons are each 42 px wide with a 5 px gap, and the counter sits
            // to their right. UpdateTouch uses the same rectangles.
            int sbx = innerX;
            int sby = y + h - 17 - 7;
            if (plBtnNav != null)
            {
                DrawImg(g, plBtnNav, sbx, sby, sbw, 17);
                DrawImg(g, plBtnNav, sbx + sbw + 5, sby, sbw, 17);
            }
            else
            {
                DrawPill(g, sbx, sby, sbw, 17, 0x381F02, 0xB8851E);
                DrawPill(g, sbx + sbw + 5, sby, sbw, 17, 0x381F02, 0xB8851E);
            }
            mFont.tahoma_7b_white.drawString(g, "Lên", sbx + sbw / 2, sby + 3, mFont.CENTER);
            mFont.tahoma_7b_white.drawString(g, "Xuống", sbx + sbw + 5 + sbw / 2, sby + 3, mFont.CENTER);
            mFont.tahoma_7b_dark.drawString(g, (milestoneScroll + 1) + "/" + (maxStart + 1), sbx + sbw * 2 + 12, sby + 3, mFont.LEFT);
        }

        /// <summary>
        /// Draws the price banner, reward grid, recent results and three spin buttons. The reward
        /// grid and result row geometry is repeated in UpdateTouch to open item previews.
        /// </summary>
        private static void PaintWheelModal(mGraphics g)
        {
            // Full modal panel
            int w = Math.Min(GameCanvas.w - 12, 356);
            int h = Math.Min(GameCanvas.h - 12, 232);
            int x = (GameCanvas.w - w) / 2;
            int y = (GameCanvas.h - h) / 2;

            g.setColor(0x000000, 0.55f);
            g.fillRect(0, 0, GameCanvas.w, GameCanvas.h);

            // skin background bgtambao.png stretched
            if (imgBgTamBao != null) DrawImg(g, imgBgTamBao, x, y, w, h);
            else DrawPanelBox(g, x, y, w, h, "VÒNG QUAY TẦM BẢO");

            // Close button X (20x20)
            int closeSize = 20;
            int closeX = x + w - closeSize - 4;
            int closeY = y + 4;
            if (imgClose != null) DrawImg(g, imgClose, closeX, closeY, closeSize, closeSize);
            else
            {
                DrawPill(g, closeX, closeY, closeSize, closeSize, 0x8F1D2C, 0xFF99A8);
                mFont.tahoma_7b_white.drawString(g, "X", closeX + closeSize / 2, closeY + 4, mFont.CENTER);
            }

            // Ticket key banner (khungkey.png)
            int bannerW = 224;
            int bannerH = 18;
            int bannerX = x + (w - bannerW) / 2;
            int bannerY = y + 24;
            if (imgKhungKey != null) DrawImg(g, imgKhungKey, bannerX, bannerY, bannerW, bannerH);

            // Ticket icon (imgvequay.png 16x16)
            if (imgVeQuay != null) DrawImg(g, imgVeQuay, bannerX + 4, bannerY + 1, 16, 16);

            // With a positive ticket id, the price is shown in tickets. Otherwise it is labelled
            // by pay type.
            string keyStr = wheelTicketId > 0 ? ("Giá: " + wheelPrice + " vé (ID " + wheelTicketId + ") | Đã quay: " + wheelTotalSpins)
                : ("Giá: " + wheelPrice + (wheelPayType == 7 ? " ngọc" : " vàng") + " | Đã quay: " + wheelTotalSpins);
            mFont.tahoma_7b_dark.drawString(g, keyStr, bannerX + bannerW / 2 + 6, bannerY + 3, mFont.CENTER);

            // Reward grid (up to 30 reward slots displayed)
            int rewardCount = Math.Min(wheelRewards.Count, 30);
            // Columns grow with the reward count: up to 18 rewards use 6 columns, up to 24 use 8,
            // otherwise 10. Cells are 32 px for up to 2 rows, else 28, shrunk to fit the width.
            // For example, 20 rewards give 8 columns, 3 rows and 28 px cells.
            int iconCols = rewardCount <= 18 ? 6 : rewardCount <= 24 ? 8 : 10;
            int iconRows = Math.Max(1, (rewardCount + iconCols - 1) / iconCols);
            int iconLimit = iconRows <= 2 ? 32 : 28;
            if (iconCols * iconLimit > w - 24) iconLimit = (w - 24) / iconCols;
            int gridX = x + (w - iconCols * iconLimit) / 2;
            int gridY = y + 46;

            for (int i = 0; i < rewardCount; i++)
            {
                int c = i % iconCols;
                int r = i / iconCols;
                int rx = gridX + c * iconLimit;
                int ry = gridY + r * iconLimit;

                // Use bgitem.png background
                if (imgBgItem != null) DrawImg(g, imgBgItem, rx + 1, ry + 1, iconLimit - 2, iconLimit - 2);
                else DrawPill(g, rx + 1, ry + 1, iconLimit - 2, iconLimit - 2, 0x162038, 0xC99B3B);

                SmallImage.drawSmallImage(g, wheelRewards[i], rx + iconLimit / 2, ry + iconLimit / 2, 0, mGraphics.VCENTER | mGraphics.HCENTER);
            }

            // Recent results row
            int resY = gridY + iconRows * iconLimit + 4;
            mFont.tahoma_7b_yellow.drawString(g, "Kết quả gần nhất:", x + 16, resY, mFont.LEFT);
            // The last spin's results take precedence over the history. At most 10 results are
            // drawn, 28 px apart.
            List<short> resultsToDraw = (wheelLastSpinResults.Count > 0) ? wheelLastSpinResults : wheelRecentResults;
            for (int i = 0; i < resultsToDraw.Count && i < 10; i++)
            {
                int rx = x + 18 + i * 28;
                int ry = resY + 13;
                if (imgBgItem != null) DrawImg(g, imgBgItem, rx, ry, 22, 22);
                SmallImage.drawSmallImage(g, resultsToDraw[i], rx + 11, ry + 11, 0, mGraphics.VCENTER | mGraphics.HCENTER);
            }

            // Footer spin action buttons (nutquay0.png)
            int btnY = y + h - 28;
            int btnW = 74;
            int btnH = 22;
            int gap = 12;
            // The three 74 px buttons with 12 px gaps span 246 px, centred in the modal.
            int startBtnX = x + (w - (btnW * 3 + gap * 2)) / 2;

            string[] labels = new string[] { "Quay x1", "Quay x5", "Quay x10" };
            for (int i = 0; i < 3; i++)
            {
                int bx = startBtnX + i * (btnW + gap);
                if (imgNutQuay0 != null)
                {
                    DrawImg(g, imgNutQuay0, bx, btnY, btnW, btnH);
                    mFont.tahoma_7b_dark.drawString(g, labels[i], bx + btnW / 2, btnY + 5, mFont.CENTER);
                }
                else
                {
                    DrawPill(g, bx, btnY, btnW, btnH, i == 2 ? 0x9C2B2B : 0xB86B14, 0xFFE28A);
                    mFont.tahoma_7b_white.drawString(g, labels[i], bx + btnW / 2, btnY + 5, mFont.CENTER);
                }
            }
        }

        // --- Drawing helpers ---

        private static void DrawPanelBox(mGraphics g, int x, int y, int w, int h, string title)
        {
            // A dark body with a gold border and a 20 px header band, with the title centred 4 px
            // below the top.
            g.setColor(0x0D1322);
            g.fillRect(x, y, w, h);
            g.setColor(0xE0B44C);
            g.drawRect(x, y, w, h);

            g.setColor(0x1B2845);
            g.fillRect(x + 1, y + 1, w - 2, 20);
            mFont.tahoma_7b_yellow.drawString(g, title, x + w / 2, y + 4, mFont.CENTER);
        }

        /// <summary>
        /// Fills first, then draws a 1 px border over the same rectangle.
        /// </summary>
        private static void DrawPill(mGraphics g, int x, int y, int w, int h, int fillHex, int borderHex)
        {
            g.setColor(fillHex);
            g.fillRect(x, y, w, h);
            g.setColor(borderHex);
            g.drawRect(x, y, w, h);
        }

        // --- Auto Bank donation state ---

        private static readonly int[] donateAmounts = new int[] { 20000, 50000, 100000, 200000, 500000, 1000000 };
        /// <summary>
        /// Index-aligned with donateAmounts. The default index 1 selects the second amount.
        /// </summary>
        private static readonly string[] donateAmountLabels = new string[] { "20K", "50K", "100K", "200K", "500K", "1TR" };
        private static int donateAmountIdx = 1;
        /// <summary>
        /// These values are shown until the first successful info reply replaces them with the
        /// server's values.
        /// </summary>
        private static string donateBankName = "MBBank";
        private static string donateAccountNo = "0123456789";
        private static string donateAccountName = "TRAN VAN AN";
        private static string donateTransferCode = "";
        /// <summary>
        /// Balance and total top-up as last reported by the server. They are shown in the details
        /// panel.
        /// </summary>
        private static long donateVnd = 0;
        private static long donateTongNap = 0;
        /// <summary>
        /// A value of -1 means no baseline yet. The first successful poll records the balance and
        /// last transaction id, and later polls compare against them to detect a new credit.
        /// </summary>
        private static long donateInitialVnd = -1;
        private static string donateInitialTxId = "";
        private static string donateStatusText = "Quét mã QR bằng App Ngân Hàng";
        private static bool donateSuccessFlash = false;
        /// <summary>
        /// Each flag is set by the starter and cleared in the worker's finally block, so at most
        /// one info request and one QR request run at a time.
        /// </summary>
        private static volatile bool donateInfoBusy = false;
        private static volatile bool donateQrBusy = false;
        private static long donateLastPollMs = 0;
        /// <summary>
        /// Guards the pending QR bytes, the pending notice and the loaded QR key that pass between
        /// worker threads and the paint thread.
        /// </summary>
        private static readonly object donateLock = new object();
        private static byte[] donatePendingQrBytes = null;
        /// <summary>
        /// Success notice waiting for the main thread, where PaintDonateModal posts it to the game's
        /// info line.
        /// </summary>
        private static string donatePendingInfo = null;
        /// <summary>
        /// Built on the paint thread from the pending bytes. It stays until a newer QR arrives.
        /// </summary>
        private static Image donateQrImg = null;
        /// <summary>
        /// The "amount|code" key of the last QR received. FetchDonateInfoAsync compares against it
        /// to decide whether a new QR is needed.
        /// </summary>
        private static string donateLoadedQrKey = "";

        /// <summary>
        /// Resets the detection baseline and the QR key, so a transfer made before opening is not
        /// announced and a fresh QR is fetched.
        /// </summary>
        public static void OpenDonateModal()
        {
            CloseAllModals();
            showDonateModal = true;
            donateSuccessFlash = false;
            donateInitialVnd = -1;
            donateInitialTxId = "";
            donateLoadedQrKey = "";
            donateStatusText = "Đang tải thông tin Auto Bank...";
            donateLastPollMs = mSystem.currentTimeMillis();
            FetchDonateInfoAsync(true);
        }

        private static void FetchDonateInfoAsync(bool forceReloadQr)
        {
            // A call made while a request is running is dropped, not queued. The poll timer
            // restarts at each accepted call.
            if (donateInfoBusy) return;
            donateInfoBusy = true;
            donateLastPollMs = mSystem.currentTimeMillis();

            // The character and account names are read on the calling thread, before the worker
            // starts.
            string charName = "";
            try
            {
                Game1.Char? my = Game1.Char.myCharz();
                if (my != null && !string.IsNullOrEmpty(my.cName)) charName = my.cName;
            }
            catch { }

            // Donations are identified by the account username
            string accName = "";
            try
            {
                accName = Rms.loadRMSString("acc") ?? "";
            }
            catch { }

            // The amount is captured now, so a tab change during the request does not alter the QR
            // requested below.
            int targetAmt = donateAmounts[donateAmountIdx];

            new Thread(() =>
            {
                try
                {
                    var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(
                        SERVER_WEB + "/api/ingame_bank.php?action=info&char_name=" + Uri.EscapeDataString(charName) + "&username=" + Uri.EscapeDataString(accName));
                    // Both the connect and read timeouts are 8 s.
                    req.Timeout = 8000;
                    req.ReadWriteTimeout = 8000;
                    req.Method = "GET";

                    using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                    using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        string content = reader.ReadToEnd();
                        var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        // The body is parsed as key=value lines. Lines whose "=" is missing or
                        // comes first are skipped, and later duplicates overwrite earlier ones.
                        string[] lines = content.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string ln in lines)
                        {
                            int idx = ln.IndexOf('=');
                            if (idx > 0)
                            {
                                kv[ln.Substring(0, idx).Trim()] = ln.Substring(idx + 1).Trim();
                            }
                        }

                        string okStr;
                        // Only an "ok" value of exactly "1" is accepted. Anything else leaves the
                        // previous details and shows a retry message.
                        if (kv.TryGetValue("ok", out okStr) && okStr == "1")
                        {
                            string transCode = kv.ContainsKey("transfer_code") ? kv["transfer_code"] : "";
                            string bankName = kv.ContainsKey("bank_name") ? kv["bank_name"] : donateBankName;
                            string acctNo = kv.ContainsKey("account_no") ? kv["account_no"] : donateAccountNo;
                            string acctName = kv.ContainsKey("account_name") ? kv["account_name"] : donateAccountName;
                            string lastTxId = kv.ContainsKey("last_tx_id") ? kv["last_tx_id"] : "";
                            // Missing or unparsable numbers become 0.
                            long newVnd = 0; long.TryParse(kv.ContainsKey("vnd") ? kv["vnd"] : "0", out newVnd);
                            long newTongNap = 0; long.TryParse(kv.ContainsKey("tongnap") ? kv["tongnap"] : "0", out newTongNap);
                            long lastAmt = 0; long.TryParse(kv.ContainsKey("last_amount") ? kv["last_amount"] : "0", out lastAmt);

                            // Detect successful transfer! (Balance increased or NEW TransactionId appears)
                            bool isNewTransaction = false;
                            // A credit is detected by a higher balance or a new non-empty
                            // transaction id. For example, a baseline of 50000 and a new balance
                            // of 150000 credits 100000. If only the id changed, last_amount is
                            // reported instead.
                            long creditedAmount = 0;
                            if (donateInitialVnd < 0)
                            {
                                donateInitialVnd = newVnd;
                                donateInitialTxId = lastTxId;
                            }
                            else
                            {
                                if (newVnd > donateInitialVnd || (!string.IsNullOrEmpty(lastTxId) && lastTxId != donateInitialTxId))
                                {
                                    isNewTransaction = true;
                                    creditedAmount = (newVnd > donateInitialVnd) ? (newVnd - donateInitialVnd) : lastAmt;
                                    donateInitialVnd = newVnd;
                                    donateInitialTxId = lastTxId;
                                }
                            }

                            donateTransferCode = transCode;
                            donateBankName = bankName;
                            donateAccountNo = acctNo;
                            donateAccountName = acctName;
                            donateVnd = newVnd;
                            donateTongNap = newTongNap;

                            if (isNewTransaction)
                            {
                                donateSuccessFlash = true;
                                donateStatusText = "NẠP THÀNH CÔNG +" + creditedAmount.ToString("N0") + " VNĐ!";
                                lock (donateLock) donatePendingInfo = "AUTO BANK: Nạp thành công +" + creditedAmount.ToString("N0") + " VNĐ!";
                                // A detected credit forces a new QR and queues the success notice
                                // for PaintDonateModal to post.
                                forceReloadQr = true; // Reload next QR automatically
                            }
                            else if (!donateSuccessFlash)
                            {
                                // The success message stays on screen until the amount changes or
                                // the modal reopens, because the flash flag blocks this overwrite.
                                donateStatusText = "Quét QR bằng App Bank (Tự cộng 5-15s)";
                            }

                            // The QR is refetched when forced, or when the amount or code differs
                            // from the last QR received. No code means no QR request.
                            string reqKey = targetAmt + "|" + transCode;
                            if ((forceReloadQr || reqKey != donateLoadedQrKey) && !string.IsNullOrEmpty(transCode))
                            {
                                FetchDonateQrAsync(targetAmt, transCode);
                            }
                        }
                        else
                        {
                            donateStatusText = "Chưa lấy được TK! Bấm 'Kiểm Tra' lại.";
                        }
                    }
                }
                catch
                {
                    // On a network or parse error, the status changes only if no transfer code has
                    // ever been loaded, so earlier details stay visible.
                    if (string.IsNullOrEmpty(donateTransferCode))
                        donateStatusText = "Lỗi kết nối máy chủ Auto Bank!";
                }
                finally
                {
                    donateInfoBusy = false;
                }
            })
            { IsBackground = true }.Start();
        }

        private static void FetchDonateQrAsync(int amount, string code)
        {
            // Like the info request, a call made while one is running is dropped. The key is
            // formed on the caller's thread from the exact arguments.
            if (donateQrBusy || string.IsNullOrEmpty(code)) return;
            donateQrBusy = true;
            string key = amount.ToString() + "|" + code;

            new Thread(() =>
            {
                try
                {
                    var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(
                        SERVER_WEB + "/api/ingame_bank.php?action=qr&amount=" + amount + "&code=" + Uri.EscapeDataString(code));
                    // Timeouts are 12 s, longer than the info request's.
                    req.Timeout = 12000;
                    req.ReadWriteTimeout = 12000;
                    req.Method = "GET";

                    using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                    using (var stream = resp.GetResponseStream())
                    using (var ms = new MemoryStream())
                    {
                        // The whole body is read into memory in 8 KiB chunks.
                        byte[] buf = new byte[8192];
                        int read;
                        while ((read = stream.Read(buf, 0, buf.Length)) > 0)
                            ms.Write(buf, 0, read);
                        
                        byte[] bytes = ms.ToArray();
                        // Responses of 500 bytes or fewer are discarded as not being an image, and
                        // the previous QR stays.
                        if (bytes.Length > 500)
                        {
                            lock (donateLock)
                            {
                                donatePendingQrBytes = bytes;
                                donateLoadedQrKey = key;
                            }
                        }
                    }
                }
                catch { }
                finally
                {
                    donateQrBusy = false;
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Besides drawing, this turns pending QR bytes into a texture, posts a pending success
        /// notice and starts a poll every 5 s.
        /// Polling therefore runs only while this modal is painted.
        /// </summary>
        private static void PaintDonateModal(mGraphics g)
        {
            // 1. Drain QR bytes & convert to Unity texture on main thread, post the notice there too
            byte[] qrBytes = null;
            // Bytes and the notice are taken out under the lock, then used outside it. Texture
            // creation and the info post happen on this thread rather than the worker's.
            string info = null;
            lock (donateLock)
            {
                if (donatePendingQrBytes != null)
                {
                    qrBytes = donatePendingQrBytes;
                    donatePendingQrBytes = null;
                }
                info = donatePendingInfo;
                donatePendingInfo = null;
            }
            if (info != null)
            {
                try { GameScr.info1?.addInfo(info, 0); } catch { }
            }
            if (qrBytes != null)
            {
                try
                {
                    Image img = Game1.Image.createImage(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(qrBytes));
                    if (img != null && img.texture != null)
                    {
                        img.texture.hideFlags = HideFlags.DontUnloadUnusedAsset | HideFlags.HideAndDontSave;
                        try { UnityEngine.Object.DontDestroyOnLoad(img.texture); } catch { }
                        donateQrImg = img;
                    }
                }
                catch { }
            }

            long now = mSystem.currentTimeMillis();
            // Polls at most every 5 s, and only while the modal is painted and no request is
            // running.
            if (!donateInfoBusy && now - donateLastPollMs >= 5000)
            {
                FetchDonateInfoAsync(false);
            }

            // 2. Draw background
            int w = Math.Min(GameCanvas.w - 18, 346);
            // The modal is capped at 346x214. UpdateTouch's donate branch repeats these sizes for
            // hit-testing.
            int h = Math.Min(GameCanvas.h - 16, 214);
            int x = (GameCanvas.w - w) / 2;
            int y = (GameCanvas.h - h) / 2;

            g.setColor(0x000000, 0.56f);
            g.fillRect(0, 0, GameCanvas.w, GameCanvas.h);

            if (IsImageValid(plModBg)) DrawImg(g, plModBg, x, y, w, h);
            else if (IsImageValid(plPanelBg)) DrawImg(g, plPanelBg, x, y, w, h);
            else DrawPill(g, x, y, w, h, 0xF2B92E, 0x3A2002);

            mFont.tahoma_7b_dark.drawString(g, "NẠP AUTO BANK (VIETQR)", x + w / 2 - 8, y + 7, mFont.CENTER);

            // Header Buttons
            int closeSize = 18;
            int closeX = x + w - closeSize - 6;
            int closeY = y + 5;
            
            // Web Nạp icon
            int webW = 30;
            int webX = closeX - webW - 4;
            DrawPill(g, webX, closeY, webW, closeSize, 0x3A2002, 0xF5D061);
            mFont.tahoma_7b_yellow.drawString(g, "Web", webX + webW / 2, closeY + 4, mFont.CENTER);

            if (IsImageValid(plBtnClose)) DrawImg(g, plBtnClose, closeX, closeY, closeSize, closeSize);
            else
            {
                DrawPill(g, closeX, closeY, closeSize, closeSize, 0x3A2002, 0xF5D061);
                mFont.tahoma_7b_yellow.drawString(g, "X", closeX + 9, closeY + 4, mFont.CENTER);
            }

            // 3. Amount Tabs (6 tabs)
            int tabY = y + 25;
            int tabH = 18;
            int gap = 3;
            // Six equal amount tabs. For example, with w=346 each tab is (346−22−15)/6 = 51 px.
            int tabW = (w - 22 - gap * 5) / 6;
            for (int i = 0; i < 6; i++)
            {
                int tx = x + 11 + i * (tabW + gap);
                bool sel = (i == donateAmountIdx);
                if (sel && IsImageValid(plTabOn)) DrawImg(g, plTabOn, tx, tabY, tabW, tabH);
                else if (!sel && IsImageValid(plTabOff)) DrawImg(g, plTabOff, tx, tabY, tabW, tabH);
                else DrawPill(g, tx, tabY, tabW, tabH, sel ? 0xFFE066 : 0x3A2002, sel ? 0x3A2002 : 0xD49B2A);
                if (sel)
                    mFont.tahoma_7b_dark.drawString(g, donateAmountLabels[i], tx + tabW / 2, tabY + 3, mFont.CENTER);
                else
                    mFont.tahoma_7b_white.drawString(g, donateAmountLabels[i], tx + tabW / 2, tabY + 3, mFont.CENTER);
            }

            // 4. QR Code Placeholder (moved down y+53 to create 28px gap below top tab row, avoid clipping top buttons)
            int qrSize = Math.Min(116, h - 86);
            // The QR square is min(116, h−86). At full height 214 that gives 116, placed 53 px
            // below the top to clear the tabs.
            int qrX = x + 14;
            int qrY = y + 53;
            g.setColor(0xFFFFFF);
            g.fillRect(qrX, qrY, qrSize, qrSize);
            g.setColor(0x3A2002);
            g.drawRect(qrX, qrY, qrSize, qrSize);

            // While a QR request is running, placeholder text replaces the image, even if an older
            // QR exists.
            if (donateQrImg != null && IsImageValid(donateQrImg) && !donateQrBusy)
            {
                DrawImg(g, donateQrImg, qrX + 2, qrY + 2, qrSize - 4, qrSize - 4);
            }
            else
            {
                mFont.tahoma_7b_dark.drawString(g, donateQrBusy ? "Đang tạo QR..." : "Đang tải QR...", qrX + qrSize / 2, qrY + qrSize / 2 - 5, mFont.CENTER);
            }

            // 5. Right details panel
            int leftX = qrX + qrSize + 8;
            int rightW = w - (leftX - x) - 14;

            if (IsImageValid(plRowBg)) DrawImg(g, plRowBg, leftX, qrY, rightW, qrSize);
            else DrawPill(g, leftX, qrY, rightW, qrSize, 0x3A2002, 0xC89426);

            int py = qrY + 6;
            mFont.tahoma_7b_yellow.drawString(g, "Ngân hàng: " + donateBankName, leftX + 7, py, mFont.LEFT);
            py += 14;
            mFont.tahoma_7b_white.drawString(g, "STK: " + donateAccountNo, leftX + 7, py, mFont.LEFT);
            py += 14;
            mFont.tahoma_7_white.drawString(g, "Chủ TK: " + FitText(mFont.tahoma_7_white, donateAccountName, rightW - 50), leftX + 7, py, mFont.LEFT);
            py += 14;
            mFont.tahoma_7b_yellow.drawString(g, "Số tiền: " + donateAmounts[donateAmountIdx].ToString("N0") + " VNĐ", leftX + 7, py, mFont.LEFT);
            py += 15;
            mFont.tahoma_7_white.drawString(g, "Nội dung CK (bắt buộc):", leftX + 7, py, mFont.LEFT);
            py += 12;

            DrawPill(g, leftX + 7, py, rightW - 14, 17, 0x7A1616, 0xFFE066);
            string codeDisp = string.IsNullOrEmpty(donateTransferCode) ? "Đang tải..." : donateTransferCode;
            mFont.tahoma_7b_yellow.drawString(g, codeDisp, leftX + rightW / 2, py + 3, mFont.CENTER);
            py += 21;
            string statusDisp = "Số dư: " + donateVnd.ToString("N0") + "đ | Nạp: " + donateTongNap.ToString("N0") + "đ";
            mFont.tahoma_7_green2.drawString(g, FitText(mFont.tahoma_7_green2, statusDisp, rightW - 12), leftX + 7, py, mFont.LEFT);

            // 6. Bottom Action Buttons (Copy STK, Copy Code, Kiểm Tra)
            int btnY = qrY + qrSize + 6;
            int btnH = 22;
            int btnGap = 5;
            // Three equal buttons under the QR. At w=346 each is (346−28−10)/3 = 102 px.
            int btnW = (w - 28 - btnGap * 2) / 3;

            int bx1 = x + 14;
            int bx2 = bx1 + btnW + btnGap;
            int bx3 = bx2 + btnW + btnGap;

            if (IsImageValid(plTabOff)) DrawImg(g, plTabOff, bx1, btnY, btnW, btnH);
            else DrawPill(g, bx1, btnY, btnW, btnH, 0x3A2002, 0xD49B2A);
            mFont.tahoma_7b_white.drawString(g, "Copy STK", bx1 + btnW / 2, btnY + 5, mFont.CENTER);

            if (IsImageValid(plBtnClaim)) DrawImg(g, plBtnClaim, bx2, btnY, btnW, btnH);
            else DrawPill(g, bx2, btnY, btnW, btnH, 0xF8C524, 0x3A2002);
            mFont.tahoma_7b_dark.drawString(g, "Copy Nội Dung", bx2 + btnW / 2, btnY + 5, mFont.CENTER);

            if (IsImageValid(plBtnClaimed)) DrawImg(g, plBtnClaimed, bx3, btnY, btnW, btnH);
            else DrawPill(g, bx3, btnY, btnW, btnH, 0x228B3B, 0x8BC47E);
            mFont.tahoma_7b_white.drawString(g, donateInfoBusy ? "Đang check..." : "Kiểm Tra Ngay", bx3 + btnW / 2, btnY + 5, mFont.CENTER);

            // 7. Footer status text
            if (donateSuccessFlash)
            {
                mFont.tahoma_7b_green2.drawString(g, donateStatusText, x + w / 2, y + h - 14, mFont.CENTER, mFont.tahoma_7_grey);
            }
            else
            {
                mFont.tahoma_7b_dark.drawString(g, FitText(mFont.tahoma_7b_dark, donateStatusText, w - 24), x + w / 2, y + h - 14, mFont.CENTER);
            }
        }

        /// <summary>
        /// Touch handling for modal buttons and left display items.
        /// Returns true if GameCanvas keyPressed should be intercepted/skipped.
        /// </summary>
        public static bool UpdateTouch()
        {
            // Yield touch input to the native panel when it is open
            if (GameCanvas.panel != null && GameCanvas.panel.isShow) return false;

            // Escape closes every modal.
            try
            {
                // Escape closes every modal and consumes the frame's input. It works on any frame,
                // not only on pointer release.
                if (IsAnyModalOpen() && Input.GetKeyDown(KeyCode.Escape))
                {
                    CloseAllModals();
                    return true;
                }
            }
            catch { }

            // Without a release this frame, input is swallowed while a modal is open and passed
            // through otherwise.
            if (!GameCanvas.isPointerJustRelease) return IsAnyModalOpen();



            // Donate / Vòng Quay / Phúc Lợi top buttons are handled in the tab grid below.

            // Donate QR modal taps
            if (showDonateModal)
            {
                int w = Math.Min(GameCanvas.w - 18, 346);
                int h = Math.Min(GameCanvas.h - 16, 214);
                int x = (GameCanvas.w - w) / 2;
                int y = (GameCanvas.h - h) / 2;

                int closeSize = 18;
                int closeX = x + w - closeSize - 6;
                int closeY = y + 5;
                int webW = 30;
                int webX = closeX - webW - 4;

                // The order of tests matters: the Web button, then close, then a tap outside the
                // modal closes it, then the tabs and buttons. Any other tap inside is consumed.
                if (Hit(webX - 2, closeY - 2, webW + 4, closeSize + 4))
                {
                    Application.OpenURL(SERVER_WEB + "/app/nap-ngoc.php");
                    GameCanvas.clearAllPointerEvent();
                    return true;
                }
                if (Hit(closeX - 4, closeY - 4, closeSize + 8, closeSize + 8))
                {
                    showDonateModal = false;
                    GameCanvas.clearAllPointerEvent();
                    return true;
                }
                if (!Hit(x, y, w, h))
                {
                    showDonateModal = false;
                    GameCanvas.clearAllPointerEvent();
                    return true;
                }

                int tabY = y + 25;
                int tabH = 18;
                int gap = 3;
                int tabW = (w - 22 - gap * 5) / 6;
                for (int i = 0; i < 6; i++)
                {
                    if (Hit(x + 11 + i * (tabW + gap), tabY, tabW, tabH))
                    {
                        // Choosing a new amount clears the success flash. It then refetches only
                        // the QR when a transfer code is known, or the full info when it is not.
                        if (donateAmountIdx != i)
                        {
                            donateAmountIdx = i;
                            donateSuccessFlash = false;
                            if (!string.IsNullOrEmpty(donateTransferCode))
                            {
                                FetchDonateQrAsync(donateAmounts[donateAmountIdx], donateTransferCode);
                            }
                            else
                            {
                                FetchDonateInfoAsync(true);
                            }
                        }
                        GameCanvas.clearAllPointerEvent();
                        return true;
                    }
                }

                // The same geometry as PaintDonateModal. The buttons sit 6 px below the QR square.
                int qrSize = Math.Min(116, h - 86);
                int btnY = y + 53 + qrSize + 6;
                int btnH = 22;
                int btnGap = 5;
                int btnW = (w - 28 - btnGap * 2) / 3;

                if (Hit(x + 14, btnY, btnW, btnH))
                {
                    GUIUtility.systemCopyBuffer = donateAccountNo;
                    donateStatusText = "Đã copy STK: " + donateAccountNo;
                    try { GameScr.info1?.addInfo("Đã copy STK: " + donateAccountNo, 0); } catch { }
                    GameCanvas.clearAllPointerEvent();
                    return true;
                }
                if (Hit(x + 14 + btnW + btnGap, btnY, btnW, btnH))
                {
                    if (!string.IsNullOrEmpty(donateTransferCode))
                    {
                        GUIUtility.systemCopyBuffer = donateTransferCode;
                        donateStatusText = "Đã copy nội dung CK: " + donateTransferCode;
                        try { GameScr.info1?.addInfo("Đã copy nội dung CK: " + donateTransferCode, 0); } catch { }
                    }
                    GameCanvas.clearAllPointerEvent();
                    return true;
                }
                if (Hit(x + 14 + (btnW + btnGap) * 2, btnY, btnW, btnH))
                {
                    donateStatusText = "Đang kiểm tra giao dịch Auto Bank...";
                    FetchDonateInfoAsync(false);
                    GameCanvas.clearAllPointerEvent();
                    return true;
                }

                // Taps on empty parts of the modal are consumed, so they never reach the game.
                GameCanvas.clearAllPointerEvent();
                return true;
            }

            // Milestone board taps
            if (showMilestoneBoard)
            {
                int x, y, w, h, innerX, innerW, tabY, tabH, boxX, boxY, boxW, boxH, listY, rowH, rowGap, visibleRows;
                // The close hit box is the top-right 28x28 corner, larger than the 18 px icon
                // drawn there.
                GetPhucLoiLayout(out x, out y, out w, out h, out innerX, out innerW, out tabY, out tabH, out boxX, out boxY, out boxW, out boxH, out listY, out rowH, out rowGap, out visibleRows);

                // Close X
                if (Hit(x + w - 28, y, 28, 28))
                {
                    showItemPreview = false;
                    showMilestoneBoard = false;
                    GameCanvas.clearAllPointerEvent();
                    return true;
                }

                // Tabs and rows use the same layout as PaintMilestoneModal.
                if (milestoneTabs.Count > 0)
                {
                    int gap = 3;
                    int tabCount = milestoneTabs.Count;
                    int tabW = (innerW - gap * (tabCount - 1)) / tabCount;
                    for (int i = 0; i < tabCount; i++)
                    {
                        int tx = innerX + i * (tabW + gap);
                        if (Hit(tx, tabY, tabW, tabH))
                        {
                            selectedTabIndex = i;
                            milestoneScroll = 0;
                            showItemPreview = false;
                            GameCanvas.clearAllPointerEvent();
                            return true;
                        }
                    }

                    MilestoneTab currentTab = milestoneTabs[selectedTabIndex];
                    int maxStart = Math.Max(0, currentTab.entries.Count - visibleRows);

                    int rowInnerX = boxX + 7;
                    int rowInnerW = boxW - 14;
                    int btnW = 58;
                    int btnH = Math.Min(24, rowH - 10);
                    int itemSize = Math.Min(22, rowH - 10);

                    for (int i = 0; i < visibleRows && milestoneScroll + i < currentTab.entries.Count; i++)
                    {
                        int idx = milestoneScroll + i;
                        MilestoneEntry entry = currentTab.entries[idx];
                        int rowTop = listY + i * (rowH + rowGap);

                        int statBtnX = rowInnerX + rowInnerW - btnW - 6;
                        int statBtnY = rowTop + (rowH - btnH) / 2;

                        // Reward slot/detail tap
                        int packX = rowInnerX + 94;
                        int packEndX = statBtnX - 6;
                        int packY = rowTop + (rowH - itemSize) / 2;
                        for (int j = 0; j < entry.rewards.Count; j++)
                        {
                            RewardItem reward = entry.rewards[j];
                            string qty = "x" + reward.quantity;
                            int qtyW = 14;
                            try { qtyW = Math.Max(12, mFont.tahoma_7b_yellow.getWidth(qty)); } catch { }
                            if (packX + itemSize + 2 + qtyW > packEndX) break;
                            // The tap box covers the icon and its quantity text, padded by 2 px.
                            // Items beyond the packing limit have no box, mirroring the paint.
                            if (Hit(packX - 2, packY - 2, itemSize + 4 + qtyW + 2, itemSize + 4))
                            {
                                OpenItemPreview(reward.itemId, reward.quantity, packX, packY, reward.options);
                                GameCanvas.clearAllPointerEvent();
                                return true;
                            }
                            packX += itemSize + 2 + qtyW + 6;
                        }

                        // Reward status/claim button
                        if (entry.status == 1 && Hit(statBtnX, statBtnY, btnW, btnH))
                        {
                            showItemPreview = false;
                            // On a tab whose name contains "Gift", claiming the first entry closes
                            // the board before the request is sent.
                            if (currentTab.tabName != null && currentTab.tabName.IndexOf("Gift", StringComparison.OrdinalIgnoreCase) >= 0 && idx == 0)
                            {
                                // The gift code tab closes the board on its first claim.
                                showMilestoneBoard = false;
                            }
                            RequestClaimMilestone(selectedTabIndex, idx);
                            GameCanvas.clearAllPointerEvent();
                            return true;
                        }
                    }

                    // Page navigation buttons
                    int sbw = 42;
                    int sbx = innerX;
                    int sby = y + h - 17 - 7;
                    if (Hit(sbx, sby, sbw, 17))
                    {
                        if (milestoneScroll > 0) milestoneScroll--;
                        showItemPreview = false;
                        GameCanvas.clearAllPointerEvent();
                        return true;
                    }
                    if (Hit(sbx + sbw + 5, sby, sbw, 17))
                    {
                        if (milestoneScroll < maxStart) milestoneScroll++;
                        showItemPreview = false;
                        GameCanvas.clearAllPointerEvent();
                        return true;
                    }
                }

                // A tap on empty space inside or outside the board closes only the preview and
                // keeps the board open.
                if (showItemPreview) { showItemPreview = false; }
                GameCanvas.clearAllPointerEvent();
                return true;
            }

            // Treasure Wheel taps
            if (showTreasureWheel)
            {
                int w = Math.Min(GameCanvas.w - 12, 356);
                int h = Math.Min(GameCanvas.h - 12, 232);
                int x = (GameCanvas.w - w) / 2;
                int y = (GameCanvas.h - h) / 2;

                if (Hit(x + w - 28, y, 28, 28))
                {
                    showItemPreview = false;
                    showTreasureWheel = false;
                    GameCanvas.clearAllPointerEvent();
                    return true;
                }

                int rewardCount = Math.Min(wheelRewards.Count, 30);
                int iconCols = rewardCount <= 18 ? 6 : rewardCount <= 24 ? 8 : 10;
                int iconRows = Math.Max(1, (rewardCount + iconCols - 1) / iconCols);
                int iconLimit = iconRows <= 2 ? 32 : 28;
                if (iconCols * iconLimit > w - 24) iconLimit = (w - 24) / iconCols;
                int gridX = x + (w - iconCols * iconLimit) / 2;
                int gridY = y + 46;

                for (int i = 0; i < rewardCount; i++)
                {
                    int c = i % iconCols;
                    int r = i / iconCols;
                    int rx = gridX + c * iconLimit;
                    int ry = gridY + r * iconLimit;
                    if (Hit(rx, ry, iconLimit, iconLimit))
                    {
                        // Metadata at the same index supplies the real item and its options.
                        // Without it, the icon is resolved to the first matching template, with
                        // quantity 1 and no options.
                        if (i < wheelRewardMetas.Count)
                        {
                            WheelRewardMeta meta = wheelRewardMetas[i];
                            OpenItemPreview(meta.itemId, meta.quantity, rx, ry, meta.options);
                        }
                        else
                        {
                            short resolvedId = FindItemIdByIcon(wheelRewards[i]);
                            if (resolvedId >= 0) OpenItemPreview(resolvedId, 1, rx, ry);
                        }
                        GameCanvas.clearAllPointerEvent();
                        return true;
                    }
                }

                int resY = gridY + iconRows * iconLimit + 4;
                List<short> resultsToCheck = (wheelLastSpinResults.Count > 0) ? wheelLastSpinResults : wheelRecentResults;
                for (int i = 0; i < resultsToCheck.Count && i < 10; i++)
                {
                    int rx = x + 18 + i * 28;
                    int ry = resY + 13;
                    if (Hit(rx, ry, 22, 22))
                    {
                        // Results carry only icon ids, so the first wheel reward with the same
                        // icon supplies the metadata.
                        WheelRewardMeta matched = null;
                        for (int k = 0; k < wheelRewards.Count && k < wheelRewardMetas.Count; k++)
                            if (wheelRewards[k] == resultsToCheck[i]) { matched = wheelRewardMetas[k]; break; }
                        if (matched != null) OpenItemPreview(matched.itemId, matched.quantity, rx, ry, matched.options);
                        else
                        {
                            short resolvedId = FindItemIdByIcon(resultsToCheck[i]);
                            if (resolvedId >= 0) OpenItemPreview(resolvedId, 1, rx, ry);
                        }
                        GameCanvas.clearAllPointerEvent();
                        return true;
                    }
                }

                int btnY = y + h - 28;
                int btnW = 74;
                int btnH = 22;
                int gap = 12;
                int startBtnX = x + (w - (btnW * 3 + gap * 2)) / 2;
                int[] spinCounts = new int[] { 1, 5, 10 };
                for (int i = 0; i < 3; i++)
                {
                    int bx = startBtnX + i * (btnW + gap);
                    if (Hit(bx, btnY, btnW, btnH))
                    {
                        showItemPreview = false;
                        RequestSpinTreasureWheel(spinCounts[i]);
                        GameCanvas.clearAllPointerEvent();
                        return true;
                    }
                }

                if (showItemPreview) { showItemPreview = false; }
                GameCanvas.clearAllPointerEvent();
                return true;
            }

            // Zone modal taps
            if (showZoneModal)
            {
                int x, y, w, h, cols, rows, cellW, cellH, gapX, gapY, gridX, gridY;
                GetZoneModalLayout(out x, out y, out w, out h, out cols, out rows, out cellW, out cellH, out gapX, out gapY, out gridX, out gridY);

                // A 26x24 box in the top-right corner closes the zone modal.
                if (Hit(x + w - 26, y, 26, 24))
                {
                    showZoneModal = false;
                    GameCanvas.clearAllPointerEvent();
                    return true;
                }

                global::Game1.GameScr gs = global::Game1.GameScr.gI();
                Il2CppStructArray<int>? zones = gs != null ? gs.zones : null;
                int zoneCount = zones != null ? zones.Length : 0;
                int perPage = cols * rows;
                int maxPage = Math.Max(1, (zoneCount + perPage - 1) / perPage);
                if (zonePage >= maxPage) zonePage = maxPage - 1;
                if (zonePage < 0) zonePage = 0;

                int start = zonePage * perPage;
                for (int k = 0; k < perPage && start + k < zoneCount; k++)
                {
                    int itemIdx = start + k;
                    int col = k % cols;
                    int row = k / cols;
                    int cx = gridX + col * (cellW + gapX);
                    int cy = gridY + row * (cellH + gapY);

                    if (Hit(cx, cy, cellW, cellH))
                    {
                        // Uses the same negative-id fallback as the painted label, so the
                        // requested zone matches the number shown.
                        int targetZoneId = zones[itemIdx];
                        if (targetZoneId < 0) targetZoneId = itemIdx;
                        // The modal closes before the request goes out. A failed request is only
                        // logged.
                        showZoneModal = false;
                        GameCanvas.clearAllPointerEvent();
                        try
                        {
                            Service.gI().requestChangeZone(targetZoneId, -1);
                        }
                        catch (Exception ex)
                        {
                            Plugin.Logger?.LogError($"[LordeTec] requestChangeZone({targetZoneId}) error: {ex}");
                        }
                        return true;
                    }
                }

                int nav = y + h - 22;
                if (Hit(x + 10, nav, 52, 16) && zonePage > 0) { zonePage--; GameCanvas.clearAllPointerEvent(); return true; }
                if (Hit(x + w - 62, nav, 52, 16) && zonePage < maxPage - 1) { zonePage++; GameCanvas.clearAllPointerEvent(); return true; }

                // Consume taps anywhere else; tapping outside closes
                if (!Hit(x, y, w, h))
                {
                    // A tap outside the modal closes it. Taps inside that hit nothing are
                    // consumed.
                    showZoneModal = false;
                }
                GameCanvas.clearAllPointerEvent();
                return true;
            }

            // Mod Hub main icons panel
            if (showModHub)
            {
                int w = Math.Min(GameCanvas.w - 24, 236);
                int h = Math.Min(GameCanvas.h - 36, 162);
                int x = (GameCanvas.w - w) / 2;
                int y = (GameCanvas.h - h) / 2 + 12;

                if (Hit(x + w - 28, y, 28, 26))
                {
                    showModHub = false;
                    GameCanvas.clearAllPointerEvent();
                    return true;
                }

                int cols = 3;
                int cellW = (w - 24) / cols;
                int cellH = 56;
                int startX = x + 12;
                int startY = y + 28;

                for (int i = 0; i < 6; i++)
                {
                    int row = i / cols;
                    int col = i % cols;
                    int cx = startX + col * cellW;
                    int cy = startY + row * (cellH + 6);

                    // The hub hides before the action runs, since every hub action opens a
                    // different modal in its place.
                    if (Hit(cx + 3, cy, cellW - 6, cellH))
                    {
                        GameCanvas.clearAllPointerEvent();
                        showModHub = false;
                        HandleModHubAction(i);
                        return true;
                    }
                }
                GameCanvas.clearAllPointerEvent();
                return true;
            }

            // Túi lưới panel
            if (showGridBag)
            {
                Game1.Char? myChar = Game1.Char.myCharz();
                int w = Math.Min(GameCanvas.w - 16, 356);
                int h = Math.Min(GameCanvas.h - 14, 224);
                int x = (GameCanvas.w - w) / 2;
                int y = (GameCanvas.h - h) / 2;

                if (Hit(x + w - 26, y, 26, 24))
                {
                    showGridBag = false;
                    GameCanvas.clearAllPointerEvent();
                    return true;
                }

                if (Hit(x + 6, y + 3, 68, 17)) { bagTab = 0; bagPage = 0; bagSelected = 0; GameCanvas.clearAllPointerEvent(); return true; }
                if (Hit(x + 78, y + 3, 62, 17)) { bagTab = 1; bagPage = 0; bagSelected = 0; GameCanvas.clearAllPointerEvent(); return true; }
                // "Túi Cũ" closes the grid bag and opens the game's native main panel.
                if (Hit(x + 146, y + 3, 52, 17))
                {
                    showGridBag = false;
                    if (GameCanvas.panel != null) { GameCanvas.panel.setTypeMain(); GameCanvas.panel.show(); }
                    GameCanvas.clearAllPointerEvent();
                    return true;
                }

                Il2CppReferenceArray<Item>? source = myChar != null ? (bagTab == 0 ? myChar.arrItemBag : myChar.arrItemBody) : null;
                int totalItems = source != null ? source.Length : 0;

                int cols = 5;
                int rows = 4;
                int slotSize = 35;
                int gap = 3;
                int slotCount = 20;
                int pages = Math.Max(1, (totalItems + slotCount - 1) / slotCount);

                int gridX = x + 8;
                int gridY = y + 28;

                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        // Any slot can be selected, including empty ones past the array. The
                        // details panel then shows the prompt.
                        int idx = bagPage * slotCount + r * cols + c;
                        int sx = gridX + c * (slotSize + gap);
                        int sy = gridY + r * (slotSize + gap);
                        if (Hit(sx, sy, slotSize, slotSize))
                        {
                            bagSelected = idx;
                            GameCanvas.clearAllPointerEvent();
                            return true;
                        }
                    }
                }

                int pageY = gridY + rows * (slotSize + gap) + 3;
                if (Hit(gridX, pageY, 34, 16) && bagPage > 0)
                {
                    bagPage--;
                    GameCanvas.clearAllPointerEvent();
                    return true;
                }
                if (Hit(gridX + 153, pageY, 34, 16) && bagPage < pages - 1)
                {
                    bagPage++;
                    GameCanvas.clearAllPointerEvent();
                    return true;
                }

                int sideX = gridX + cols * (slotSize + gap) + 6;
                int sideW = x + w - sideX - 8;
                int sideH = h - 36;
                int sideY = gridY;

                int btnY = sideY + sideH - 22;
                int btnW = (sideW - 10) / 2;
                Item selectedItem = (source != null && bagSelected >= 0 && bagSelected < totalItems) ? source[bagSelected] : null;
                if (selectedItem != null && selectedItem.template != null)
                {
                    if (Hit(sideX + 4, btnY, btnW, 18))
                    {
                        try
                        {
                            // The bag tab's first button sends a type 0 use request and the second
                            // a type 2 request for the selected slot. On the body tab both buttons
                            // send the same getItem request. Slot indices are cast to a signed
                            // byte.
                            if (bagTab == 0) Service.gI().useItem((sbyte)0, (sbyte)1, (sbyte)bagSelected, (short)(-1));
                            else Service.gI().getItem((sbyte)5, (sbyte)bagSelected);
                        }
                        catch { }
                        GameCanvas.clearAllPointerEvent();
                        return true;
                    }
                    if (Hit(sideX + 6 + btnW, btnY, btnW, 18))
                    {
                        try
                        {
                            if (bagTab == 0) Service.gI().useItem((sbyte)2, (sbyte)1, (sbyte)bagSelected, (short)(-1));
                            else Service.gI().getItem((sbyte)5, (sbyte)bagSelected);
                        }
                        catch { }
                        GameCanvas.clearAllPointerEvent();
                        return true;
                    }
                }

                GameCanvas.clearAllPointerEvent();
                return true;
            }

            // Toggle modal panels
            if (showAutoMenu || showBossMenu || showSpecialMenu || showOptimizeMenu || showChatCommands)
            {
                int cols = 2;
                int btnH = 26;
                int w = Math.Min(GameCanvas.w - 20, 276);
                // itemCount must equal the label count of the open menu: 8 for Auto, Optimize and
                // Chat, 6 for Boss and Special. Otherwise the taps and the drawn buttons drift
                // apart.
                int itemCount = showAutoMenu ? 8 : (showOptimizeMenu || showChatCommands ? 8 : 6);
                int rows = (itemCount + cols - 1) / cols;
                int h = Math.Min(GameCanvas.h - 24, 38 + rows * (btnH + 6));
                int x = (GameCanvas.w - w) / 2;
                int y = (GameCanvas.h - h) / 2 + 8;

                // Close X header hit
                if (Hit(x + w - 26, y, 26, 24))
                {
                    CloseAllModals();
                    GameCanvas.clearAllPointerEvent();
                    return true;
                }

                int colW = (w - 20) / cols;
                int startX = x + 10;
                int startY = y + 26;

                for (int i = 0; i < itemCount; i++)
                {
                    int r = i / cols;
                    int c = i % cols;
                    int bx = startX + c * colW;
                    int by = startY + r * (btnH + 6);

                    if (Hit(bx + 2, by, colW - 4, btnH))
                    {
                        GameCanvas.clearAllPointerEvent();
                        if (showAutoMenu) HandleAutoAction(i);
                        else if (showBossMenu) HandleBossAction(i);
                        else if (showSpecialMenu) HandleSpecialAction(i);
                        else if (showOptimizeMenu) HandleOptimizeAction(i);
                        else if (showChatCommands) HandleChatCommandAction(i);
                        return true;
                    }
                }

                GameCanvas.clearAllPointerEvent();
                return true;
            }

            // Mod button, as drawn in Paint: opens the mod hub.
            if (GameCanvas.isPointerHoldIn(GetModBtnX(), 4, 26, 26))
            {
                // Runs only when no modal is open. It tests the same 26x26 square drawn by Paint,
                // with isPointerHoldIn instead of Hit.
                GameCanvas.clearAllPointerEvent();
                CloseAllModals();
                showModHub = true;
                return true;
            }

            // Top bar pixel-coordinate touch/tap detection
            int barRight = GetTopBarRight();
            int barY = 4;

            // Collapsible + Tab System
            if (topBarCollapsed)
            {
                // Collapsed arrow hit area (expand back to tab layout)
                if (GameCanvas.isPointerHoldIn(barRight - 17, barY + 1, 20, 24))
                {
                    // The collapsed arrow's box is 20x24 around the arrow, which is drawn 12 px
                    // wide.
                    topBarCollapsed = false;
                    GameCanvas.clearAllPointerEvent();
                    return true;
                }
            }
            else
            {
                if (activeTopTab == 0)
                {
                    // STATE 0: Quick buttons (Donate, Vòng Quay, Phúc Lợi)
                    int iconSize = 26;
                    int gap = 4;
                    int x = barRight;

                    // The same right-to-left order as PaintTopBar: i=0 is Donate, 1 the wheel, 2
                    // the milestone board and 3 switches to the functions tab.
                    for (int i = 0; i < 4; i++)
                    {
                        x -= iconSize;
                        if (GameCanvas.isPointerHoldIn(x, barY, iconSize, iconSize))
                        {
                            GameCanvas.clearAllPointerEvent();
                            if (i == 0) OpenDonateModal();
                            else if (i == 1) RequestOpenTreasureWheel();
                            else if (i == 2) RequestOpenMilestoneBoard();
                            else if (i == 3) activeTopTab = 1; // Switch to Functions tab
                            return true;
                        }
                        x -= gap;
                    }

                    // Collapse arrow hit area
                    if (GameCanvas.isPointerHoldIn(x - 16, barY + 1, 18, 24))
                    {
                        topBarCollapsed = true;
                        GameCanvas.clearAllPointerEvent();
                        return true;
                    }
                }
                else
                {
                    // STATE 1: Functions buttons
                    int iconSize = 19;
                    int gap = 2;
                    int iconY = barY + 3;

                    int x = barRight;
                    for (int i = 0; i < 7; i++)
                    {
                        x -= iconSize;
                        if (GameCanvas.isPointerHoldIn(x, iconY, iconSize, iconSize))
                        {
                            GameCanvas.clearAllPointerEvent();
                            switch (i)
                            {
                                // Indices follow PaintTopBar's list: 0 toggles TanSat, 1..3 load
                                // the right, centre and left maps, 4 opens the native zone list, 5
                                // uses Porata and 6 uses a bag item.
                                case 0: PickMob.tanSat = !PickMob.tanSat; Notify("Tàn Sát: " + (PickMob.tanSat ? "BẬT" : "TẮT")); break;
                                case 1: Game1.Mod.XMAP.ManualXmap.GI().LoadMapRight(); break;
                                case 2: Game1.Mod.XMAP.ManualXmap.GI().LoadMapCenter(); break;
                                case 3: Game1.Mod.XMAP.ManualXmap.GI().LoadMapLeft(); break;
                                case 4: OpenZoneUI(); break;
                                case 5: ModFunc.GI().UsePorata(); break;
                                // Template 194 is preferred over 193. When neither is in the bag,
                                // a notice is shown instead.
                                case 6: if (!TryUseBagItem(194, 193)) Notify("Không có Capsule bay trong hành trang!"); break;
                            }
                            return true;
                        }
                        x -= gap;
                    }

                    // Back to Tab 0 icon (21px)
                    int tabIconSize = 21;
                    // The back icon's box is 21 px square, one pixel left of the last gap,
                    // matching PaintTopBar.
                    x -= (tabIconSize + 1);
                    if (GameCanvas.isPointerHoldIn(x, iconY - 1, tabIconSize, tabIconSize))
                    {
                        activeTopTab = 0;
                        GameCanvas.clearAllPointerEvent();
                        return true;
                    }

                    // Collapse arrow hit area
                    x -= 3; // Arrow gap
                    if (GameCanvas.isPointerHoldIn(x - 16, barY + 1, 18, 24))
                    {
                        topBarCollapsed = true;
                        GameCanvas.clearAllPointerEvent();
                        return true;
                    }
                }
            }
            // Returning false lets the game handle the tap normally.
            return false;
        }

        /// <summary>
        /// Indices match hubLabels in PaintModHubModal. The caller has already hidden the hub, so
        /// each case just sets the next modal's flag.
        /// </summary>
        private static void HandleModHubAction(int idx)
        {
            switch (idx)
            {
                case 0: // Menu Auto
                    showAutoMenu = true;
                    break;
                case 1: // Săn BOSS
                    showBossMenu = true;
                    break;
                case 2: // Túi Lưới
                    bagTab = 0; bagPage = 0; bagSelected = 0;
                    showGridBag = true;
                    break;
                case 3: // Đặc Biệt
                    showSpecialMenu = true;
                    break;
                case 4: // Tối Ưu/Ẩn
                    showOptimizeMenu = true;
                    break;
                case 5: // Lệnh Chat
                    showChatCommands = true;
                    break;
            }
        }

        /// <summary>
        /// Turning goback on records the current map, zone and position, which Update then returns
        /// to. Turning it off keeps the old coordinates.
        /// </summary>
        private static void ToggleGoback()
        {
            PickMob.isGoBack = !PickMob.isGoBack;
            if (PickMob.isGoBack)
            {
                Game1.Char? myChar = Game1.Char.myCharz();
                PickMob.mapGoback = TileMap.mapID;
                PickMob.zoneGoback = TileMap.zoneID;
                if (myChar != null)
                {
                    PickMob.xGoback = myChar.cx;
                    PickMob.yGoback = myChar.cy;
                }
            }
            Notify("Goback Tọa Độ: " + (PickMob.isGoBack ? "BẬT" : "TẮT"));
        }

        /// <summary>
        /// Indices match the labels in PaintAutoModal. Cases 6 and 7 close this menu before opening
        /// another screen.
        /// </summary>
        private static void HandleAutoAction(int idx)
        {
            ModFunc? modFunc = ModFunc.GI();
            switch (idx)
            {
                case 0: // Auto Attack
                    modFunc?.ToggleAutoAttack();
                    Notify("Tự Đánh: " + ((modFunc != null && modFunc.autoAttack) ? "BẬT" : "TẮT"));
                    break;
                case 1: // Tàn Sát
                    PickMob.tanSat = !PickMob.tanSat;
                    Notify("Tàn Sát: " + (PickMob.tanSat ? "BẬT" : "TẮT"));
                    break;
                case 2: // Goback
                    ToggleGoback();
                    break;
                case 3: // Auto Revive
                    isAutoRevive = !isAutoRevive;
                    Notify("Tự Động Hồi Sinh: " + (isAutoRevive ? "BẬT" : "TẮT"));
                    break;
                case 4: // <10% HP
                    isAutoPeanHp10 = !isAutoPeanHp10;
                    // The bean toggles are mirrored into ModFunc, so both this class's Update and
                    // ModFunc see the same setting.
                    if (modFunc != null) modFunc.autoBeanHpBelow10 = isAutoPeanHp10;
                    Notify("Auto Đậu <10% HP: " + (isAutoPeanHp10 ? "BẬT" : "TẮT"));
                    break;
                case 5: // <10% KI
                    isAutoPeanKi10 = !isAutoPeanKi10;
                    if (modFunc != null) modFunc.autoBeanMpBelow10 = isAutoPeanKi10;
                    Notify("Auto Đậu <10% KI: " + (isAutoPeanKi10 ? "BẬT" : "TẮT"));
                    break;
                case 6: // Mở Xmap Nhanh
                    showAutoMenu = false;
                    Game1.Mod.XMAP.XmapController.ShowXmapMenu();
                    break;
                case 7: // Đổi Khu Nhanh
                    showAutoMenu = false;
                    OpenZoneUI();
                    break;
            }
        }

        /// <summary>
        /// Indices match PaintBossModal. Cases 4 and 5 hand off to the native boss list and the
        /// zone list.
        /// </summary>
        private static void HandleBossAction(int idx)
        {
            switch (idx)
            {
                case 0: // Kẻ Đường BOSS
                    isLineToBoss = !isLineToBoss;
                    Notify("Kẻ Đường Tới BOSS: " + (isLineToBoss ? "BẬT" : "TẮT"));
                    break;
                case 1: // Focus BOSS
                    isFocusBoss = !isFocusBoss;
                    Notify("Focus BOSS: " + (isFocusBoss ? "BẬT" : "TẮT"));
                    break;
                case 2: // Auto Né BOSS
                    isAutoDodgeBoss = !isAutoDodgeBoss;
                    Notify("Auto Né BOSS: " + (isAutoDodgeBoss ? "BẬT" : "TẮT"));
                    break;
                case 3: // Tự Động Dò BOSS
                    isAutoDoBoss = !isAutoDoBoss;
                    // Each toggle restarts the zone scan from zone 0.
                    doBossNextZone = 0;
                    Notify("Tự Động Dò BOSS: " + (isAutoDoBoss ? "BẬT (quét khu 0..14)" : "TẮT"));
                    break;
                case 4: // Danh Sách BOSS
                    showBossMenu = false;
                    if (GameCanvas.panel != null)
                    {
                        GameCanvas.panel.setTypeBossesInfo();
                        GameCanvas.panel.show();
                    }
                    break;
                case 5: // Đổi Khu Nhanh
                    showBossMenu = false;
                    OpenZoneUI();
                    break;
            }
        }

        private static void HandleSpecialAction(int idx)
        {
            // Indices match PaintSpecialModal. Cases 2..5 close the menu. The gold and crystal
            // actions post their notice even when the call throws.
            ModFunc? modFunc = ModFunc.GI();
            switch (idx)
            {
                case 0: // Mở Xmap Nhanh
                    showSpecialMenu = false;
                    Game1.Mod.XMAP.XmapController.ShowXmapMenu();
                    break;
                case 1: // Vượt Địa Hình
                    isVuotDiaHinh = !isVuotDiaHinh;
                    Notify("Vượt Địa Hình: " + (isVuotDiaHinh ? "BẬT" : "TẮT"));
                    break;
                case 2: // Auto Bán Vàng
                    showSpecialMenu = false;
                    try { modFunc?.BanVang(); } catch { }
                    Notify("Đã kích hoạt Bán Vàng");
                    break;
                case 3: // Auto Pha Lê Hóa
                    showSpecialMenu = false;
                    try { modFunc?.AutoPhaLe(); } catch { }
                    Notify("Đã kích hoạt Auto Pha Lê Hóa");
                    break;
                case 4: // Dùng Bông Tai
                    showSpecialMenu = false;
                    try { modFunc?.UsePorata(); } catch { }
                    break;
                case 5: // Quản Lý Acc
                    showSpecialMenu = false;
                    ModFunc.isOpenAccMAnager = true;
                    break;
            }
        }

        /// <summary>
        /// Indices match PaintOptimizeModal. Cases 2, 3, 5 and 6 delegate to ModFunc's toggles,
        /// which handle their own feedback.
        /// </summary>
        private static void HandleOptimizeAction(int idx)
        {
            switch (idx)
            {
                case 0: // Max FPS
                    // Cycles 60→120→144→240→60. Any other current value restarts at 60.
                    targetFps = targetFps == 60 ? 120 : (targetFps == 120 ? 144 : (targetFps == 144 ? 240 : 60));
                    try { Application.targetFrameRate = targetFps; } catch { }
                    Notify("Max FPS: " + targetFps);
                    break;
                case 1: // Tốc Độ Game
                    // Threshold comparisons rather than equality choose the next step, cycling
                    // 1.0→1.5→2.0→2.5→1.0. Time.timeScale receives the new value.
                    gameSpeed = gameSpeed < 1.4f ? 1.5f : (gameSpeed < 1.9f ? 2.0f : (gameSpeed < 2.4f ? 2.5f : 1.0f));
                    try { Time.timeScale = gameSpeed; } catch { }
                    Notify("Tốc Độ Game: " + gameSpeed.ToString("0.0") + "x");
                    break;
                case 2: // Ẩn Người
                    ModFunc.changeStatusAnPlayer();
                    break;
                case 3: // Ẩn Hào Quang
                    ModFunc.changeStatusHidePowerAura();
                    break;
                case 4: // Giảm Dung Lượng
                    ModFunc.GiamDungLuong = !ModFunc.GiamDungLuong;
                    Notify("Giảm Dung Lượng: " + (ModFunc.GiamDungLuong ? "BẬT" : "TẮT"));
                    break;
                case 5: // Logo Game
                    ModFunc.changeStatusLogo();
                    break;
                case 6: // Hiện ID
                    ModFunc.changeStatusShowID();
                    break;
                case 7: // Tắt hiệu ứng túi đồ khi mở
                    isDisableBagEffect = !isDisableBagEffect;
                    Notify("Tắt H.Ứng Túi: " + (isDisableBagEffect ? "BẬT" : "TẮT"));
                    break;
            }
        }

        private static void HandleChatCommandAction(int idx)
        {
            // Indices match the labels in PaintChatCommandsModal. Cases repeat the Auto and Boss
            // toggles with their own notice texts.
            ModFunc? modFunc = ModFunc.GI();
            switch (idx)
            {
                case 0: // -> ak
                    modFunc?.ToggleAutoAttack();
                    Notify("Tự Đánh: " + ((modFunc != null && modFunc.autoAttack) ? "BẬT" : "TẮT"));
                    break;
                case 1: // -> ts
                    PickMob.tanSat = !PickMob.tanSat;
                    Notify("Tàn Sát: " + (PickMob.tanSat ? "BẬT" : "TẮT"));
                    break;
                case 2: // -> gb
                    ToggleGoback();
                    break;
                case 3: // -> hs
                    isAutoRevive = !isAutoRevive;
                    Notify("Tự Hồi Sinh: " + (isAutoRevive ? "BẬT" : "TẮT"));
                    break;
                case 4: // -> boss
                    isAutoDoBoss = !isAutoDoBoss;
                    doBossNextZone = 0;
                    Notify("Tự Dò BOSS: " + (isAutoDoBoss ? "BẬT" : "TẮT"));
                    break;
                case 5: // -> kb
                    isLineToBoss = !isLineToBoss;
                    Notify("Kẻ Đường BOSS: " + (isLineToBoss ? "BẬT" : "TẮT"));
                    break;
                case 6: // -> vdh
                    isVuotDiaHinh = !isVuotDiaHinh;
                    Notify("Vượt Địa Hình: " + (isVuotDiaHinh ? "BẬT" : "TẮT"));
                    break;
                case 7: // -> an
                    ModFunc.changeStatusAnPlayer();
                    break;
            }
        }

        // --- Data classes ---

        private class RewardItem
        {
            /// <summary>
            /// One reward of a milestone entry. Its options come from the trailing block of the
            /// board packet and stay empty without one.
            /// </summary>
            public short itemId;
            public int quantity;
            public readonly List<(int optId, int param)> options = new List<(int optId, int param)>();
        }

        private class MilestoneEntry
        {
            /// <summary>
            /// Status uses the values drawn by PaintMilestoneModal: 1 claimable, 2 claimed,
            /// anything else locked.
            /// </summary>
            public int milestone;
            public string label;
            public sbyte status;
            public readonly List<RewardItem> rewards = new List<RewardItem>();
        }

        private class MilestoneTab
        {
            /// <summary>
            /// One tab of the board, with its point total and entries in packet order, which is
            /// also the claim index sent to the server.
            /// </summary>
            public string tabName;
            public int currentPoint;
            public readonly List<MilestoneEntry> entries = new List<MilestoneEntry>();
        }

        private class WheelRewardMeta
        {
            /// <summary>
            /// Metadata for the wheel reward at the same index in wheelRewards, used to open
            /// previews with real options.
            /// </summary>
            public short itemId;
            public int quantity;
            public readonly List<(int optId, int param)> options = new List<(int optId, int param)>();
        }

        private class WheelMilestone
        {
            /// <summary>
            /// iconIds and quantities are index-aligned, one pair per reward of a wheel milestone
            /// target.
            /// </summary>
            public int target;
            public readonly List<short> iconIds = new List<short>();
            public readonly List<int> quantities = new List<int>();
        }
    }
}
