// Stand-in for the Unity engine (not rebuilt): the player loop that a host runs one frame at a
// time, scene loading, and the engine's static services (time, input, device, network, log).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<(MonoBehaviour owner, IEnumerator routine, int frame, float wake)> routines =
            new List<(MonoBehaviour, IEnumerator, int, float)>();
        static readonly HashSet<(BoxCollider, BoxCollider)> touching = new HashSet<(BoxCollider, BoxCollider)>();
        static readonly MainThread mainThread = new MainThread();
        internal static int pendingScene = -1;
        static int frameCount;

        /// <summary>
        /// Destroys every object of the scene, calling OnDestroy, and has the host's builder lay
        /// out scene i.
        /// </summary>
        public static void Load(int scene) {
            foreach(GameObject g in objects) {
                g.components.OfType<MonoBehaviour>().ToList().ForEach(b => Call(b, "OnDestroy"));
                g.dead = true;
            }
            objects.Clear();
            routines.Clear();
            touching.Clear();
            SceneManager.buildIndex = scene;
            SceneManager.Builders[scene]();
        }

        /// <summary>
        /// One frame of 1/60 s times Time.timeScale, in Unity's order: posted work, Start, physics,
        /// Update, coroutines, LateUpdate; a scene load asked for during it happens at its end.
        /// </summary>
        public static void Frame() {
            SynchronizationContext host = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(mainThread);
            try {
                Time.time += Time.deltaTime;
                frameCount++;
                while(mainThread.posted.TryDequeue(out (SendOrPostCallback callback, object state) post)) {
                    post.callback(post.state);
                }
                for(List<MonoBehaviour> fresh; (fresh = Behaviours(false)).Count > 0;) {
                    foreach(MonoBehaviour b in fresh) {
                        b.started = true;
                        Call(b, "Start");
                    }
                }
                Physics();
                Behaviours(true).ForEach(b => Call(b, "Update"));
                foreach(var r in routines.ToList()) {
                    if(r.frame < frameCount && Time.time >= r.wake && routines.Remove(r)) {
                        Resume(r.owner, r.routine);
                    }
                }
                Behaviours(true).ForEach(b => Call(b, "LateUpdate"));
                if(pendingScene >= 0) {
                    int scene = pendingScene;
                    pendingScene = -1;
                    Load(scene);
                }
            }
            finally {
                SynchronizationContext.SetSynchronizationContext(host);
            }
        }

        static List<MonoBehaviour> Behaviours(bool started) =>
            objects.Where(g => g.activeSelf && !g.dead).SelectMany(g => g.components.OfType<MonoBehaviour>())
                .Where(b => b.started == started).ToList();

        /// <summary>
        /// An exception in a script is logged and the frame goes on.
        /// </summary>
        static void Call(MonoBehaviour b, string method, params object[] args) {
            try {
                b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(b, args);
            }
            catch(TargetInvocationException e) {
                Debug.LogError(e.InnerException);
            }
        }

        /// <summary>
        /// Runs a coroutine to its next yield: null and anything but WaitForSeconds wait a frame.
        /// </summary>
        internal static void Resume(MonoBehaviour owner, IEnumerator routine) {
            try {
                if(!owner.destroyed && routine.MoveNext()) {
                    float wake = routine.Current is WaitForSeconds w ? Time.time + w.seconds : 0;
                    routines.Add((owner, routine, frameCount, wake));
                }
            }
            catch(Exception e) {
                Debug.LogError(e);
            }
        }

        /// <summary>
        /// Bodies move by velocity; a body's box that starts to overlap another box sends
        /// OnCollisionEnter to the behaviours of both objects.
        /// </summary>
        static void Physics() {
            List<GameObject> active = objects.Where(g => g.activeSelf).ToList();
            foreach(Rigidbody rb in active.Select(g => g.GetComponent<Rigidbody>()).Where(rb => rb != null)) {
                if(rb.constraints == RigidbodyConstraints.FreezePositionY) {
                    rb.velocity.y = 0;
                }
                rb.position = rb.position + rb.velocity * Time.deltaTime;
            }
            List<BoxCollider> boxes = active.Select(g => g.GetComponent<BoxCollider>()).Where(c => c != null).ToList();
            foreach(BoxCollider body in boxes.Where(c => c.GetComponent<Rigidbody>() != null)) {
                foreach(BoxCollider other in boxes.Where(c => !ReferenceEquals(c, body))) {
                    Vector3 d = body.transform.position - other.transform.position;
                    Vector3 reach = (body.transform.localScale + other.transform.localScale) * 0.5f;
                    bool overlap = Math.Abs(d.x) < reach.x && Math.Abs(d.y) < reach.y && Math.Abs(d.z) < reach.z;
                    if(!overlap) {
                        touching.Remove((body, other));
                    }
                    else if(touching.Add((body, other))) {
                        foreach(MonoBehaviour b in body.gameObject.components.Concat(other.gameObject.components).OfType<MonoBehaviour>()) {
                            Call(b, "OnCollisionEnter", new Collision());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The main thread's context: what is posted to it runs at the start of the next frame.
        /// </summary>
        class MainThread : SynchronizationContext
        {
            internal readonly ConcurrentQueue<(SendOrPostCallback, object)> posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) { posted.Enqueue((d, state)); }
        }
    }

    public static class Time
    {
        public static float timeScale = 1;
        public static float deltaTime => timeScale / 60;
        public static float time { get; internal set; }
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    public static class Input
    {
        /// <summary>
        /// The buttons that the host holds down.
        /// </summary>
        public static readonly HashSet<string> held = new HashSet<string>();
        public static Gyroscope gyro { get; } = new Gyroscope();

        public static bool GetButton(string buttonName) => held.Contains(buttonName);
    }

    public class Gyroscope
    {
        public bool enabled;
        public Vector3 rotationRateUnbiased;
    }

    public static class SystemInfo
    {
        public static bool supportsGyroscope;
    }

    public enum NetworkReachability { NotReachable, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        public static NetworkReachability internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }

        public static void LogError(object message) { Console.WriteLine(message); }

        public static void LogFormat(string format, params object[] args) { Console.WriteLine(format, args); }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        /// <summary>
        /// The host's builder of each scene, by build index.
        /// </summary>
        public static Action[] Builders;
        internal static int buildIndex;

        public static void LoadScene(int sceneBuildIndex) { Engine.pendingScene = sceneBuildIndex; }

        public static Scene GetActiveScene() => new Scene { buildIndex = buildIndex };
    }
}

namespace UnityEngine.Networking
{
    // Only named by a using in the scripts.
    class Placeholder { }
}
