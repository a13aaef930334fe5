// Stand-in for the Unity engine's drawing: GL, Gizmos, renderers, materials, shaders and textures
// are inert; a screenshot is a blank placeholder image.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>
    /// Every GL call is empty here, so nothing is drawn, unlike Unity, where these calls issue
    /// immediate-mode geometry.
    /// </summary>
    public class GL
    {
        public const int LINES = 1;
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Vertex(Vector3 v) { }
        public static void Color(Color c) { }
        public static void LoadOrtho() { }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
    }

    public sealed class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
    }

    public class Texture : Object { }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// The constructor keeps no size or format, and SetPixel and Apply are empty, so this
        /// texture never holds pixels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipmap) { }
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader here, unlike Unity, where Find returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = new Vector2(1, 1);
        /// <summary>
        /// The named-property setters ignore their values and the getters give fixed defaults, so a
        /// value set by name never reads back. SetPass draws nothing and always reports true.
        /// </summary>
        public Texture GetTexture(string propertyName) { return null; }
        public void SetTexture(string propertyName, Texture value) { }
        public Vector2 GetTextureOffset(string propertyName) { return new Vector2(0, 0); }
        public void SetTextureOffset(string propertyName, Vector2 value) { }
        public Vector2 GetTextureScale(string propertyName) { return new Vector2(1, 1); }
        public void SetTextureScale(string propertyName, Vector2 value) { }
        public void SetInt(string propertyName, int value) { }
        public bool SetPass(int pass) { return true; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material material { get; set; } = new Material(Shader.Find("Diffuse"));
    }

    public sealed partial class Application
    {
        /// <summary>Writes a blank placeholder image (a PNG of the screen's size) where the screenshot would go.</summary>
        public static void CaptureScreenshot(string filename)
        {
            int w = Screen.width, h = Screen.height;
            byte[] raw = new byte[h * (1 + 3 * w)];
            MemoryStream idat = new MemoryStream();
            using (ZLibStream z = new ZLibStream(idat, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
            using (FileStream f = File.Create(filename))
            {
                f.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                byte[] header = new byte[13];
                WriteBigEndian(header, 0, w);
                WriteBigEndian(header, 4, h);
                header[8] = 8; // bit depth
                header[9] = 2; // colour type: RGB
                WriteChunk(f, "IHDR", header);
                WriteChunk(f, "IDAT", idat.ToArray());
                WriteChunk(f, "IEND", new byte[0]);
            }
        }

        static void WriteBigEndian(byte[] b, int offset, int v)
        {
            b[offset] = (byte)(v >> 24);
            b[offset + 1] = (byte)(v >> 16);
            b[offset + 2] = (byte)(v >> 8);
            b[offset + 3] = (byte)v;
        }

        static void WriteChunk(Stream s, string type, byte[] data)
        {
            byte[] chunk = new byte[12 + data.Length];
            WriteBigEndian(chunk, 0, data.Length);
            for (int i = 0; i < 4; i++) chunk[4 + i] = (byte)type[i];
            Array.Copy(data, 0, chunk, 8, data.Length);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++)
            {
                crc ^= chunk[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            WriteBigEndian(chunk, 8 + data.Length, (int)~crc);
            s.Write(chunk, 0, chunk.Length);
        }
    }
}
