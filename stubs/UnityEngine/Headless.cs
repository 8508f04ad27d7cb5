// Stand-in for the engine's player loop: the harness that the host example and the tests drive.
// Not part of the engine's API; lives in UnityEngine.Headless so the mod never sees it.
using System;
using System.Collections.Generic;

namespace UnityEngine.Headless
{
    public static class Engine
    {
        public static float FrameTime = 1f / 90f;

        public static event Action FrameStarted, FixedStepped, FrameEnded;

        // One frame: time, fixed update + physics step, update, late update, then end-of-frame destroys.
        public static void Step(Action fixedUpdate, Action update, Action lateUpdate)
        {
            Time.deltaTime = Time.fixedDeltaTime = FrameTime;
            Time.time += FrameTime;
            Time.frameCount++;
            FrameStarted?.Invoke();
            fixedUpdate?.Invoke();
            Physics.Step(Time.fixedDeltaTime);
            FixedStepped?.Invoke();
            update?.Invoke();
            lateUpdate?.Invoke();
            FrameEnded?.Invoke();
            Object.FlushDestroyQueue();
        }

        // Live GameObjects, each parent before its children.
        public static IEnumerable<GameObject> SceneObjects => GameObject.SceneOrder();

        public static void DestroyImmediate(Object o) => Object.DestroyNow(o);
    }
}
