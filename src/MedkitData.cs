/*
 * Consumable item asset: health, hunger and water restored per second, plus stamina restored.
 */
using UnityEngine;

public class MedkitData : ItemData
{
    [Header("--- ЭФФЕКТЫ ---")]
    public float healthPerSecond = 10f;
    public float staminaRestore = 0f;
    public float hungerPerSecond = 0f;
    public float waterPerSecond = 0f;
}
