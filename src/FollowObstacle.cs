/*
 * An obstacle that chases the player: each frame it steps along the normalized direction to the
 * player by speed times the frame delta, with no box check.
 */
using UnityEngine;

public class FollowObstacle : ObstacleBase
{
    private Vector3 start;

    public FollowObstacle(string name, Vector3 start, float speed) : base(name, start, speed) {
        this.start = start;
    }

    public override void Update(float delta) {
        Vector3 pos = realObject.transform.position;
        Vector3 directionTo = (ObstacleBase.Player.transform.position - pos).normalized;
        realObject.transform.position = pos + directionTo * delta * speed;
    }
}
