// The start: it stands in for Unity's player and for the scene files, which are not written. It
// does the host's part and no more: lays out the objects each scene holds, wires the buttons to
// the methods the scenes would call, feeds typed input and runs frames on the engine stand-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Holds the button wiring of the scene now loaded. Each scene builder clears it through Reset and
/// then fills it, and Command looks names up in it, so a name wired only in an earlier scene is no
/// longer found.
/// </summary>
public static class Program
{
    static readonly Dictionary<string, Action> clicks = new Dictionary<string, Action>();
    /// <summary>
    /// These are the names that have a scripted press or release. Any other name given to down or
    /// up only adds to or removes from Input.held, which Input.GetButton reads.
    /// </summary>
    static readonly Dictionary<string, Action> downs = new Dictionary<string, Action>();
    static readonly Dictionary<string, Action> ups = new Dictionary<string, Action>();
    /// <summary>
    /// These objects have no Text or InputField for Show to list, so Show reports whether each is
    /// shown or hidden.
    /// </summary>
    static readonly List<GameObject> switched = new List<GameObject>();

    /// <summary>
    /// The first argument is the build index to start in (0 Login, 1 Menu, 2 Level, by the order of
    /// Builders). Commands are read until input ends, and a failing command prints its message
    /// while the loop goes on.
    /// </summary>
    public static void Main(string[] args) {
        Start(args.Length > 0 ? int.Parse(args[0]) : 0);
        for(string line; (line = Console.ReadLine()) != null;) {
            try {
                Console.Write(Command(line));
            }
            catch(Exception e) {
                Console.WriteLine("cannot " + line + ": " + e.Message);
            }
        }
    }

    /// <summary>
    /// A phone with a gyroscope, starting in the given scene.
    /// </summary>
    public static void Start(int scene) {
        SystemInfo.supportsGyroscope = true;
        // An index into this array is the build index that SceneManager.LoadScene and Engine.Load
        // take.
        SceneManager.Builders = new Action[] { Login, Menu, Level };
        // The scene is built at once, but its behaviours' Start runs only in the first frame.
        Engine.Load(scene);
    }

    public static string Command(string line) {
        // The line is split into at most three parts, so typed text keeps its spaces: "type mail a
        // b" gives the text "a b".
        string[] word = line.Split(' ', 3);
        switch(word[0]) {
            case "type":
                // This takes the first InputField whose object has that name. If there is none,
                // First throws and Main reports the error. With no text given, the field is
                // emptied.
                Object.FindObjectsOfType(typeof(InputField)).Cast<InputField>().First(f => f.gameObject.name == word[1])
                    .text = word.Length > 2 ? word[2] : "";
                break;
            case "click":
                clicks[word[1]]();
                break;
            case "down":
                if(!downs.TryGetValue(word[1], out Action down)) {
                    down = () => Input.held.Add(word[1]);
                }
                down();
                break;
            case "up":
                if(!ups.TryGetValue(word[1], out Action up)) {
                    up = () => Input.held.Remove(word[1]);
                }
                up();
                break;
            case "gyro":
                // Only the z rotation rate is set. It is parsed with the invariant culture, so
                // "0.5" reads the same on every machine, and the value stays until the next gyro
                // command.
                Input.gyro.rotationRateUnbiased = new Vector3(0, 0, float.Parse(word[1], CultureInfo.InvariantCulture));
                break;
            case "frames":
                // A count of 0 or less runs no frame.
                for(int i = int.Parse(word[1]); i > 0; i--) {
                    Engine.Frame();
                    // Room for background work (downloads, Firebase's callbacks), as a real frame has.
                    Thread.Sleep(1);
                }
                break;
            case "show":
                return Show();
            case "find":
                return Find(word[1]);
            default:
                throw new ArgumentException("no such command");
        }
        return "";
    }

    static string Show() {
        StringBuilder s = new StringBuilder("scene " + SceneManager.GetActiveScene().buildIndex + "\n");
        foreach(Object o in Object.FindObjectsOfType(typeof(Component))) {
            if(o is Text text) {
                s.Append(text.gameObject.name + ": " + text.text + "\n");
            }
            if(o is InputField field) {
                s.Append(field.gameObject.name + ": " + field.text + "\n");
            }
        }
        foreach(GameObject g in switched) {
            s.Append(g.name + ": " + (g.activeSelf ? "shown" : "hidden") + "\n");
        }
        return s.ToString();
    }

    static string Find(string prefix) {
        StringBuilder s = new StringBuilder();
        // This lists every object whose name starts with the prefix, for example "Wall" matches
        // Wall0 to Wall3.
        foreach(GameObject g in Object.FindObjectsOfType(typeof(GameObject)).Cast<GameObject>().Where(g => g.name.StartsWith(prefix))) {
            Vector3 p = g.transform.position, f = g.transform.forward;
            // This is the heading in degrees about y. Atan2(x, z) gives 0 for +z and 90 for +x,
            // and adding 360 before the remainder maps -90 (facing -x) to 270.
            double yaw = (Math.Atan2(f.x, f.z) * 180 / Math.PI + 360) % 360;
            // This is the SpriteRenderer's colour, else the Renderer's material colour, else null.
            // Only exact red, green or white get a name, and null matches none.
            Color? color = g.GetComponent<SpriteRenderer>()?.color ?? g.GetComponent<Renderer>()?.material.color;
            string name = color.Equals(Color.red) ? " red" : color.Equals(Color.green) ? " green" : color.Equals(Color.white) ? " white" : "";
            // Coordinates get at most two decimals and yaw one; the cube at (0, 1, 0) facing +z
            // prints "PlayerCube: 0 1 0 0".
            s.Append(string.Format(CultureInfo.InvariantCulture, "{0}: {1:0.##} {2:0.##} {3:0.##} {4:0.#}{5}\n",
                g.name, p.x, p.y, p.z, yaw, name));
        }
        return s.ToString();
    }

    static GameObject Create(string name, float x, float y, float z, float scale) {
        GameObject g = new GameObject(name);
        g.transform.position = new Vector3(x, y, z);
        g.transform.localScale = new Vector3(scale, scale, scale);
        return g;
    }

    static Text Label(string name) => new GameObject(name).AddComponent<Text>();

    static GameObject Switched(string name) {
        GameObject g = new GameObject(name);
        switched.Add(g);
        return g;
    }

    /// <summary>
    /// Each builder calls this first, so names from the previous scene don't stay wired to
    /// destroyed objects.
    /// </summary>
    static void Reset() {
        clicks.Clear();
        downs.Clear();
        ups.Clear();
        switched.Clear();
    }

    static void Login() {
        Reset();
        user login = new GameObject("Login").AddComponent<user>();
        login.mail = new GameObject("mail").AddComponent<InputField>();
        login.pw = new GameObject("pw").AddComponent<InputField>();
        clicks["login"] = login.OnButtonClick;
    }

    static void Menu() {
        Reset();
        loadScript menu = new GameObject("Menu").AddComponent<loadScript>();
        menu.m_sceneIndex = 2;
        for(int i = 0; i < 4; i++) {
            // This copies the value per pass, so each lambda keeps its own 0 to 3 rather than the
            // shared loop variable, which ends at 4.
            int difficulty = i;
            clicks["difficulty" + i] = () => menu.SetDifficulty(difficulty);
        }
        clicks["play"] = menu.SetButtonScreenChange;
    }

    static void Level() {
        Reset();
        GameObject floor = new GameObject("Floor");
        floor.AddComponent<MeshRenderer>();
        trackingSystem tracking = floor.AddComponent<trackingSystem>();
        tracking.floor = floor;
        tracking.walls = Enumerable.Range(0, 4).Select(i => new GameObject("Wall" + i)).ToArray();

        GameObject cube = Create("PlayerCube", 0, 1, 0, 1);
        cube.AddComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezePositionY;
        // Only objects with both a Rigidbody and a BoxCollider are tested against other boxes, so
        // every collision in this scene involves the cube.
        cube.AddComponent<BoxCollider>();
        movePlayer player = cube.AddComponent<movePlayer>();
        player.m_maxm_speedVal = 1500;
        player.m_acc = 400;
        player.lifesText = Label("Lifes");
        tracking.track = cube.transform;
        downs["front"] = player.SetFrontButton;
        ups["front"] = player.ResetFrontButton;
        downs["back"] = player.SetBackButton;
        ups["back"] = player.ResetBackButton;

        Create("Camera", 0, 4, -6, 1).AddComponent<moveCamera>().playerObj = cube.transform;

        // The templates are parked at y -50 and -100. With the cube held at 1, the obstacle is 101
        // apart in y against a reach of 1.5, so it never overlaps the cube there.
        GameObject checkpoint = Create("CheckpointTemplate", 0, -50, 0, 1);
        checkpoint.AddComponent<MeshRenderer>();
        checkpoint.AddComponent<Checkpoint>();
        GameObject obstacle = Create("ObstacleTemplate", 0, -100, 0, 2);
        obstacle.AddComponent<MeshRenderer>();
        obstacle.AddComponent<BoxCollider>();

        tracking.checkpointsText = Label("Checkpoints");
        tracking.scoreTextLocal = Label("ScoreLocal");
        tracking.scoreText = Label("Score");
        tracking.finishPanel = Switched("FinishPanel");
        tracking.scorePanel = Switched("ScorePanel");
        tracking.pauseButton = Switched("PauseButton");

        // This is a second loadScript, apart from the Menu's, with index 1, which is the Menu
        // scene in Builders.
        loadScript pause = new GameObject("Pause").AddComponent<loadScript>();
        pause.m_sceneIndex = 1;
        pause.panel = Switched("PausePanel");
        clicks["pause"] = pause.PauseGame;
        clicks["resume"] = pause.ResumeGame;
        clicks["quit"] = pause.QuitGame;
    }
}
