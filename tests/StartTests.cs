/*
 * Drives the mod through its xUnit tests: loading must attach every Harmony patch and log it, the
 * window size is restored and saved around resizes, a custom logo replaces the game's images, and
 * connections are moved off the old server address. Each test calls Host.Reset first so shared
 * static state (log, screen, panels, singletons) starts clean, and the order of steps inside a
 * test matters because later assertions read state earlier steps left behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Game1;
using Game1.Assets.src.g;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace LordeTec.Tests
{
    public class StartTests
    {
        [Fact]
        public void Load_applies_every_patch_and_logs_it()
        {
            Host.Reset();
            // Every public static method on GamePatches that carries a HarmonyPatch attribute
            // counts as a patch, found by reflection rather than by a hand-kept list.
            var patches = typeof(Plugin).Assembly.GetType("LordeTec.GamePatches")
                .GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
            foreach (MethodInfo patch in patches)
            {
                // The method's attributes are merged into one target (declaring type, name,
                // argument types), then the live patch info for that target must list this exact
                // method as a prefix, postfix or finalizer.
                HarmonyMethod target = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromMethod(patch));
                Patches applied = Harmony.GetPatchInfo(AccessTools.Method(target.declaringType, target.methodName, target.argumentTypes));
                Assert.Contains(applied.Prefixes.Concat(applied.Postfixes).Concat(applied.Finalizers), p => p.PatchMethod == patch);
            }
            // The count pins the patch set, so adding or removing a patch method means changing 42
            // here.
            Assert.Equal(42, patches.Count);
            // Log order is checked: the load line with the assets folder under the app base
            // directory comes first, the Harmony line second.
            Assert.Contains("[LordeTec] Loaded. AssetsRoot=" + Path.Combine(AppContext.BaseDirectory, "ValrolioAssets"), Host.Log[0]);
            Assert.Contains("[LordeTec] Harmony patches applied", Host.Log[1]);
        }

        [Fact]
        public void Start_takes_a_saved_size_that_fits_and_a_resize_saves_the_new_one()
        {
            Host.Reset();
            string saved = Path.Combine(AppContext.BaseDirectory, "valrolio_window_size.txt");
            // A saved 1280x720 fits inside the 1600x900 monitor, so Start is expected to use it as
            // it stands.
            File.WriteAllText(saved, "1280x720");
            Display.main.systemWidth = 1600;
            Display.main.systemHeight = 900;

            Main.Start();
            Assert.Equal((1280, 720), (Screen.width, Screen.height));
            Assert.Contains(Host.Log, l => l.EndsWith("Wide PC window applied: 1280x720 (monitor=1600x900)"));

            // At 1100x640 the zoom level becomes 2 and the new size replaces the saved file.
            Screen.SetResolution(1100, 640, false);
            Main.HandleWindowResize();
            Assert.Equal(2, mGraphics.zoomLevel);
            Assert.Equal("1100x640", File.ReadAllText(saved));
            // Under 960x540 or fullscreen, the size is not saved.
            Screen.SetResolution(900, 500, false);
            Main.HandleWindowResize();
            Screen.SetResolution(1600, 900, true);
            Main.HandleWindowResize();
            Assert.Equal("1100x640", File.ReadAllText(saved));
            File.Delete(saved);

            // The zoom threshold sits at a width of 800: 800x600 gives 2 and 799x600 gives 1.
            MotherCanvas.checkZoomLevel(800, 600);
            Assert.Equal(2, mGraphics.zoomLevel);
            MotherCanvas.checkZoomLevel(799, 600);
            Assert.Equal(1, mGraphics.zoomLevel);
            // Off PC the zoom stays 1 even at 1366x820, and isPC is set back so later tests see
            // the PC path.
            Main.isPC = false;
            MotherCanvas.checkZoomLevel(1366, 820);
            Main.isPC = true;
            Assert.Equal(1, mGraphics.zoomLevel);
        }

        [Fact]
        public void Custom_logo_replaces_the_games_logos_on_every_screen()
        {
            Host.Reset();
            // Painting the login screen is what pushes the loaded logos into the game's own image
            // fields checked below.
            ModFunc.GI().LoadLogoImages();
            ModFunc.GI().LoadLogoGif();
            new LoginScr().paint(new mGraphics());
            Image small = ModFunc.logo;
            Image big = ModFunc.imgLogoBig;
            Assert.Equal((120, 240), (small.w, big.w));
            Assert.Same(big, Game1.Paint.imgLogo);
            Assert.Same(big, RegisterScreen.imgTitle);
            for (int i = 0; i < ModFunc.logos.Length; i++) Assert.Same(small, ModFunc.logos[i]);
            Assert.Same(big, ModFunc.GI().GetCurrentLogoImage());

            // The image loaders return the custom logo only for logo paths, while other images
            // such as the chest logo or an item image load normally.
            Assert.Same(big, GameCanvas.loadImage("res/GameLogo.png"));
            Assert.Same(big, GameCanvas.loadImageRMS("logo1"));
            Assert.Same(small, mSystem.loadImage("UI\\Logo\\1"));
            Image chest = GameCanvas.loadImage("img/logoruong.png");
            Image other = mSystem.loadImage("img/item.png");
            Assert.False(chest == big || chest == small || other == big || other == small);

            // In game the small logo is kept between the mod button (ends at 178) and the top bar
            // (starts at 509), half its width off each.
            Host.Frame();
            Assert.Same(small, ModFunc.GI().GetCurrentLogoImage());
            var g = new mGraphics();
            // With the 120-px small logo, a request at x=0 is pushed right to 178+60=238 and one
            // at x=683 is pulled left to 509-4-60=445, keeping a 4-px gap before the top bar.
            ModFunc.GI().PaintLogoGif(g, 0, 5, 0);
            ModFunc.GI().PaintLogoGif(g, 683, 5, 0);
            Assert.Equal(new[] { (178 + 60, small), (509 - 4 - 60, small) }, g.drawn.Select(d => (d.x, d.img)));
            Assert.Contains(Host.Log, l => l.EndsWith("Custom logo loaded: sm=True, big=True, hd=True"));
        }

        [Fact]
        public void Connections_and_the_server_list_leave_the_old_address()
        {
            Host.Reset();
            // Connecting to the old address goes to the replacement host on the same port; an
            // empty host and a URL holding the old address are redirected too, while an unrelated
            // host is left alone.
            Session_ME.gI().connect("203.0.113.10", 14445);
            Assert.Equal(("203.0.113.20", 14445), (Session_ME.gI().host, Session_ME.gI().port));
            Session_ME.gI().connect("", 14445);
            Assert.Equal("203.0.113.20", Session_ME.gI().host);
            Session_ME2.gI().connect("tcp://203.0.113.10:80", 80);
            Assert.Equal("203.0.113.20", Session_ME2.gI().host);
            Session_ME2.gI().connect("198.51.100.7", 80);
            Assert.Equal("198.51.100.7", Session_ME2.gI().host);

            // Only an exact match of the old address is replaced in the server list, so the entry
            // with a prefix character stays; the web link is cleared on painting both the server
            // list and the login screen.
            ServerListScreen.address = new[] { "203.0.113.10", "x203.0.113.10", "198.51.100.7" };
            ServerListScreen.linkweb = "http://old.example";
            new ServerListScreen().paint(new mGraphics());
            Assert.Equal(new[] { "203.0.113.20", "x203.0.113.10", "198.51.100.7" }, ServerListScreen.address);
            Assert.Equal("", ServerListScreen.linkweb);
            ServerListScreen.linkweb = "http://old.example";
            new LoginScr().paint(new mGraphics());
            Assert.Equal("", ServerListScreen.linkweb);
        }
    }
}
