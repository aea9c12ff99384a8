using UnityEngine;

public class ModalDialog : MonoBehaviour
{
	private void KillMe()
	{
		base.gameObject.SetActive(false);
		UnityEngine.Object.Destroy(base.gameObject);
	}
    /// <summary>
    /// Reports the choice through a ModalConfirmed broadcast with true (OK) or false (Cancel),
    /// which needs no listener. It then deactivates and destroys its own dialog object.
    /// </summary>
    public void ConfirmOK()
    {
        Messenger<bool>.Broadcast("ModalConfirmed", true, MessengerMode.DONT_REQUIRE_LISTENER);
        this.KillMe();
    }

	public void ConfirmCancel()
    {
        Messenger<bool>.Broadcast("ModalConfirmed", false, MessengerMode.DONT_REQUIRE_LISTENER);
		this.KillMe();
    }
}
