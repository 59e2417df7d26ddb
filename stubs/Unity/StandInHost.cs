// Stand-in for Unity's player loop, Time and scene management. StandInHost is the one entry a host
// uses to run frames: it is not part of Unity's API.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class StandInHost
    {
        internal static readonly List<GameObject> objects = [];
        private static readonly List<(Object obj, float due)> _pendingDestroys = [];

        /// <summary>The texts GUI.Label drew in the latest frame: the stand-in's screen.</summary>
        public static readonly List<string> ScreenTexts = [];

        /// <summary>
        /// One frame: advances Time, runs Update on every enabled behaviour of an active object,
        /// then OnGUI, then the destroys that are due, then clears this frame's input edges.
        /// </summary>
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            SendToActive("Update");
            ScreenTexts.Clear();
            SendToActive("OnGUI");
            foreach (var (obj, _) in _pendingDestroys.Where(p => p.due <= Time.time).ToList())
            {
                _pendingDestroys.RemoveAll(p => ReferenceEquals(p.obj, obj));
                DestroyNow(obj);
            }
            InputStandIn.EndFrame();
        }

        /// <summary>Destroys every object, those kept across scene loads included.</summary>
        public static void Reset()
        {
            DestroyRoots(keepDontDestroyOnLoad: false);
            _pendingDestroys.Clear();
            ScreenTexts.Clear();
        }

        /// <summary>Sends a message to every enabled behaviour of an active object, skipping any destroyed on the way.</summary>
        private static void SendToActive(string message)
        {
            foreach (var b in objects.SelectMany(o => o.components).OfType<MonoBehaviour>().ToList())
                if (Object.Alive(b) && b.enabled && b.gameObject.activeInHierarchy) b.Send(message);
        }

        private static void DestroyRoots(bool keepDontDestroyOnLoad)
        {
            foreach (var go in objects.ToList())
                if (go.transform.parent is null && !(keepDontDestroyOnLoad && go.dontDestroyOnLoad)) DestroyNow(go);
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (Object.Alive(obj)) _pendingDestroys.Add((obj, Time.time + delay));
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.Alive(obj)) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToList()) DestroyNow(c);
                go.transform.SetParent(null, false);
                objects.Remove(go);
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb) mb.Send("OnDestroy");
                c.gameObject.components.Remove(c);
            }
            obj.destroyed = true;
        }

        internal static void UnloadScene() => DestroyRoots(keepDontDestroyOnLoad: true);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene _active;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        /// <summary>Unloads every object not kept across loads, then raises activeSceneChanged.</summary>
        public static void LoadScene(string sceneName)
        {
            StandInHost.UnloadScene();
            var old = _active;
            _active = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(old, _active);
        }
    }
}
