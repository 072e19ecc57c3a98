// Not Unity API: the engine stand-in's frame loop, which the host example and the tests advance.
//   EngineLoop.Frame(): advances Time by 1/60 s; Start on behaviours not yet started; Update on enabled
//     behaviours of active objects; coroutines (each yield waits one frame); LateUpdate; then the
//     Destroy calls of this frame run (OnDisable + OnDestroy, object becomes == null).
//   EngineLoop.Quit(): the application-quit path: OnDisable on every live, enabled behaviour of active objects
//     (they stay disabled afterwards; setting enabled = true again re-enables one).
using System.Linq;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public static void Frame()
        {
            Time.Advance(1f / 60f);
            MonoBehaviour[] all = Object.LiveObjects().OfType<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour b in all)
                if (!b.destroyed && !b.started && b.isActiveAndEnabled) { b.started = true; Object.SendMessageTo(b, "Start"); }
            foreach (MonoBehaviour b in all) if (!b.destroyed && b.started && b.isActiveAndEnabled) Object.SendMessageTo(b, "Update");
            Coroutine.StepAll();
            foreach (MonoBehaviour b in all) if (!b.destroyed && b.started && b.isActiveAndEnabled) Object.SendMessageTo(b, "LateUpdate");
            Object.ProcessPendingDestroys();
        }

        public static void Quit()
        {
            foreach (Behaviour b in Object.LiveObjects().OfType<Behaviour>())
                if (!b.destroyed && b.isActiveAndEnabled) b.enabled = false;
        }
    }
}
