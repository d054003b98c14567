/*
 * Reports when the player comes within searchRadius world units of this checkpoint. Only while
 * Current is set does each frame recompute FoundCheck from the distance, and trackingSystem polls
 * that flag to move along the chain.
 */
using UnityEngine;

public class Checkpoint : MonoBehaviour
{
    private int searchRadius = 5;
    private GameObject player;

    // Start is called before the first frame update
    void Start()
    {
        
    }

    public bool Current { get; set; }
    public bool FoundCheck { get; private set; }

    // Update is called once per frame
    void Update()
    {
        // The player is looked up by name again on each frame until it is found.
        if(player == null) {
            player = trackingSystem.GetPlayer();
            if(player == null) {
                Debug.Log("No player found");
                return;
            }
        }
        if(!Current) {
            return;
        }
        if((transform.position - player.transform.position).magnitude < searchRadius) {
            FoundCheck = true;
        }
        else {
            FoundCheck = false;
        }
    }
}
