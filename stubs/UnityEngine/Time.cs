// Stand-in for the Unity engine: Time as a frame clock. Every frame advances 1/60 s, scaled by
// timeScale, so the timing of runs and tests repeats exactly.
namespace UnityEngine
{
    public static class Time
    {
        internal const float Step = 1f / 60f;

        public static float timeScale = 1;
        public static float fixedDeltaTime = 0.02f;
        public static float deltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get { return unscaledTime; } }
        public static int frameCount { get; private set; }

        internal static void Advance()
        {
            frameCount++;
            deltaTime = Step * timeScale;
            time += deltaTime;
            unscaledTime += Step;
        }

        internal static void Reset()
        {
            timeScale = 1;
            fixedDeltaTime = 0.02f;
            deltaTime = time = unscaledTime = 0;
            frameCount = 0;
        }
    }
}
