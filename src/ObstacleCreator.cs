/*
 * Builds and drives a level's obstacles. trackingSystem adds this component and calls SetData
 * straight away, so the difficulty and box are set before Unity calls Start. Start fills four
 * sides of the box with straight obstacles running across it and, from difficulty 2 up, adds three
 * followers that chase the player. Update then advances every obstacle once per frame; for
 * difficulty 0 or below the array stays null and nothing moves.
 */
using System.Collections.Generic;
using UnityEngine;

public class ObstacleCreator : MonoBehaviour
{
    private int difficulty;
    private ObstacleBase[] obstacles;

    /// <summary>
    /// Only x and z come in; y is opened to ±1000 so the height of a StraightObstacle never trips
    /// its box check.
    /// </summary>
    public void SetData(int difficulty, Vector2 boxMin, Vector2 boxMax) {
        this.difficulty = difficulty;
        ObstacleBase.BoxMin = new Vector3(boxMin.x, -1000, boxMin.y);
        ObstacleBase.BoxMax = new Vector3(boxMax.x, 1000, boxMax.y);
    }

    void Start() {
        if(difficulty == 0) return;
        // step is the wanted gap between lanes. It only sets how many lanes there are, because the
        // lanes are then spread so the outer ones reach both box edges.
        float step = 18f;

        float baseSpeed, followerSpeed;
        // Difficulty 1, and any value other than 2 or 3, takes the last branch.
        if(difficulty == 3) {
            baseSpeed = 22f;
            followerSpeed = 15f;
        }
        else if(difficulty == 2) {
            baseSpeed = 22f;
            followerSpeed = 10f;
        }
        else {
            baseSpeed = 15f;
            followerSpeed = 0f;
        }

        float xMin = ObstacleBase.BoxMin.x;
        float xMax = ObstacleBase.BoxMax.x;
        float zMin = ObstacleBase.BoxMin.z;
        float zMax = ObstacleBase.BoxMax.z;
        float height = 1.5f;
        if(difficulty >= 1) {
            // amount counts lanes on all four sides; with box z from -246 to 246, 492*4/18 gives
            // 109, so each side gets 109/4 = 27 lanes, the half-gap sides one fewer.
            int amount = (int)(ObstacleBase.BoxMax.z - ObstacleBase.BoxMin.z) * 4 / ((int)step);
            List<ObstacleBase> obstaclesList = new List<ObstacleBase>();
            // First side: lanes start at xMin and run toward +x. Dividing by amount/4f-1 puts lane
            // 0 on BoxMin.z and the last lane on BoxMax.z, so 27 lanes over 492 units lie about
            // 18.9 apart.
            for(int i = 0; i < amount/4; i++) {
                // The lane count comes from the z range only, so the x-spaced sides below match
                // only for a square box, which is what trackingSystem passes.
                float zVal = ObstacleBase.BoxMin.z + ((ObstacleBase.BoxMax.z - ObstacleBase.BoxMin.z) * i/(amount/4f-1));
                Vector3 direction = new Vector3(1, 0, 0);
                Vector3 start = new Vector3(xMin, height, zVal);
                StraightObstacle obst = new StraightObstacle("Obstacle " + (i+1), start, direction,
                baseSpeed);
                obstaclesList.Add(obst);
            }
            for(int i = 0; i < amount/4 - 1; i++) {
                // Lanes from the opposite side move half a gap over, so opposing obstacles run
                // between each other; the last gap has none, as its lane would lie past the box.
                float zVal = ObstacleBase.BoxMin.z + ((ObstacleBase.BoxMax.z - ObstacleBase.BoxMin.z)*(i+0.5f)/(amount/4f-1));
                Vector3 direction = new Vector3(-1, 0, 0);
                Vector3 start = new Vector3(xMax, height, zVal);
                // Names continue across sides from offsets amount/4, amount/2 and amount*3/4; with
                // 109 these are 27, 54 and 81.
                StraightObstacle obst = new StraightObstacle("Obstacle " + (i+1 + (amount/4)), start, direction,
                baseSpeed);
                obstaclesList.Add(obst);
            }
            for(int i = 0; i < amount/4 - 1; i++) {
                // Third side: lanes start at zMax and run toward -z, at half-gap x positions like
                // the second side.
                float xVal = ObstacleBase.BoxMin.x + ((ObstacleBase.BoxMax.x - ObstacleBase.BoxMin.x)*(i+ 0.5f)/(amount/4f-1));
                Vector3 direction = new Vector3(0,0,-1);
                Vector3 start = new Vector3(xVal, height, zMax);
                StraightObstacle obst = new StraightObstacle("Obstacle " + (i+1 + (amount/2)), start, direction,
                baseSpeed);
                obstaclesList.Add(obst);
            }
            // Fourth side: lanes start at zMin and run toward +z, at the full-gap x positions, so
            // they interleave with the third side.
            for(int i = 0; i < amount/4; i++) {
                float xVal = ObstacleBase.BoxMin.x + ((ObstacleBase.BoxMax.x - ObstacleBase.BoxMin.x)*i/(amount/4f-1));
                Vector3 direction = new Vector3(0,0,1);
                Vector3 start = new Vector3(xVal, height, zMin);
                StraightObstacle obst = new StraightObstacle("Obstacle " + (i+1 + (amount*3/4)), start, direction,
                baseSpeed);
                obstaclesList.Add(obst);
            }
            if(difficulty >= 2) {
                System.Random rand = new System.Random();
                for(int i = 0; i < 3; i++) {
                    // Next's upper bound is exclusive, so followers spawn at whole coordinates
                    // from 1 to one below the box maximum, which is the +x, +z quarter only; with
                    // a 246 edge that is 1 to 245.
                    int xVal = rand.Next(1, (int)xMax);
                    int zVal = rand.Next(1, (int)zMax);
                    Vector3 start = new Vector3(xVal, height, zVal);
                    FollowObstacle obst = new FollowObstacle("Follower " + (i+1), start, followerSpeed);
                    obstaclesList.Add(obst);
                }
            }
            obstacles = obstaclesList.ToArray();
        }
    }

	/// <summary>
	/// Time.deltaTime is 0 while loadScript has timeScale at 0, so pausing freezes every obstacle.
	/// </summary>
	private void Update() {
		if(obstacles == null) {
			return;
		}

		float delta = Time.deltaTime;
		for(int i = 0; i < obstacles.Length; i++) {
			obstacles[i].Update(delta);
		}
	}
}
