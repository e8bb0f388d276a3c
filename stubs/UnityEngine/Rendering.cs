// Stand-in for the Unity engine: rendering, sound, particles and animation. Nothing is drawn or
// heard; the state the code sets is kept. An Animator fires the animation events its clips hold
// (clipEvents, as data) when a clip plays: at once, or a given time into it.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Every camera sees everything: a renderer is visible while it is active and enabled,
    /// and tells its object so (OnBecameVisible / OnBecameInvisible).</summary>
    public class Renderer : Behaviour
    {
        public bool isVisible { get { return isActiveAndEnabled; } }

        void OnEnable()
        {
            go.SendMessage("OnBecameVisible", SendMessageOptions.DontRequireReceiver);
        }

        void OnDisable()
        {
            go.SendMessage("OnBecameInvisible", SendMessageOptions.DontRequireReceiver);
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class CanvasRenderer : Component
    {
        public Color color = Color.white;

        public void SetColor(Color c)
        {
            color = c;
        }
    }

    /// <summary>No projection: screen points are world points.</summary>
    public class Camera : Behaviour
    {
        public RenderTexture targetTexture;

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return position;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            return position;
        }

        public void Render()
        {
        }
    }

    public static class Gizmos
    {
        public static Color color;

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }
    }

    public class ParticleSystem : Component
    {
        public bool enableEmission = true;
        public float emissionRate;
        public Color startColor = Color.white;

        public void Emit(int count)
        {
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1, pitch = 1;

        public void Play()
        {
        }

        public void PlayOneShot(AudioClip clip)
        {
        }
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullCompletely }

    public class Animator : Behaviour
    {
        /// <summary>Stand-in data: clip (trigger name, "" for the entry clip) → the animation
        /// events it fires, sent as messages to this object: at once, or "Event@1.5" that many
        /// seconds into the clip (while the object stays active).</summary>
        public Dictionary<string, string[]> clipEvents = new Dictionary<string, string[]>();
        readonly List<KeyValuePair<float, string>> pending = new List<KeyValuePair<float, string>>();
        public float speed = 1;
        public AnimatorCullingMode cullingMode;

        public void SetTrigger(string name)
        {
            Play(name);
        }

        public void ResetTrigger(string name)
        {
        }

        public void SetBool(string name, bool value)
        {
        }

        void OnEnable()
        {
            Play("");
        }

        void OnDisable()
        {
            pending.Clear();
        }

        void Play(string clip)
        {
            string[] events;
            if (clipEvents.TryGetValue(clip, out events))
                foreach (var e in events)
                {
                    int at = e.IndexOf('@');
                    if (at < 0)
                        go.SendMessage(e, SendMessageOptions.DontRequireReceiver);
                    else
                        pending.Add(new KeyValuePair<float, string>(Time.time + float.Parse(e.Substring(at + 1), System.Globalization.CultureInfo.InvariantCulture), e.Substring(0, at)));
                }
        }

        void Update()
        {
            foreach (var e in pending.Where(x => Time.time >= x.Key).ToList())
            {
                pending.Remove(e);
                go.SendMessage(e.Value, SendMessageOptions.DontRequireReceiver);
            }
        }
    }

    public class Animation : Behaviour
    {
        public AnimationClip clip;

        public bool Play()
        {
            return clip != null;
        }
    }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    /// <summary>There is no clipboard: Copy does nothing.</summary>
    public class TextEditor
    {
        public GUIContent content;

        public void SelectAll()
        {
        }

        public void Copy()
        {
        }
    }
}
