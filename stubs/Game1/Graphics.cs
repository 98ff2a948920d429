// Stand-in for the game's drawing layer (Game1: mGraphics, mFont, Image, SmallImage, mSystem,
// Paint). Nothing is rendered: a graphics object keeps what it was asked to draw, in order and
// in its translated position, so a run can read a frame.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Game1
{
    /// <summary>
    /// One thing drawn: kind is text, icon, image, fillRect, drawRect or line. A line keeps its end
    /// point in w and h; an icon keeps its id in text.
    /// </summary>
    public record Drawn(string kind, string text, int x, int y, int w, int h, int color, Image img = null);

    public class mGraphics
    {
        public static int zoomLevel = 1;
        public const int HCENTER = 1;
        public const int VCENTER = 2;

        public readonly List<Drawn> drawn = new List<Drawn>();
        internal int translateX;
        internal int translateY;
        private int color;

        public void setClip(int x, int y, int w, int h) { }
        public void translate(int x, int y) { translateX += x; translateY += y; }
        public void setColor(int rgb) { color = rgb; }
        public void setColor(int rgb, float alpha) { color = rgb; }
        public void fillRect(int x, int y, int w, int h) { Add("fillRect", null, x, y, w, h, color); }
        public void drawRect(int x, int y, int w, int h) { Add("drawRect", null, x, y, w, h, color); }
        public void drawLine(int x1, int y1, int x2, int y2) { Add("line", null, x1, y1, x2 + translateX, y2 + translateY, color); }
        public void drawImage(Image img, int x, int y, int anchor) { Add("image", null, x, y, img?.w ?? 0, img?.h ?? 0, color, img); }
        public void drawImageScale(Image img, int x, int y, int w, int h, int transform) { Add("image", null, x, y, w, h, color, img); }

        internal void Add(string kind, string text, int x, int y, int w, int h, int rgb, Image img = null)
        {
            drawn.Add(new Drawn(kind, text, x + translateX, y + translateY, w, h, rgb, img));
        }
    }

    /// <summary>
    /// Measures text plainly: every character is 5 px wide.
    /// </summary>
    public class mFont
    {
        public const int LEFT = 0;
        public const int RIGHT = 1;
        public const int CENTER = 2;

        public static readonly mFont tahoma_7_green2 = new mFont(0x00C000);
        public static readonly mFont tahoma_7_grey = new mFont(0x808080);
        public static readonly mFont tahoma_7_red = new mFont(0xFF0000);
        public static readonly mFont tahoma_7_white = new mFont(0xFFFFFF);
        public static readonly mFont tahoma_7_yellow = new mFont(0xFFFF00);
        public static readonly mFont tahoma_7b_dark = new mFont(0x202020);
        public static readonly mFont tahoma_7b_green2 = new mFont(0x00C000);
        public static readonly mFont tahoma_7b_white = new mFont(0xFFFFFF);
        public static readonly mFont tahoma_7b_yellow = new mFont(0xFFFF00);

        public readonly int color;

        public mFont(int color)
        {
            this.color = color;
        }

        public void drawString(mGraphics g, string st, int x, int y, int align)
        {
            g.Add("text", st, x, y, getWidth(st), 10, color);
        }

        public void drawString(mGraphics g, string st, int x, int y, int align, mFont shadow)
        {
            drawString(g, st, x, y, align);
        }

        public int getWidth(string st)
        {
            return st.Length * 5;
        }

        /// <summary>
        /// Splits text into lines at spaces so that each line fits the width where it can.
        /// </summary>
        public Il2CppStringArray splitFontArray(string src, int lineWidth)
        {
            List<string> lines = new List<string>();
            string line = "";
            foreach (string word in src.Split(' '))
            {
                string next = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && getWidth(next) > lineWidth)
                {
                    lines.Add(line);
                    next = word;
                }
                line = next;
            }
            lines.Add(line);
            return new Il2CppStringArray(lines.ToArray());
        }
    }

    public class Image
    {
        public Texture2D texture;
        public int w;
        public int h;

        public int getWidth() { return w; }

        /// <summary>
        /// Makes an image of a PNG's size, read from its header; other data gives null.
        /// </summary>
        public static Image createImage(Il2CppStructArray<byte> data)
        {
            byte[] bytes = data.items;
            if (bytes.Length < 24 || bytes[0] != 0x89 || bytes[1] != (byte)'P' || bytes[2] != (byte)'N' || bytes[3] != (byte)'G')
                return null;
            int w = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16));
            int h = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20));
            return new Image { texture = new Texture2D(w, h), w = w, h = h };
        }
    }

    public class SmallImage
    {
        public static void drawSmallImage(mGraphics g, int id, int x, int y, int transform, int anchor)
        {
            g.Add("icon", id.ToString(), x, y, 0, 0, 0);
        }
    }

    public class mSystem
    {
        public static long currentTimeMillis()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// The game's own assets can't be had here, so every path gives an image with no texture.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Image loadImage(string path)
        {
            return new Image();
        }
    }

    public class Paint
    {
        public static Image imgLogo;
    }
}
