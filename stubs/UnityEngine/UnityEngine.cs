// Unity 引擎的替身（不是 Unity，Unity 在这里拿不到）：只有本项目调用到的成员，够游戏脚本跑起来。
// 引擎自己的那部分（帧循环、协程、延时销毁）由 Engine.Step 推进，每调一次走一帧。
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        // 到时间（t 秒游戏时间后，最早在本帧末）才真正移除
        public static void Destroy(Object obj, float t = 0f) => Engine.pendingDestroys.Add((obj, Engine.clock + t));
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Engine.objects.Add(this);
        }

        // 和 Unity 一样：组件一加上就调它的 Awake
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            // Only Awake runs here. This stub never calls Start, unlike Unity, which calls Start
            // before a component's first Update.
            Engine.Call(c, "Awake");
            return c;
        }

        /// <summary>
        /// In this stub, GetComponent&lt;Transform&gt;() gives null because the transform is not
        /// kept in components, unlike Unity, which returns the object's Transform.
        /// </summary>
        public T GetComponent<T>() where T : Component => components.Find(c => c is T) as T;
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            co.Resume();
            if (!co.done) Engine.routines.Add(co);
            return co;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        private object waitingFor;
        private float resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal bool Ready => waitingFor is Coroutine c ? c.done : Engine.clock >= resumeAt;

        // 跑到下一个 yield
        internal void Resume()
        {
            if (!routine.MoveNext())
            {
                done = true;
                return;
            }
            waitingFor = routine.Current;
            if (waitingFor is WaitForSeconds w) resumeAt = Engine.clock + w.seconds;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    // 引擎的帧循环：设 Time.deltaTime → 调每个存活 MonoBehaviour 的 Update → 续跑协程 → 销毁到期物体
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        internal static readonly List<(Object obj, float at)> pendingDestroys = new List<(Object, float)>();
        internal static float clock;

        // 场景里还活着的物体
        public static IReadOnlyList<GameObject> Objects => objects;

        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            clock += deltaTime;
            foreach (var go in objects.ToArray())
                foreach (var c in go.components.ToArray())
                    Call(c, "Update");

            foreach (var co in routines.ToArray())
            {
                if (!co.Ready) continue;
                co.Resume();
                if (co.done) routines.Remove(co);
            }

            foreach (var d in pendingDestroys.ToArray())
            {
                if (d.at > clock) continue;
                pendingDestroys.Remove(d);
                // In this stub, a destroyed Component leaves the queue with no effect, unlike
                // Unity, which removes that component from its object.
                if (!(d.obj is GameObject go)) continue;
                objects.Remove(go);
                routines.RemoveAll(co => co.owner.gameObject == go);
            }
        }

        internal static void Call(Component c, string method) =>
            c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public class SpriteRenderer : Component
    {
        public bool flipX { get; set; }
        public int sortingOrder { get; set; }
    }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Component
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        // 没有画面：只记下当前播的状态名
        public string currentState { get; private set; }
        public void Play(string stateName) => currentState = stateName;
    }

    public class AudioClip : Object { }

    public class AudioSource : Component
    {
        // 这里没有喇叭：打印片段名，跑一遍就看得出会听到什么
        public void PlayOneShot(AudioClip clip) => System.Console.WriteLine($"[音效] {clip.name}");
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public Vector3 normalized
        {
            get
            {
                var m = (float)System.Math.Sqrt(sqrMagnitude);
                return m > 1e-5f ? this * (1f / m) : zero;
            }
        }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }
        public static int CeilToInt(float f) => (int)System.Math.Ceiling(f);
        // 恰好 .5 时取偶数（与 Unity 相同）
        public static int RoundToInt(float f) => (int)System.Math.Round(f, System.MidpointRounding.ToEven);
    }

    public static class Random
    {
        private static readonly System.Random rng = new System.Random();

        // 0~1，含两端
        public static float value => (float)rng.Next(0, 16777217) / 16777216f;
        // 整数版不含上界
        public static int Range(int minInclusive, int maxExclusive) => rng.Next(minInclusive, maxExclusive);
    }

    [System.AttributeUsage(System.AttributeTargets.Field)]
    public class HeaderAttribute : System.Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [System.AttributeUsage(System.AttributeTargets.Field)]
    public class TooltipAttribute : System.Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    [System.AttributeUsage(System.AttributeTargets.Field)]
    public class RangeAttribute : System.Attribute
    {
        public RangeAttribute(float min, float max) { }
    }
}
