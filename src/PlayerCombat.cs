using UnityEngine;
using Unity.Netcode;

/// <summary>
/// The player's health. Hits arrive through TakeHitServerRpc; the fog and the barrier lower
/// currentHP directly. On the server a player whose HP reaches 0 is downed. The owner's F near a
/// living civilian rescues it.
/// </summary>
public class PlayerCombat : NetworkBehaviour
{
    public static NetworkVariable<bool> IsMatchLost = new NetworkVariable<bool>(false);

    public NetworkVariable<float> currentHP = new NetworkVariable<float>(100f);
    public NetworkVariable<bool> isDowned = new NetworkVariable<bool>(false);

    [Header("--- СПАСЕНИЕ ГРАЖДАНСКИХ ---")]
    public float rescueRange = 3.5f;

    [Rpc(SendTo.Server)]
    public void TakeHitServerRpc(float damage, int armorDamage)
    {
        if (isDowned.Value) return;
        currentHP.Value -= damage;
    }

    private void Update()
    {
        if (!NetworkMenu.IsGameActive) return;

        if (IsServer && !isDowned.Value && currentHP.Value <= 0f)
        {
            currentHP.Value = 0f;
            isDowned.Value = true;
        }

        if (IsOwner && Input.GetKeyDown(KeyCode.F))
        {
            foreach (EnemyAI enemy in Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None))
            {
                if (enemy.archetype.Value == EnemyAI.AIState.Peaceful && enemy.currentAction.Value != EnemyAI.ActionState.Dead &&
                    Vector3.Distance(transform.position, enemy.transform.position) <= rescueRange)
                {
                    enemy.RescueCivilianServerRpc();
                    break;
                }
            }
        }
    }
}
