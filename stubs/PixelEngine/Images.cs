// Stand-in for the author's engine (PixelEngine): colours, images, fonts and the small maths
// helpers. Nothing is drawn; images keep their pixels in a Unity Texture2D.
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using UnityEngine;
using Color = UnityEngine.Color;
using Vector2 = Microsoft.Xna.Framework.Vector2;
using Vector4 = Microsoft.Xna.Framework.Vector4;

namespace PixelEngine
{
    /// <summary>
    /// An 8-bit RGBA colour. Multiplying by a float scales the colour channels and keeps alpha.
    /// </summary>
    public struct PixColor
    {
        public byte R, G, B, A;

        public PixColor(int r, int g, int b)
            : this(r, g, b, 255)
        {
        }

        public PixColor(int r, int g, int b, int a)
        {
            R = (byte)r;
            G = (byte)g;
            B = (byte)b;
            A = (byte)a;
        }

        /// <summary>Channels from 0 to 1.</summary>
        public PixColor(float r, float g, float b, float a)
        {
            R = ToByte(r);
            G = ToByte(g);
            B = ToByte(b);
            A = ToByte(a);
        }

        private static byte ToByte(float value)
        {
            return (byte)Math.Round(value.Saturate() * 255);
        }

        public static PixColor Black { get { return new PixColor(0, 0, 0); } }
        public static PixColor White { get { return new PixColor(255, 255, 255); } }
        public static PixColor Yellow { get { return new PixColor(255, 255, 0); } }
        public static PixColor Transparent { get { return new PixColor(0, 0, 0, 0); } }

        public static PixColor operator *(PixColor c, float f)
        {
            return new PixColor(c.R * f / 255f, c.G * f / 255f, c.B * f / 255f, c.A / 255f);
        }

        /// <summary>Hue in degrees, saturation and value from 0 to 1.</summary>
        public static PixColor FromHSV(float h, float s, float v)
        {
            h = ((h % 360) + 360) % 360 / 60f;
            int sector = (int)Math.Floor(h) % 6;
            float f = h - (float)Math.Floor(h);
            float p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
            switch (sector)
            {
                case 0: return new PixColor(v, t, p, 1f);
                case 1: return new PixColor(q, v, p, 1f);
                case 2: return new PixColor(p, v, t, 1f);
                case 3: return new PixColor(p, q, v, 1f);
                case 4: return new PixColor(t, p, v, 1f);
                default: return new PixColor(v, p, q, 1f);
            }
        }

        /// <summary>Hue, saturation and value, each from 0 to 1.</summary>
        public void GetHSV(out float h, out float s, out float v)
        {
            float r = R / 255f, g = G / 255f, b = B / 255f;
            float max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
            float delta = max - min;
            v = max;
            s = max > 0 ? delta / max : 0;
            if (delta == 0) h = 0;
            else if (max == r) h = ((g - b) / delta + 6) % 6;
            else if (max == g) h = (b - r) / delta + 2;
            else h = (r - g) / delta + 4;
            h /= 6;
        }

        public Color ToNativeColor()
        {
            return new Color(R / 255f, G / 255f, B / 255f, A / 255f);
        }

        public static PixColor FromNativeColor(Color color)
        {
            return new PixColor(color.r, color.g, color.b, color.a);
        }

        public Vector4 ToVector4()
        {
            return new Vector4(R / 255f, G / 255f, B / 255f, A / 255f);
        }
    }

    public static class PixUtil
    {
        public static float Clamp(float value, float min, float max)
        {
            return Math.Min(Math.Max(value, min), max);
        }

        /// <summary>A modulo that is never negative, e.g. Mod(-1, 3) is 2.</summary>
        public static int Mod(int value, int modulus)
        {
            return ((value % modulus) + modulus) % modulus;
        }

        public static float Saturate(this float value)
        {
            return Clamp(value, 0, 1);
        }

        public static float ToDegrees(float radians)
        {
            return radians * 180f / (float)Math.PI;
        }

        public static float ToRadians(float degrees)
        {
            return degrees * (float)Math.PI / 180f;
        }

        /// <summary>The same angle in the range 0 to 2 pi.</summary>
        public static float ToPositiveAngle(float radians)
        {
            float full = 2 * (float)Math.PI;
            return ((radians % full) + full) % full;
        }
    }

    /// <summary>
    /// An image over a Unity texture. Width and Height are the size it is drawn at. The PixColor
    /// data runs top row first; the Color32 data is the texture's own, bottom row first.
    /// </summary>
    public class PixImage
    {
        public PixImage(Texture2D texture)
        {
            Texture = texture;
            Width = texture.width;
            Height = texture.height;
        }

        public Texture2D Texture { get; set; }

        /// <summary>The manifest name the image was loaded under, if any.</summary>
        public string Name { get; internal set; }

        public int Width { get; set; }
        public int Height { get; set; }

        public int ActualWidth { get { return Texture.width; } }

        /// <summary>Images are whole textures here, so they start at the texture's corner.</summary>
        public int XOffset { get { return 0; } }
        public int YOffset { get { return 0; } }

        public static PixImage FromColorData(PixColor[] data, int width, int height)
        {
            var image = new PixImage(new Texture2D(width, height));
            image.SetData(data);
            return image;
        }

        public static PixImage FromColorData(Color32[] data, int width, int height)
        {
            var image = new PixImage(new Texture2D(width, height));
            image.SetData(data);
            return image;
        }

        public PixColor[] GetData()
        {
            var pixels = Texture.GetPixels32();
            int w = Texture.width, h = Texture.height;
            var data = new PixColor[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = pixels[x + (h - 1 - y) * w];
                    data[x + y * w] = new PixColor(c.r, c.g, c.b, c.a);
                }
            return data;
        }

        public void SetData(PixColor[] data)
        {
            int w = Texture.width, h = Texture.height;
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = data[x + y * w];
                    pixels[x + (h - 1 - y) * w] = new Color32(c.R, c.G, c.B, c.A);
                }
            Texture.SetPixels32(pixels);
        }

        public void SetData(Color32[] data)
        {
            Texture.SetPixels32(data);
        }
    }

    public static class PixImageGen
    {
        public static PixImage CreateRectangleImage(int width, int height, PixColor borderColor, PixColor fillColor)
        {
            return CreateRectangleImage(width, height, borderColor, 1, fillColor);
        }

        public static PixImage CreateRectangleImage(int width, int height, PixColor borderColor, int borderWidth, PixColor fillColor)
        {
            var data = new PixColor[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    bool border = x < borderWidth || y < borderWidth || x >= width - borderWidth || y >= height - borderWidth;
                    data[x + y * width] = border ? borderColor : fillColor;
                }
            return PixImage.FromColorData(data, width, height);
        }

        public static PixColor GetTexturePixel(PixColor[] data, int width, int x, int y)
        {
            return data[x + y * width];
        }

        public static void SetTexturePixel(PixColor[] data, int width, int x, int y, PixColor color)
        {
            data[x + y * width] = color;
        }

        public static void SetTexturePixel(Color32[] data, int width, int x, int y, PixColor color)
        {
            data[x + y * width] = new Color32(color.R, color.G, color.B, color.A);
        }
    }

    /// <summary>
    /// A font cut from an image: a grid of 16 x 6 glyph cells for the characters 32 to 127.
    /// </summary>
    public class PixFont
    {
        private readonly float scale;

        public PixFont(PixImage image, float scale)
        {
            FontImage = image;
            this.scale = scale;
        }

        public PixImage FontImage { get; private set; }

        private int CellWidth { get { return FontImage.ActualWidth / 16; } }
        private int CellHeight { get { return FontImage.Texture.height / 6; } }

        /// <summary>A character outside 32 to 127 gets the glyph of '?'.</summary>
        public Rectangle GetGlyph(char c)
        {
            int index = c - 32;
            if (index < 0 || index >= 96) index = '?' - 32;
            return new Rectangle(index % 16 * CellWidth, index / 16 * CellHeight, CellWidth, CellHeight);
        }

        public void MeasureString(StringBuilder text, out float height, out float charSpacing)
        {
            var size = MeasureString(text.ToString());
            height = size.Y;
            charSpacing = CellWidth * scale;
        }

        /// <summary>The size of a text, one line per '\n'.</summary>
        internal Vector2 MeasureString(string text)
        {
            var lines = (text ?? "").Split('\n');
            int longest = 0;
            foreach (var line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * CellWidth * scale, lines.Length * CellHeight * scale);
        }
    }

    /// <summary>The list of images the game loads: each a blank placeholder of the given size.</summary>
    public class ImageManifest
    {
        [XmlElement("Image")]
        public List<ImageManifestEntry> Images = new List<ImageManifestEntry>();
    }

    public class ImageManifestEntry
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public int Width;
        [XmlAttribute] public int Height;
    }
}

namespace PixelEngine.Api
{
    public static class UnityExtentions
    {
        public static UnityEngine.Vector3 ToUnityVector3(this Microsoft.Xna.Framework.Vector3 v)
        {
            return new UnityEngine.Vector3(v.X, v.Y, v.Z);
        }
    }
}
