/*
 * Ends the level as lost when a Player enters this object's trigger.
 */
using UnityEngine;

public class BorderBuilding : MonoBehaviour {

    private void OnTriggerEnter(Collider other) {
        var player = other.GetComponent<Player>();
     
        if (player) {
            FindObjectOfType<LevelController>().Lose();
        }
    }
}
