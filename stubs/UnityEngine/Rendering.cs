/*
 * Stand-in for Unity's cameras, renderers, textures and immediate-mode GUI (UnityEngine). Cameras
 * are orthographic and look along +z; GUI calls record what this frame drew so the host can print
 * it. Nothing is rendered.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 1,
        DontUnloadUnusedAsset = 2
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum TextAnchor
    {
        UpperLeft,
        MiddleCenter
    }

    public enum ScaleMode
    {
        StretchToFill
    }

    public class Texture : Object
    {
        public int width;
        public int height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }
    }

    /// <summary>
    /// A texture that keeps its pixels.
    /// </summary>
    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors)
        {
            _pixels = (Color32[])colors.Clone();
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    /// <summary>
    /// An orthographic camera at its transform, looking along +z; pixel sizes come from its target
    /// texture, or the screen.
    /// </summary>
    public sealed class Camera : Component
    {
        public float orthographicSize = 5f;
        public RenderTexture targetTexture;

        public static Camera main => Resources.FindObjectsOfTypeAll<Camera>()
            .FirstOrDefault(camera => camera.gameObject.activeInHierarchy);

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        private float PixelsPerUnit => pixelHeight / (2f * orthographicSize);

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 offset = position - transform.position;
            return new Vector3(
                pixelWidth * 0.5f + offset.x * PixelsPerUnit,
                pixelHeight * 0.5f + offset.y * PixelsPerUnit,
                offset.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return transform.position + new Vector3(
                (position.x - pixelWidth * 0.5f) / PixelsPerUnit,
                (position.y - pixelHeight * 0.5f) / PixelsPerUnit,
                position.z);
        }
    }

    public class Renderer : Component
    {
        /// <summary>
        /// A unit quad at the transform, scaled by localScale.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, transform.localScale);
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class CanvasGroup : Component
    {
    }

    public sealed class GUIContent
    {
        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    public sealed class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize = 12;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
        }

        /// <summary>
        /// One font size wide per character and 1.2 font sizes high per line.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = content.text.Split('\n');
            return new Vector2(lines.Max(line => line.Length) * fontSize, lines.Length * fontSize * 1.2f);
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle box = new GUIStyle();
        public GUIStyle label = new GUIStyle();
    }

    /// <summary>
    /// Records each box, label and texture drawn this frame, with its rect.
    /// </summary>
    public static class GUI
    {
        public static readonly List<(string kind, Rect rect, string content)> drawn =
            new List<(string kind, Rect rect, string content)>();

        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white;

        public static void Box(Rect position, string text, GUIStyle style)
        {
            drawn.Add(("box", position, text));
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            drawn.Add(("label", position, text));
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            drawn.Add(("texture", position, image.name));
        }
    }
}
