/*
 * A wandering bot that may carry money; when the player touches it, it pays one coin instead of
 * ending the level.
 */
using Tools;
using UnityEngine;

public class Citizen : Bot {
    #region gameplay settings


    [SerializeField, Range(1,10)]
    private int propability10Percent;

    private bool isRichBitch = false;

    public GameObject moneyVisualPrefab;
    public Transform moneyVisualTransform;
    #endregion
    protected override void Start() {
        base.Start();
        var r = UnityEngine.Random.Range(0, 10);
        // r runs from 0 to 9, so the field counts tenths: a value of 3 gives a 3-in-10 chance.
        if (r < propability10Percent) {
            isRichBitch = true;
            Instantiate(moneyVisualPrefab, moneyVisualTransform);
        }
    }

    /// <summary>
    /// Skips the base handler, so missiles never hurt citizens.
    /// </summary>
    protected override void OnTriggerEnter(Collider col) {
        var player = col.transform.GetComponent<Player>();
        if (player) {
            if (isRichBitch) {
                Destroy(moneyVisualTransform.gameObject);
                SaveGame.SaveProfileManager.Money.Value++;
                // Clearing the flag lets later touches fall through to the loss check.
                isRichBitch = false;
            }
            else if (!player.hasBonus) {
                FindObjectOfType<LevelController>().Lose();
            }
        }
    }
}
