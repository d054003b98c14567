/*
 * An obstacle that slides along a fixed direction at speed units per second. When the next step
 * would leave the shared box on any axis, it jumps back to its start, giving an endless lane.
 */
using UnityEngine;

public class StraightObstacle : ObstacleBase
{
    private Vector3 start;
    private Vector3 direction;

    public StraightObstacle(string name, Vector3 start, Vector3 direction, float speed)
    : base(name, start, speed) {
        this.start = start;
        this.direction = direction;
    }

    public override void Update(float delta) {
        Vector3 next = realObject.transform.position + direction * speed * delta;
        if(next.x < BoxMin.x || next.x > BoxMax.x ||
            next.y < BoxMin.y || next.y > BoxMax.y ||
            next.z < BoxMin.z || next.z > BoxMax.z ) 
                next = start;
        realObject.transform.position = next;
    }
}
