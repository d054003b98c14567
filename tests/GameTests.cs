// What the game does, run through the start's scenes and frames on the engine stand-in, with the
// Firebase stand-in working in a temporary folder.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using Firebase.Auth;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The tests must run one at a time because they share static game state (Program, user,
/// loadScript, trackingSystem) and the FIREBASE_DIR variable. Each test instance gets a fresh
/// temporary folder, and Dispose deletes it with everything the game wrote there.
/// </summary>
public class GameTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    readonly string picture;

    /// <summary>
    /// Every stored index links to one copy of the shipped picture and checkpoints.
    /// </summary>
    public GameTests() {
        Environment.SetEnvironmentVariable("FIREBASE_DIR", dir);
        picture = Directory.CreateDirectory(Path.Combine(dir, "storage/dataset/picture")).FullName;
        foreach(string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "FirebaseData/storage/dataset/0000"))) {
            File.Copy(file, Path.Combine(picture, Path.GetFileName(file)));
        }
        // Links the indices 0000 to 0068 to the one picture folder. Whichever index sign-up picks,
        // it then reads the same image.png and checkpoints.
        for(int i = 0; i < 69; i++) {
            Directory.CreateSymbolicLink(Path.Combine(dir, "storage/dataset", i.ToString("0000")), picture);
        }
        // The game state is static and outlives each test, so the signed-in user, the network
        // state and the held keys are reset here.
        FirebaseAuth.DefaultInstance.SignOut();
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        Input.held.Clear();
    }

    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// Joins the output of each command in order. Only commands such as "show" give text, so the
    /// result is usually what the last "show" printed.
    /// </summary>
    static string Run(params string[] commands) => string.Concat(commands.Select(Program.Command));

    /// <summary>
    /// Steps one frame at a time until the condition holds, for at most 5000 frames. It returns
    /// quietly on timeout, so the assertion that follows is what fails.
    /// </summary>
    static void Until(Func<bool> done) {
        for(int i = 0; i < 5000 && !done(); i++) {
            Run("frames 1");
        }
    }

    static int Scene => SceneManager.GetActiveScene().buildIndex;

    static Transform Find(string name) => trackingSystem.GetGameObject(name).transform;

    /// <summary>
    /// Finds only active objects, because FindObjectsOfType skips inactive ones.
    /// </summary>
    static GameObject[] FindAll(string prefix) =>
        Object.FindObjectsOfType(typeof(GameObject)).Cast<GameObject>().Where(g => g.name.StartsWith(prefix)).ToArray();

    /// <summary>
    /// Reads database.json from disk on every call, so it sees what the game last saved under
    /// users/&lt;uid&gt;/sessions.
    /// </summary>
    JsonNode Sessions() => JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "database.json")))
        ["users"][user.auth.CurrentUser.UserId]["sessions"];

    /// <summary>
    /// Creates the account on first use and signs in on later calls. Both paths end when the menu
    /// scene 1 is active.
    /// </summary>
    static void SignUp(string password = "secret") {
        Program.Start(0);
        Run("frames 2", "type mail a@b.c", "type pw " + password, "click login");
        Until(() => Scene == 1);
    }

    static void Play(int difficulty) { Run("click difficulty" + difficulty, "click play", "frames 3"); }

    /// <summary>
    /// Puts the cube at the checkpoint's x and z at height 1. The two frames that follow let the
    /// game register the pass.
    /// </summary>
    static void Pass(string checkpoint) {
        Vector3 at = Find(checkpoint).position;
        Find("PlayerCube").position = new Vector3(at.x, 1, at.z);
        Run("frames 2");
    }

    static void Finish() {
        for(int i = 1; i < 8; i++) {
            Pass("Checkpoint " + i);
        }
        Pass("Last Checkpoint");
    }

    /// <summary>
    /// The loop is a square of the given half side; the cube stands on its index 7 facing index 1.
    /// </summary>
    static void AssertLevel(float half) {
        // Each row gives the x and z signs of one checkpoint. For example, with half 40,
        // Checkpoint 1 is at (-40, 3.5, 0) and Last Checkpoint is at (-40, 3.5, -40). The cube
        // starts at the last one and faces +z toward Checkpoint 1.
        float[,] corner = { { -1, 0 }, { -1, 1 }, { 0, 1 }, { 1, 1 }, { 1, 0 }, { 1, -1 }, { 0, -1 }, { -1, -1 } };
        for(int i = 0; i < 8; i++) {
            Transform checkpoint = Find(i == 7 ? "Last Checkpoint" : "Checkpoint " + (i + 1));
            Assert.Equal(new Vector3(corner[i, 0] * half, 3.5f, corner[i, 1] * half), checkpoint.position);
            Assert.Equal(i == 0 ? Color.green : Color.red, checkpoint.GetComponent<Renderer>().material.color);
        }
        Assert.Equal(new Vector3(-half, 1, -half), Find("PlayerCube").position);
        Assert.Equal(1, Find("PlayerCube").forward.z, 2);
        Texture2D floor = (Texture2D)Find("Floor").GetComponent<Renderer>().material.mainTexture;
        Assert.Equal(512, floor.width);
        // The 512-pixel floor texture matches walls 256 from the centre, with Wall3 512 long.
        Assert.Equal(new Vector3(51.2f, 1, 51.2f), Find("Floor").localScale);
        Assert.Equal(new Vector3(0, 0, 256), Find("Wall1").position);
        Assert.Equal(new Vector3(-256, 0, 0), Find("Wall3").position);
        Assert.Equal(new Vector3(512, 2.5f, 0.25f), Find("Wall3").localScale);
    }

    [Fact]
    public void SignUpOpensMenuWithNoSessionsPassed() {
        SignUp();
        Assert.Equal(1, Scene);
        Assert.Equal(0, user.currentSession);
        Assert.Contains("\"a@b.c\"", File.ReadAllText(Path.Combine(dir, "accounts.json")));
        Assert.Matches("^00[0-6][0-9]$", user.pic);
        Assert.Equal(File.ReadAllBytes(Path.Combine(picture, "image.png")), user.fileContents);
        Assert.EndsWith("/" + user.pic + "/ckpts.json", user.jsonURL.ToString());
    }

    [Fact]
    public void ReturningPlayerSignsInWithStoredCount() {
        SignUp();
        // Writes the count straight into the database. The second SignUp is a sign-in, and it must
        // read this value back.
        user.m_dbReference.Child("users").Child(user.auth.CurrentUser.UserId).Child("sessions").Child("sessions_passed").SetValueAsync(4L);
        SignUp();
        Assert.Equal(1, Scene);
        Assert.Equal(4, user.currentSession);
    }

    [Fact]
    public void LoginErrorsStayOnLoginScene() {
        SignUp();
        Program.Start(0);
        Run("frames 2", "type mail a@b.c", "click login");
        // A missing password, then a wrong one, each leave scene 0 with both fields cleared.
        Until(() => Run("show") == "scene 0\nmail: \npw: \n");
        Assert.Equal("scene 0\nmail: \npw: \n", Run("show"));

        Run("type mail a@b.c", "type pw wrong", "click login");
        Until(() => Run("show") == "scene 0\nmail: \npw: \n");
        Assert.Equal("scene 0\nmail: \npw: \n", Run("show"));

        // With no network, the login click does nothing at all: after 30 frames the fields still
        // hold what was typed.
        Application.internetReachability = NetworkReachability.NotReachable;
        Program.Start(0);
        Run("frames 2", "type mail a@b.c", "type pw secret", "click login", "frames 30");
        Assert.Equal("scene 0\nmail: a@b.c\npw: secret\n", Run("show"));
    }

    [Fact]
    public void MenuPlaysChosenDifficulty() {
        Program.Start(1);
        Play(3);
        Assert.Equal(2, Scene);
        Assert.Equal(3, loadScript.Difficulty);
    }

    [Fact]
    public void LevelSetsUpFromBundledResources() {
        // Starting at the level with no signed-in user leaves the bundled checkpoints, with half
        // side 40. Downloaded ones give 60.
        Program.Start(2);
        Run("frames 1");
        AssertLevel(40);
    }

    [Fact]
    public void LevelSetsUpFromDownloadedCheckpoints() {
        SignUp();
        Play(0);
        AssertLevel(60);

        // A checkpoint reply that takes over a second leaves the level on the bundled ones.
        TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        // The listener accepts the connection but never answers, so the download times out.
        user.jsonURL = new Uri("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/");
        Program.Start(1);
        Play(0);
        silent.Stop();
        AssertLevel(40);
    }

    [Fact]
    public void CubeMovesStopsTurnsAndStaysInside() {
        Program.Start(2);
        // From z -40, holding W for 60 frames moves the cube to between -35 and -30. The 60 frames
        // after release let it come to rest before the "front" button is measured.
        Run("frames 1", "down frontButtKeyW", "frames 60");
        Transform cube = Find("PlayerCube");
        Assert.InRange(cube.position.z, -35, -30);
        Run("up frontButtKeyW", "frames 60");
        Vector3 stopped = cube.position;
        Run("down front", "frames 30", "up front", "frames 60");
        Assert.InRange(cube.position.z, stopped.z + 1, stopped.z + 3);
        Assert.Equal(-40, cube.position.x);

        // After the gyro turn the cube faces -x. Driving from x -250 for 120 frames then stops it
        // exactly at the wall at -256.
        Run("gyro 0.9424778", "frames 10", "gyro 0");
        Assert.Equal(-1, cube.forward.x, 3);
        cube.position = new Vector3(-250, 1, 0);
        Run("down frontButtKeyW", "frames 120", "up frontButtKeyW");
        Assert.Equal(-256, cube.position.x);
    }

    [Fact]
    public void CameraFollowsSixBackThreeUp() {
        Program.Start(2);
        Run("frames 1", "down frontButtKeyW", "frames 120", "up frontButtKeyW", "frames 60");
        Vector3 cube = Find("PlayerCube").position;
        Vector3 camera = Find("Camera").position;
        Assert.Equal(cube.y + 3, camera.y, 3);
        Assert.Equal(6, (cube - camera).magnitude, 2);
        Assert.True(cube.z - camera.z > 5);
    }

    [Fact]
    public void CheckpointsInOrderFinishTheLevel() {
        SignUp();
        user.m_dbReference.Child("users").Child(user.auth.CurrentUser.UserId).Child("current_score").SetValueAsync(1234L);
        Play(0);
        // Checkpoint 2 out of order is ignored and the count stays empty. Checkpoint 1 then shows
        // 7 left.
        Pass("Checkpoint 2");
        Assert.Contains("Checkpoints: \n", Run("show"));
        Pass("Checkpoint 1");
        Assert.Contains("Checkpoints: 7\n", Run("show"));
        // The arrow's up axis points along +z, from Checkpoint 1 at (-60, 0) toward Checkpoint 2
        // at (-60, 60).
        Assert.Equal(1, (Find("Arrow pointer").rotation * new Vector3(0, 1, 0)).z, 3);
        Finish();
        Run("frames 1");
        // Score comes from the database value written above, 1234. Lifes, Checkpoints and
        // ScoreLocal start again at 3, 0 and 0.
        Assert.Equal("scene 2\nLifes: 3\nCheckpoints: 0\nScoreLocal: 0\nScore: 1234\n"
            + "FinishPanel: shown\nScorePanel: shown\nPauseButton: hidden\nPausePanel: hidden\n", Run("show"));
        Assert.Equal(1, (long)Sessions()["sessions_passed"]);
        Assert.Equal(user.pic, (string)Sessions()["session1"]["texture"]);
        // The level reloads between 470 and 480 frames after the finish and goes back to the menu
        // by 20 frames later. That is about 8 seconds at the 60 frames per second these tests
        // assume.
        Run("frames 470");
        Assert.Equal(2, Scene);
        Run("frames 20");
        Assert.Equal(1, Scene);
    }

    [Fact]
    public void NewCellsScoreOnceAndAreSaved() {
        // Black with white from column 400: picture x 399 and 400, world z 143 and 144, lie on the edge.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "edge.png"), Path.Combine(picture, "image.png"), true);
        SignUp();
        Play(0);
        // Visiting z 144 a second time adds no sprite, so two sprites remain: one for z 144 and
        // one for z 150.
        foreach(float z in new[] { 144f, 150f, 144f }) {
            Find("PlayerCube").position = new Vector3(10, 1, z);
            Run("frames 1");
        }
        Assert.Equal(2, FindAll("sprite").Length);
        Assert.Equal(Color.red, FindAll("sprite")[0].GetComponent<SpriteRenderer>().color);
        Finish();
        Assert.Contains("ScoreLocal: 33\n", Run("show"));
        JsonNode data = Sessions()["session1"]["data"];
        Assert.Equal("266 400", (string)data["Pos0"]);
        Assert.Equal("266 406", (string)data["Pos1"]);
        Assert.Equal(10, data.AsObject().Count);
    }

    [Theory]
    [InlineData(0, 0, 0, 0)]
    [InlineData(1, 106, 15, 0)]
    [InlineData(2, 106, 22, 10)]
    [InlineData(3, 106, 22, 15)]
    public void ObstaclesFollowDifficulty(int difficulty, int sweepers, float sweeperSpeed, float followerSpeed) {
        Program.Start(1);
        Play(difficulty);
        GameObject[] followers = FindAll("Follower ");
        Assert.Equal(sweepers, FindAll("Obstacle ").Length);
        Assert.Equal(followerSpeed > 0 ? 3 : 0, followers.Length);
        if(sweepers > 0) {
            Vector3 sweeper = Find("Obstacle 1").position;
            // With no followers, both positions fall back to the zero vector, so the follower
            // distance is 0 and matches followerSpeed 0.
            Vector3 follower = followers.FirstOrDefault()?.transform.position ?? new Vector3(0, 0, 0);
            Run("frames 1");
            Assert.Equal(sweeperSpeed / 60, (Find("Obstacle 1").position - sweeper).magnitude, 3);
            Assert.Equal(followerSpeed / 60, ((followers.FirstOrDefault()?.transform.position ?? follower) - follower).magnitude, 3);
        }
    }

    [Fact]
    public void HitsCostLivesAndNoLivesRestartTheLevel() {
        Program.Start(1);
        Play(1);
        long session = user.currentSession;
        Transform cube = Find("PlayerCube");
        Transform obstacle = Find("Obstacle 1");
        // One frame after being placed at x 245.9, the sweeper is at x -246.
        obstacle.position = new Vector3(245.9f, 1.5f, -246);
        Run("frames 1");
        Assert.Equal(new Vector3(-246, 1.5f, -246), obstacle.position);

        // Touches the obstacle for one frame, moves the cube away, and returns the next "show".
        string Hit() {
            cube.position = new Vector3(obstacle.position.x, 1, obstacle.position.z);
            Run("frames 1");
            cube.position = new Vector3(5, 1, 5);
            return Run("frames 1", "show");
        }
        Assert.Contains("Lifes: 2\n", Hit());
        // A second hit within a second costs no life. After a pause of over a second, hits count
        // again.
        Assert.Contains("Lifes: 2\n", Hit());
        Thread.Sleep(1010);
        Assert.Contains("Lifes: 1\n", Hit());
        Thread.Sleep(1010);
        Hit();
        // The fourth hit leaves no lives, and the level restarts with 3 lives. The session count
        // is unchanged.
        Assert.Contains("Lifes: 3\n", Run("frames 2", "show"));
        Assert.Equal(session, user.currentSession);
    }

    [Fact]
    public void PauseStopsTimeResumeGoesOnQuitLeaves() {
        Program.Start(1);
        Play(0);
        long session = user.currentSession;
        Transform cube = Find("PlayerCube");
        // While paused, held W does not move the cube from its start at (-40, 1, -40).
        Run("click pause", "down frontButtKeyW", "frames 30");
        Assert.Contains("PausePanel: shown\n", Run("show"));
        Assert.Equal(new Vector3(-40, 1, -40), cube.position);
        Run("click resume", "frames 30");
        Assert.Contains("PausePanel: hidden\n", Run("show"));
        Assert.True(cube.position.z > -39);
        Run("click quit", "frames 2");
        Assert.Equal(1, Scene);
        // Quitting takes back the session that Play counted.
        Assert.Equal(session - 1, user.currentSession);
    }
}
