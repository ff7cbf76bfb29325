using UnityEngine;
using Unity.Netcode;

/// <summary>
/// The owner's inventory screen: Tab opens and closes it, its SHOP button hands over to the shop.
/// Notify shows a short message on screen for 3 seconds, open or not.
/// </summary>
public class TacticalInventoryUI : NetworkBehaviour
{
    public static bool IsLocalOpen = false;

    private string _notification = "";
    private float _notifTimer;

    private void Update()
    {
        if (!IsOwner || !NetworkMenu.IsGameActive) return;

        if (Input.GetKeyDown(KeyCode.Tab)) IsLocalOpen = !IsLocalOpen;
    }

    private void OnGUI()
    {
        if (!IsOwner) return;

        if (IsLocalOpen)
        {
            GUI.Box(new Rect(20f, 20f, Screen.width - 40f, Screen.height - 40f), "INVENTORY");
            if (GUI.Button(new Rect(Screen.width - 200f, 40f, 150f, 36f), "SHOP"))
            {
                IsLocalOpen = false;
                TacticalShopUI.IsLocalOpen = true;
            }
        }

        if (Time.time < _notifTimer) GUI.Label(new Rect(40f, Screen.height - 80f, 800f, 25f), ">> " + _notification);
    }

    public void Notify(string message)
    {
        _notification = message;
        _notifTimer = Time.time + 3f;
    }
}
