// Stand-in for Unity's immediate-mode GUI, textures, sprites and fonts. Each GUI call is recorded
// for the frame so the host can show what was drawn.
using System.Globalization;

namespace UnityEngine
{
    public enum FontStyle
    {
        Bold
    }

    public enum TextAnchor
    {
        MiddleLeft,
        MiddleRight
    }

    public enum ScaleMode
    {
        ScaleToFit
    }

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    public sealed class GUIStyle
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static GUISkin skin = new GUISkin();

        private static void Record(string what, Rect where, string text)
        {
            Client.current.drawn.Add(new GuiCall { what = what, where = where, text = text });
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Record("Label", position, text);
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            Record("DrawTexture", position, image.name);
        }

        /// <summary>
        /// Returns the value, or, while the mouse is held inside the slider, the value under it.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            Record("HorizontalSlider", position, value.ToString(CultureInfo.InvariantCulture));
            Vector2 mouse = Client.current.mouse;
            // Leaving the rectangle while the mouse is held returns the passed value; Unity's
            // slider keeps following a drag that began inside it.
            if (!Client.current.mouseHeld || mouse.x < position.x || mouse.x > position.xMax ||
                mouse.y < position.y || mouse.y > position.yMax)
                return value;
            return leftValue + (mouse.x - position.x) / position.width * (rightValue - leftValue);
        }
    }

    public class Texture : Object
    {
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public enum FilterMode
    {
        Bilinear
    }

    public sealed class Texture2D : Texture
    {
        public int width;
        public int height;
        public FilterMode filterMode;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Pixels are not kept: nothing here draws them.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
        }

        public void Apply()
        {
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Accepts PNG bytes, taking the size from the IHDR header; anything else fails.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Unity's LoadImage also decodes JPG data and fills in the pixels; here only the size
            // is taken.
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data.Length < 24)
                return false;
            for (int i = 0; i < signature.Length; i++)
                if (data[i] != signature[i])
                    return false;
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            // All arguments are ignored and the sprite keeps no texture, unlike Unity's, which
            // holds the texture and rect.
            return new Sprite();
        }
    }

    public sealed class Font : Object
    {
        public Font(string name)
        {
            this.name = name;
        }
    }
}
