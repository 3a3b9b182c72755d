// Stand-in for UnityEngine (Unity engine): Time, advanced by the frame loop by a fixed frame time.
namespace UnityEngine
{
    public static class Time
    {
        public static float timeScale = 1f, fixedDeltaTime = 0.02f;
        static double t, ut; // sums kept in double so that timers don't drift
        public static float time { get { return (float)t; } }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get { return (float)ut; } }
        public static float unscaledDeltaTime { get; private set; }
        public static float smoothDeltaTime { get { return deltaTime; } }
        public static float realtimeSinceStartup { get { return unscaledTime; } } // simulated: frames x frame time
        public static int frameCount { get; private set; }

        internal static void Advance(float frame)
        {
            frameCount++;
            unscaledDeltaTime = frame;
            ut += frame;
            deltaTime = frame * timeScale;
            t += deltaTime;
        }

        internal static void Reset()
        {
            timeScale = 1f; fixedDeltaTime = 0.02f;
            t = ut = 0; deltaTime = unscaledDeltaTime = 0f;
            frameCount = 0;
        }
    }
}
