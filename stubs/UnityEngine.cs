// Stand-in for the Unity engine: the objects, textures and sprites that the plugin makes. There is
// no renderer here, so nothing is drawn; PNG data is decoded for real by StbImageSharp.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        // Frees the engine's copy of the object; this stand-in holds none.
        public static void Destroy(Object obj) { }
    }

    public class MonoBehaviour : Object
    {
    }

    public enum TextureFormat { RGBA32 }

    public enum TextureWrapMode { Clamp }

    public class Texture2D : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        // Uploads the pixels to the graphics card in Unity; this stand-in has none.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            try
            {
                ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                tex.width = image.Width;
                tex.height = image.Height;
                return true;
            }
            catch (Exception)
            {
                // Unity leaves the texture as it was and answers false for data it cannot decode.
                return false;
            }
        }
    }

    public struct Rect
    {
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height) { this.width = width; this.height = height; }
    }

    public struct Vector2
    {
        public Vector2(float x, float y) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            Sprite sprite = new Sprite();
            sprite.texture = texture;
            sprite.rect = rect;
            return sprite;
        }
    }
}
