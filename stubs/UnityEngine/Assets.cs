// Stand-in for the Unity engine (not rebuilt): bundled resources, textures, JSON, web requests and
// the UI's text and input fields.
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using StbImageSharp;

namespace UnityEngine
{
    /// <summary>
    /// Resources/PATH.txt loads as a TextAsset and Resources/PATH.png as a Texture2D, from beside
    /// the program.
    /// </summary>
    public static class Resources
    {
        public static Object Load(string path) {
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            if(File.Exists(file + ".txt")) {
                return new TextAsset { text = File.ReadAllText(file + ".txt") };
            }
            Texture2D texture = new Texture2D(1, 1);
            return File.Exists(file + ".png") && texture.LoadImage(File.ReadAllBytes(file + ".png")) ? texture : null;
        }

        public static T Load<T>(string path) where T : Object => Load(path) as T;
    }

    public class TextAsset : Object
    {
        public string text { get; internal set; }
    }

    public enum TextureFormat { RGBA32 }

    /// <summary>
    /// Pixel y counts from the bottom row; reads outside the texture are clamped to its edges.
    /// </summary>
    public class Texture2D : Object
    {
        Color[] pixels;

        public Texture2D(int width, int height) { Resize(width, height); }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }

        public int width { get; private set; }
        public int height { get; private set; }

        void Resize(int w, int h) {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }

        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }

        public Color GetPixel(int x, int y) => pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];

        public void Apply() { }

        /// <summary>
        /// Decodes PNG or JPEG bytes, whose top row comes first, into this texture.
        /// </summary>
        internal bool LoadImage(byte[] data) {
            ImageResult image;
            try {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch(Exception) {
                return false;
            }
            Resize(image.Width, image.Height);
            for(int i = 0; i < pixels.Length; i++) {
                int s = ((height - 1 - i / width) * width + i % width) * 4;
                pixels[i] = new Color(image.Data[s] / 255f, image.Data[s + 1] / 255f, image.Data[s + 2] / 255f, image.Data[s + 3] / 255f);
            }
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => tex.LoadImage(data);
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
    }

    /// <summary>
    /// Fetches the URL in the background; it always finishes, with empty text on failure.
    /// </summary>
    public class WWW
    {
        volatile bool done;
        string result = "";

        public WWW(string url) {
            Task.Run(() => {
                try {
                    Uri uri = new Uri(url);
                    result = uri.IsFile ? File.ReadAllText(uri.LocalPath) : new HttpClient().GetStringAsync(uri).Result;
                }
                catch(Exception e) {
                    Debug.LogError(e.Message);
                }
                done = true;
            });
        }

        public bool isDone => done;
        public string text => result;

        /// <summary>
        /// Nothing native is held here.
        /// </summary>
        public void Dispose() { }
    }
}

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text = "";
    }

    public class InputField : Component
    {
        public string text = "";
    }
}
