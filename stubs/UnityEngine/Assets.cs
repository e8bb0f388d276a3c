// Stand-in for the Unity engine: assets. Text files are real; art, sound and clips are blank
// placeholders that carry only a name and the few numbers the code reads.
namespace UnityEngine
{
    public class TextAsset : Object
    {
        public string text { get; internal set; } = "";

        /// <summary>As in Unity, the text itself.</summary>
        public override string ToString()
        {
            return text;
        }
    }

    public class Sprite : Object
    {
        public Rect rect { get { return new Rect(0, 0, 100, 100); } }
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        readonly int w = 100, h = 100;

        public Texture2D()
        {
        }

        public Texture2D(int width, int height)
        {
            w = width;
            h = height;
        }

        public int width { get { return w; } }
        public int height { get { return h; } }

        public void ReadPixels(Rect source, int destX, int destY)
        {
        }

        public void Apply()
        {
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height)
        {
            return new RenderTexture();
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
        }
    }

    public class AudioClip : Object
    {
    }

    public class AnimationClip : Object
    {
        public float length { get { return 1; } }
    }
}
