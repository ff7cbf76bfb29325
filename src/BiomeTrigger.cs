/*
 * Acts as a static trigger box that tells HighwayAtmosphere to switch to its biomeType when
 * something player-like enters, and draws the box in the Scene view.
 */
using UnityEngine;

[RequireComponent(typeof(BoxCollider))]
[RequireComponent(typeof(Rigidbody))]
public class BiomeTrigger : MonoBehaviour
{
    [Header("--- НАСТРОЙКА БИОМА ---")]
    public BiomeType biomeType;

    private void Awake()
    {
        BoxCollider bc = GetComponent<BoxCollider>();
        // The box is made a trigger and the body kinematic without gravity, so the zone detects
        // overlaps without blocking or falling.
        if (bc != null) bc.isTrigger = true;

        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.isKinematic = true;
            rb.useGravity = false;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        // Проверяем, что в триггер вошел игрок (по тегу или по наличию контроллера)
        if (other.CompareTag("Player") || other.CompareTag("MainCamera") || other.GetComponentInParent<CharacterController>() != null)
        {
            // This branch is reached for Player or MainCamera tags or any collider under a
            // CharacterController, and every entry calls SetBiome again, even for the same biome.
            if (HighwayAtmosphere.Instance != null)
            {
                HighwayAtmosphere.Instance.SetBiome(biomeType);
                Debug.Log($"<color=green>[Biome Trigger]</color> Игрок {other.name} вошел в зону: <b>{biomeType}</b>");
            }
            else
            {
                Debug.LogError("[Biome Trigger] HighwayAtmosphere.Instance не найден на сцене!");
            }
        }
    }

    private void OnDrawGizmos()
    {
        BoxCollider bc = GetComponent<BoxCollider>();
        if (bc == null) return;

        Gizmos.color = zoneGizmoColor;
        // The object's matrix makes the gizmo follow the collider's local center, size, rotation
        // and scale.
        Gizmos.matrix = transform.localToWorldMatrix;
        Gizmos.DrawCube(bc.center, bc.size);
        
        // The outline uses the same color at full alpha over the translucent fill.
        Gizmos.color = new Color(zoneGizmoColor.r, zoneGizmoColor.g, zoneGizmoColor.b, 1f);
        Gizmos.DrawWireCube(bc.center, bc.size);
    }

    [Header("--- ВИЗУАЛИЗАЦИЯ ЗОНЫ ---")]
    public Color zoneGizmoColor = new Color(1f, 0.5f, 0f, 0.3f);
}
