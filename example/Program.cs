// Plays the host: BepInEx loads the plug-in, then the stand-in game starts, shows its pre-game
// screens and runs a few in-game frames. The plug-in's log lines are printed as they come, and
// the last frame's text at the end.
using System;
using System.Linq;
using Game1;
using LordeTec;
using UnityEngine;

new Plugin().Load();

Main.Start();
MotherCanvas.checkZoomLevel(Screen.width, Screen.height);
GameCanvas.w = Screen.width / mGraphics.zoomLevel;
GameCanvas.h = Screen.height / mGraphics.zoomLevel;

SplashScr.LoadImg();
new SplashScr().paint(new mGraphics());
new LoginScr().paint(new mGraphics());

Game1.Char player = Game1.Char.myCharz();
player.cName = "Example";
player.cHP = player.cHPFull = 1000;
TileMap.mapName = "Example map";
TileMap.pxw = 1200;
TileMap.pxh = 600;

mGraphics frame = null;
for (int i = 0; i < 3; i++)
{
    frame = new mGraphics();
    GameScr.gI().update();
    GameScr.gI().paint(frame);
    GameScr.gI().updateKey();
}

Console.WriteLine($"Last frame ({GameCanvas.w}x{GameCanvas.h}, zoom {mGraphics.zoomLevel}):");
foreach (Drawn d in frame.drawn.Where(d => d.kind == "text"))
    Console.WriteLine($"  text \"{d.text}\" at {d.x},{d.y}");
