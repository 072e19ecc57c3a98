// Stand-in for the game engine's Time (UnityEngine); advanced by EngineLoop.Frame.
namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; private set; }

        internal static void Advance(float dt) { deltaTime = dt; }
    }
}
