/*
 * Shows a one-time tutorial: the first launch sets a PlayerPrefs flag and steps through the
 * panels, one per pointer press on this object's Image, then restores Time.timeScale to 1 and
 * hides itself.
 */
using System.Collections.Generic;
using UniRx;
using UniRx.Triggers;
using UnityEngine;
using UnityEngine.UI;

public class Tutor : MonoBehaviour {
    public List<GameObject> panels;
    public GameObject hotdog;

    void Start() {
        if (PlayerPrefs.HasKey("TutorialWasShown")) {
            gameObject.SetActive(false);
            hotdog.SetActive(false);
            Time.timeScale = 1;
            return;
        } else {
            PlayerPrefs.SetInt("TutorialWasShown", 1);
        }

        // The handler captures this enumerator, so presses share one position; an empty list
        // leaves this object active.
        var enumerator = panels.GetEnumerator();
        if (enumerator.MoveNext()) {
            enumerator.Current.SetActive(true);
            var img = GetComponent<Image>();
            img.OnPointerDownAsObservable().TakeUntilDisable(this).Subscribe(_ => {
                enumerator.Current.SetActive(false);

                if (enumerator.MoveNext()) {
                    enumerator.Current.SetActive(true);
                } else {
                    Time.timeScale = 1;
                    gameObject.SetActive(false);
                }
            });
        }
    }
}
