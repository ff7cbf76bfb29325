/*
 * Explosive item asset: blast damage, radius, armor damage, fuse time, mine and shield flags, and
 * the prefab thrown into the world.
 */
using UnityEngine;

public class ExplosiveData : ItemData
{
    [Header("--- ВЗРЫВ ---")]
    public float damage = 100f;
    public float explosionRadius = 6f;
    public int armorDamage = 2;
    public float fuseTime = 3f;
    public bool isMine = false;
    public bool isShield = false;
    public GameObject physicalPrefab;
}
