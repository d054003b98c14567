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
        Vector3 delta3 = realObject.transform.position + new Vector3(direction.x, direction.y, direction.z) * speed * delta;
        // Once the next step would leave the box the obstacle jumps back to its start, so each one
        // sweeps the same lane over and over.
        if(delta3.x < BoxMin.x || delta3.x > BoxMax.x ||
            delta3.y < BoxMin.y || delta3.y > BoxMax.y ||
            delta3.z < BoxMin.z || delta3.z > BoxMax.z ) 
                delta3 = start;
        realObject.transform.position = delta3;
    }
}
