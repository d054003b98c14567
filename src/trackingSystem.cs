/*
 * Runs a level on a 512 by 512 picture. Start loads the picture and checkpoints, online for a
 * signed-in user and from Resources otherwise. It builds walls, floor and the checkpoint chain,
 * precomputes an edge-strength map, and places the player and obstacles. Each frame Update aims an
 * arrow at the current checkpoint and advances when it reports FoundCheck. It also scores and
 * marks every newly visited cell of the tracked transform. Reaching the last checkpoint uploads
 * the session, shows the scores and returns to the previous scene.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using Firebase.Database;
using Firebase.Storage;
using Firebase.Auth;
using Firebase.Extensions;
using UnityEngine.SceneManagement;
using Firebase;
using System;
using System.Linq;
using System.Text.RegularExpressions;

public class trackingSystem : MonoBehaviour
{
    public const int c_pictureSize = 512;

    public GameObject[] walls;
    public GameObject floor;
    public Transform track;
    /// <summary>
    /// Edge strength per picture pixel, filled once in Start; Update reads it with the same cell
    /// indices as m_trackedPos, and the one-pixel border stays 0.
    /// </summary>
    float[,] m_gradData = new float[c_pictureSize, c_pictureSize];
    /// <summary>
    /// Cells already visited; a cell is scored, drawn and uploaded only the first time.
    /// </summary>
    bool[,] m_trackedPos = new bool[c_pictureSize, c_pictureSize];
    public Text scoreTextLocal;
    public GameObject scorePanel;
    public Text scoreText;
    public GameObject finishPanel;
    public GameObject pauseButton;

    public Text checkpointsText;

    /// <summary>
    /// WaitUntilResolved clears this when the download takes over a second, which sends both the
    /// checkpoints and the picture to the Resources files.
    /// </summary>
    bool useOnlineCheckpoints = true;

    public static JsonInfo checkpointsJson;

    long currentScore;

    Renderer m_renderer;
    Texture2D m_tex;
    float m_gradientVal;
    float gxVal;
    float gyVal;
    Vector3 m_cachedPosition;
    GameObject spriteContainer;
    int scoreValueLocal;
    Texture2D spriteTex;
    /// <summary>
    /// Key suffix for uploaded positions, counting Pos0, Pos1 and so on within one scene load.
    /// </summary>
    long posCount;
    GameObject checkpointContainer;
    GameObject[] checkpoints;
    /// <summary>
    /// Index of the checkpoint to reach next; it equals the checkpoint count once the level is
    /// done.
    /// </summary>
    int currentCheck;
    GameObject arrowPointer;
    GameObject player;

    /// <summary>
    /// Linear search over every loaded active object for an exact name match; it returns the first
    /// match, or null if there is none.
    /// </summary>
    public static GameObject GetGameObject(string name) {
        foreach (GameObject gameObject1 in FindObjectsOfType(typeof(GameObject))) {
            if (gameObject1.name == name) {
                return gameObject1;
            }
        }
        return null;
    }

    public static GameObject GetPlayer() {
        return GetGameObject("PlayerCube");
    }

    public static GameObject GetCheckPointTemplate() {
        return GetGameObject("CheckpointTemplate");
    }

    /// <summary>
    /// LookAt uses world up, and the two extra quarter turns are in local axes; Update gives the
    /// arrow the same turns, so both share the template's orientation.
    /// </summary>
    static void SetRotationCheck(GameObject current, GameObject toLookAt) {
        current.transform.LookAt(toLookAt.transform, new Vector3(0, 1, 0));
        current.transform.Rotate(new Vector3(1, 0, 0), 90);
        current.transform.Rotate(new Vector3(0, 1, 0), 90);
    }

    static void SetColor(GameObject obj, Color color) {
        obj.GetComponent<MeshRenderer>().material.color = color;
    }

    /// <summary>
    /// Checkpoint cells come as picture pixels: online as up to eight space-separated pairs,
    /// offline as "x;y" lines. Each pixel maps to world x = 256 - y and z = x - 256, so pixel (300,
    /// 100) lands at x 156, z 44. Entries with fewer than two parts, such as a blank trailing line,
    /// are skipped.
    /// </summary>
    void SetCheckpoints() {
        List<int> cpX = new List<int>();
        List<int> cpZ = new List<int>();
         
        if(useOnlineCheckpoints && user.auth != null && user.auth.CurrentUser != null) {
            string[] snaps = {checkpointsJson.ckpt_0, checkpointsJson.ckpt_1, checkpointsJson.ckpt_2, checkpointsJson.ckpt_3, checkpointsJson.ckpt_4, checkpointsJson.ckpt_5, checkpointsJson.ckpt_6, checkpointsJson.ckpt_7};
                    
            foreach(string snap in snaps) {
                string[] coordinate = Regex.Split(snap, @"\s+");  
                if(coordinate.Length >= 2) {
                    int tempX = int.Parse(coordinate[0]) - c_pictureSize/2;
                    int tempZ = c_pictureSize - int.Parse(coordinate[1]) - c_pictureSize/2;
                    cpX.Add(tempZ);
                    cpZ.Add(tempX);
                }
            }
        }
        else {
            foreach(string line in Resources.Load<TextAsset>("Pictures/0_line").text.Split(new char[] { '\n' })) {
                string[] coordinate = line.Split(new char[] {';'});
                if(coordinate.Length >= 2) {
                    int tempX = int.Parse(coordinate[0]) - c_pictureSize/2;
                    int tempZ = c_pictureSize - int.Parse(coordinate[1]) - c_pictureSize/2;
                    cpX.Add(tempZ);
                    cpZ.Add(tempX);
                }
            }                
        }

        List<GameObject> checkpointsList = new List<GameObject>();

        checkpointContainer = new GameObject("Checkpoints");
        GameObject template = GetCheckPointTemplate();
        if(template == null) {
            Debug.Log("template not found");
        }
        for(int i = 0; i < cpX.Count; i++) {
            Vector3 pos = new Vector3(cpX[i], 3.5f, cpZ[i]);

            GameObject current = GameObject.Instantiate(template);
            current.name = i == cpX.Count - 1 ? "Last Checkpoint" : "Checkpoint " + (i+1);
            current.transform.SetParent(checkpointContainer.transform);
            current.transform.position = pos;
            SetColor(current, Color.red);
            // Each new checkpoint turns the previous one to face it, and after the loop the last
            // one faces the first, closing the loop.
            if(checkpointsList.Count > 0) {
               SetRotationCheck(checkpointsList[checkpointsList.Count - 1], current);
            }
            checkpointsList.Add(current);

        }
        // Start reads indexes 1 and 7, so the source must give at least eight checkpoints.
        SetRotationCheck(checkpointsList[checkpointsList.Count-1], checkpointsList[0]);
        checkpoints = checkpointsList.ToArray();
        // Only the first checkpoint starts as Current, in green; Update passes the flag and the
        // colour along the chain.
        checkpoints[0].GetComponent<Checkpoint>().Current = true;
        SetColor(checkpoints[0], Color.green);
    }

    void SetObstacles(int difficulty, Vector2 boxMin, Vector2 boxMax) {
        // SetData runs here, before Unity calls the new creator's Start.
        GameObject obstacles = new GameObject("obstCreator");
        ObstacleCreator creator = obstacles.AddComponent<ObstacleCreator>();
        creator.SetData(difficulty, boxMin, boxMax);
    }
    void Start() {
        finishPanel.SetActive(false);
        scorePanel.SetActive(false);
        // The new number names this run's data under sessions in the database.
        user.currentSession++;

        if(user.auth != null && user.auth.CurrentUser != null) {
            WWW www = new WWW(user.jsonURL.ToString());
            // StartCoroutine runs the wait loop at once, up to its first yield. So SetCheckpoints
            // below sees either the parsed JSON or, after a second, useOnlineCheckpoints cleared.
            StartCoroutine(WaitUntilResolved(www));
        }

        SetCheckpoints();

        for(int i = 0; i < 4; i++) {
            // Walls are 512 long and set on the four edges at ±256, enclosing the square
            // movePlayer clamps to.
            walls[i].transform.localScale = new Vector3(c_pictureSize, 2.5f, 0.25f);
        }
        walls[0].transform.position = new Vector3(0, 0, -c_pictureSize/2);
        walls[1].transform.position = new Vector3(0, 0, c_pictureSize/2);
        walls[2].transform.position = new Vector3(c_pictureSize/2, 0, 0);
        walls[3].transform.position = new Vector3(-c_pictureSize/2, 0, 0);
        floor.transform.localScale = new Vector3(c_pictureSize/10f, 1, c_pictureSize/10f);

        player = GetPlayer();

        // One red pixel, shared by every trail sprite Update creates.
        spriteTex = new Texture2D(1, 1);
        spriteTex.SetPixel(0,0,Color.red);
        spriteTex.Apply();

        m_renderer = GetComponent<Renderer>();
        m_tex = new Texture2D(c_pictureSize, c_pictureSize, TextureFormat.RGBA32, false);
        if(useOnlineCheckpoints && user.auth != null && user.auth.CurrentUser != null) {
            // Online, the downloaded bytes are decoded into the new texture; offline, the texture
            // is replaced outright by the Resources asset.
            ImageConversion.LoadImage(m_tex, user.fileContents);
        }
        else {
            m_tex = Resources.Load<Texture2D>("Pictures/0");
        }
        m_renderer.material.mainTexture = m_tex;

        for(int i = 1; i < c_pictureSize-1; i++) {
            for(int j = 1; j < c_pictureSize-1; j++) {
                // Central differences of the red channel, divided by 3. A neighbour pair of 0 and
                // 1 on one axis with equal neighbours on the other gives 1/3, worth 33 points in
                // Update; the most any pixel can give is √2/3, about 0.47.
                gxVal = (-1*m_tex.GetPixel(i-1, j).r + m_tex.GetPixel(i+1, j).r)/(3);
                gyVal = (-1*m_tex.GetPixel(i, j-1).r + m_tex.GetPixel(i, j+1).r)/(3);
                m_gradientVal = Mathf.Sqrt(gxVal*gxVal + gyVal*gyVal);
                // Stored crossed, as the checkpoints put picture x on world z and picture y on
                // world x.
                m_gradData[j, i] = m_gradientVal;
            }
        }

        // The player starts on the eighth checkpoint, facing the second.
        player.transform.position = new Vector3(checkpoints[7].transform.position.x, player.transform.position.y,
        checkpoints[7].transform.position.z);
        player.transform.LookAt(checkpoints[1].transform, new Vector3(0,1,0));

        int difficulty = loadScript.Difficulty;
        // The obstacle box is 10 units inside the walls, from -246 to 246 on both axes.
        SetObstacles(difficulty, new Vector2(-c_pictureSize/2  + 10, -c_pictureSize/2  + 10), new Vector2(c_pictureSize/2 - 10, c_pictureSize/2 - 10));

        // track is optional; without it, nothing is tracked, scored or drawn.
        if(track) {
            m_cachedPosition = track.position;
        }
    }

    // Update is called once per frame
    void Update()
    {
        if(arrowPointer == null) {
            // The arrow is made on the first frame from the checkpoint template, coloured white,
            // and then kept at checkpoint height above the player.
            GameObject template = GetCheckPointTemplate();
            arrowPointer = GameObject.Instantiate(template);
            arrowPointer.name = "Arrow pointer";
            SetColor(arrowPointer, Color.white);
        }

        arrowPointer.transform.position = new Vector3(player.transform.position.x,  3.5f, player.transform.position.z);
        // Once every checkpoint is reached, the arrow keeps its last heading.
        if(currentCheck < checkpoints.Length) {
            arrowPointer.transform.LookAt(checkpoints[currentCheck].transform, new Vector3(0, 1, 0));
            arrowPointer.transform.Rotate(new Vector3(1, 0, 0), 90);
            arrowPointer.transform.Rotate(new Vector3(0, 1, 0), 90);
        }

        if(currentCheck < checkpoints.Length) {
            Checkpoint currentCheckpoint = checkpoints[currentCheck].GetComponent<Checkpoint>();
            // On arrival the checkpoint turns red and stops polling, the next one gets Current and
            // green, and the text shows how many remain.
            if(currentCheckpoint.FoundCheck) {
                SetColor(checkpoints[currentCheck], Color.red);
                currentCheckpoint.Current = false;
                currentCheck++;
                checkpointsText.text = (checkpoints.Length - currentCheck).ToString();
                if(currentCheck == checkpoints.Length) {
                    // Game over
                    StartCoroutine(FinishLevel());
                }
                else {
                    checkpoints[currentCheck].GetComponent<Checkpoint>().Current = true;
                    SetColor(checkpoints[currentCheck], Color.green);
                }
            }
        }

        // Tracking needs CheckMe, which FinishLevel clears, and a move of more than 0.2 on x or z
        // from the last cached point, so small jitter is ignored.
        if(movePlayer.CheckMe && track && m_cachedPosition != track.position) {
            float xDif = m_cachedPosition.x - track.position.x;
            float zDif = m_cachedPosition.z - track.position.z;
            if((xDif > 0.2 || xDif < -0.2 || zDif < -0.2 || zDif > 0.2)) {
                m_cachedPosition = track.position;
                // The world position is rounded and shifted by 256 into a cell: x = -10.4 becomes
                // -10 + 256 = 246.
                int xPos = (int)Mathf.Round(m_cachedPosition.x) + c_pictureSize/2;
                int yPos = (int)Mathf.Round(m_cachedPosition.z) + c_pictureSize/2;
                if(m_trackedPos[xPos, yPos] == false) {
                    if(user.auth != null && user.auth.CurrentUser != null) {
                        // Each new cell is stored as "x y" under
                        // users/<id>/sessions/session<n>/data/Pos<count>.
                        string pos = xPos.ToString() + " " + yPos.ToString();
                        user.m_dbReference
                        .Child("users")
                        .Child(user.auth.CurrentUser.UserId)
                        .Child("sessions")
                        .Child("session" + user.currentSession)
                        .Child("data")
                        .Child("Pos" + posCount)
                        .SetValueAsync(pos);
                        posCount++;
                    }
                    // The edge strength is scaled by 100 and truncated, so a cell of flat colour
                    // adds 0.
                    scoreValueLocal += (int)(m_gradData[xPos, yPos] * 100);
                    m_trackedPos[xPos, yPos] = true;
                    if(spriteContainer == null) {
                        spriteContainer = new GameObject("Sprites");
                    }
                    GameObject spriteObject = new GameObject("sprite");
                    spriteObject.transform.SetParent(spriteContainer.transform);
                    SpriteRenderer spriteRenderer = spriteObject.AddComponent<SpriteRenderer>();

                    spriteRenderer.color = new Color(0.9f, 0.9f, 0.9f, 1);

                    Sprite sprite = Sprite.Create(spriteTex, new Rect(0, 0, 1, 1), new Vector2(0, 0), 1f);
                    spriteRenderer.sprite = sprite;
                    spriteRenderer.color = Color.red;

                    // The new sprite starts at the world origin, is moved to the cell's position
                    // just above the floor, and is turned to lie flat.
                    spriteRenderer.transform.Translate(xPos - (c_pictureSize/2), 0.1f, yPos - (c_pictureSize/2));
                    spriteRenderer.transform.Rotate(new Vector3(1, 0, 0), -90);
                }
            }
        }
    }
    
    /// <summary>
    /// For a signed-in user, this session number is saved as sessions_passed and user.pic is stored
    /// under the session's texture key.
    /// </summary>
    void SetDataAfterFinish() {
        if(user.auth != null && user.auth.CurrentUser != null) {
            user.m_dbReference.Child("users").Child(user.auth.CurrentUser.UserId)
            .Child("sessions").Child("sessions_passed").SetValueAsync(user.currentSession);
            user.m_dbReference.Child("users")
            .Child(user.auth.CurrentUser.UserId).Child("sessions")
            .Child("session" + user.currentSession)
            .Child("texture").SetValueAsync(user.pic);
        }
    }

    /// <summary>
    /// ContinueWithOnMainThread runs the callback on Unity's main thread, so it can change the text
    /// and panel.
    /// </summary>
    void GetScore() {
        if(user.auth != null && user.auth.CurrentUser != null) {
            user.m_dbReference.Child("users").Child(user.auth.CurrentUser.UserId)
            .Child("current_score").GetValueAsync().ContinueWithOnMainThread(task => {
                if (task.IsFaulted) {
                    Debug.Log("Error");
                    return;
                }
                if (task.IsCompleted)
                {
                    DataSnapshot snapshot = task.Result;
                    currentScore = (long)snapshot.Value;
                    scoreText.text = currentScore.ToString();
                    scorePanel.SetActive(true);
                }
            });
        }
    }

    /// <summary>
    /// Clearing CheckMe stops collisions and tracking. The pause button stays hidden while
    /// WaitForSeconds, which counts scaled time, runs its 8 seconds; the scene one build index back
    /// is then loaded.
    /// </summary>
    IEnumerator FinishLevel() {
        scoreTextLocal.text = scoreValueLocal.ToString();
        movePlayer.CheckMe = false;
        finishPanel.SetActive(true);
        pauseButton.SetActive(false);
        SetDataAfterFinish();
        GetScore();
        yield return new WaitForSeconds(8f);
        pauseButton.SetActive(true);
        SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex - 1);
    }

    /// <summary>
    /// While the request is pending and under a second old, this loops without yielding, so Start
    /// waits for it. After a second it clears useOnlineCheckpoints and yields once per frame until
    /// the request is done.
    /// </summary>
    IEnumerator WaitUntilResolved(WWW request) {
        // Real time, as Time.time stands still while Start waits here for up to a second.
        float currentTime = Time.realtimeSinceStartup;
		while(!request.isDone) {
            if (Time.realtimeSinceStartup > currentTime + 1f) {
                useOnlineCheckpoints = false;
                yield return null;
            }
		}
        // On the late path the JSON is parsed only after SetCheckpoints has already used the
        // Resources list.
        checkpointsJson = JsonUtility.FromJson<JsonInfo>(request.text);
        yield return request;
        request.Dispose();
	}
}

/// <summary>
/// Shape of the downloaded checkpoint JSON: JsonUtility fills these eight fields by name, and
/// SetCheckpoints reads each one as an "x y" pixel pair.
/// </summary>
[Serializable]
public class JsonInfo{
    public string ckpt_0;
    public string ckpt_1;
    public string ckpt_2;
    public string ckpt_3;
    public string ckpt_4;
    public string ckpt_5;
    public string ckpt_6;
    public string ckpt_7;
}
