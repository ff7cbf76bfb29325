/*
 * Initialize stores the data, sets the deadline as Time.time plus fuseTime and launches the
 * Rigidbody. Update, on the server only, waits for that deadline, then damages what the sphere
 * overlap finds and despawns.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

/// <summary>
/// A thrown grenade: flies on its Rigidbody and, on the server, explodes after the fuse, hurting
/// each player and enemy in the radius once, less with distance.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
public class NetworkExplosive : NetworkBehaviour
{
    private ExplosiveData _data;
    private float _explodeTime;

    public void Initialize(ExplosiveData data, Vector3 velocity)
    {
        _data = data;
        _explodeTime = Time.time + data.fuseTime;

        Rigidbody rb = GetComponent<Rigidbody>();
        rb.isKinematic = false;
        rb.linearVelocity = velocity;
    }

    private void Update()
    {
        if (!IsServer || _data == null || Time.time < _explodeTime) return;

        HashSet<GameObject> affected = new HashSet<GameObject>();
        foreach (Collider hit in Physics.OverlapSphere(transform.position, _data.explosionRadius))
        {
            PlayerCombat player = hit.GetComponentInParent<PlayerCombat>();
            EnemyAI enemy = hit.GetComponentInParent<EnemyAI>();
            Component target = player != null ? player : (Component)enemy;
            // HashSet.Add returns false for a further collider of the same target, so each is hit
            // only once; a player is chosen over an enemy when both are found.
            if (target == null || !affected.Add(target.gameObject)) continue;

            // Measured to the target's transform. At 3 from a radius of 6, the factor is 0.5; at
            // or beyond the radius, it is 0.
            float damageFactor = 1f - Mathf.Clamp01(Vector3.Distance(transform.position, target.transform.position) / _data.explosionRadius);
            if (player != null) player.TakeHitServerRpc(_data.damage * damageFactor, _data.armorDamage);
            else enemy.TakeDamage(_data.damage * damageFactor, _data.armorDamage);
        }

        // Clearing the data makes the early return stop any second blast before the despawn
        // completes.
        _data = null;
        NetworkObject.Despawn();
    }
}
