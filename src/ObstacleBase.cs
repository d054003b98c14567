/*
 * Base for scripted obstacles, which are plain objects and not components. Each constructor clones
 * the scene's obstacle template, names and places the clone, and parents it under one container
 * made on first use. Template, container, player and the BoxMin/BoxMax bounds are static, so every
 * subclass shares them. ObstacleCreator sets the bounds and then calls each obstacle's Update once
 * per frame.
 */
using UnityEngine;

public abstract class ObstacleBase
{
    static GameObject player = null;
    static GameObject template = null;
    static GameObject obstacleContainer = null;

    protected static GameObject Template {
        get {
            // Unity's == treats a destroyed object as null, so after a scene load these cached
            // statics are fetched or created again.
            if(template == null) {
                template = trackingSystem.GetGameObject("ObstacleTemplate");
            }
            return template;
        }
    }

    protected static GameObject ObstacleContainer {
        get {
            if(obstacleContainer == null) {
                obstacleContainer = new GameObject("ObstaclesScript");
            }
            return obstacleContainer;
        }
    }

    protected GameObject realObject;
    protected float speed;

    public static Vector3 BoxMin { get; set; } = new Vector3(0, 0, 0);
    public static Vector3 BoxMax { get; set; } = new Vector3(0, 0, 0);

    public static GameObject Player {
        get {
            if(player == null) {
                player = trackingSystem.GetPlayer();
            }
            return player;
        }
    }

    public ObstacleBase(string name, Vector3 start, float speed) {
        realObject = GameObject.Instantiate(Template);
        realObject.name = name;
        realObject.transform.position = start;
        realObject.transform.SetParent(ObstacleContainer.transform);
        this.speed = speed;
    }

    public abstract void Update(float delta);
}
