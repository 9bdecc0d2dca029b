/*
 * Popup buttons that switch scenes, index 0 for the menu and shop and index 1 to replay. The lose
 * and pause variants log a tap event before calling the base behaviour.
 */
using UnityEngine;
using SaveGame;

public class PopUp : MonoBehaviour
{
    public virtual void GoToMenu()
    {
        Application.LoadLevel(0);
    }

    public virtual void GoToShop()
    {
        // Set before the load; as a static field it keeps its value into the newly loaded scene 0.
        ShopForward.goShop = true;
        Application.LoadLevel(0);
    }

    public virtual void Replay()
    {
        Application.LoadLevel(1);
    }
}

public class PopUpLose : PopUp
{
    public override void GoToMenu()
    {
        EventTracker.Instance.pSetEventStr("Tap Menu LW");
        base.GoToMenu();
    }

    public override void GoToShop()
    {
        EventTracker.Instance.pSetEventStr("Tap Shop LW");
        base.GoToShop();
    }

    public override void Replay()
    {
        EventTracker.Instance.pSetEventStr("Tap Replay LW");
        base.Replay();
    }
}

public class PopUpPause : PopUp
{
    public override void GoToMenu()
    {
        EventTracker.Instance.pSetEventStr("Tap Menu PW");
        base.GoToMenu();
    }

    public override void GoToShop()
    {
        EventTracker.Instance.pSetEventStr("Tap Shop PW");
        base.GoToShop();
    }

    public override void Replay()
    {
        EventTracker.Instance.pSetEventStr("Tap Replay PW");
        base.Replay();
    }
}
