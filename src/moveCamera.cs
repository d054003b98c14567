/*
 * Third-person follow camera. After all Updates it faces the player and sits distanceFromObject
 * back along its current view line, lifted to half that distance above the player.
 */
using UnityEngine;

public class moveCamera : MonoBehaviour
{
    public float distanceFromObject = 6.0f;

    public Transform playerObj;
    Vector3 objectView = new Vector3(0f, 0f, 0f);
    Vector3 newPosition;

    void LateUpdate() {
        objectView = playerObj.position - transform.position;
        transform.forward = objectView.normalized;
        newPosition = playerObj.position - objectView.normalized * distanceFromObject;
        newPosition.y = playerObj.position.y + distanceFromObject / 2;
        transform.position = newPosition;
    }
}
