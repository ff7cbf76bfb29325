using UnityEngine;

/// <summary>
/// A visible bullet: flies along its direction, falling by `drop`, and ray-casts each step past the
/// shooter's own colliders. The first hit deals the damage (on the server only), leaves blood or a
/// decal with its sound, and ends the bullet; an unhit bullet is removed after lifeTime seconds.
/// </summary>
public class PhysicalBullet : MonoBehaviour
{
    [Header("--- ПОЛЁТ ---")]
    public float lifeTime = 4f;

    private Vector3 _velocity;
    private float _drop;
    private float _damage;
    private int _armorPenetration;
    private GameObject _decalPrefab;
    private float _decalScale;
    private GameObject _bloodPrefab;
    private float _bloodScale;
    private bool _isServer;
    private GameObject _shooterRoot;
    private AudioClip _hitFlesh;
    private AudioClip _hitEnv;
    private float _dieTime;

    public void Setup(Vector3 direction, float speed, float drop, float damage, int armorPenetration, GameObject decalPrefab, float decalScale,
        GameObject bloodPrefab, float bloodScale, float bulletScale, bool isServer, GameObject shooterRoot, AudioClip hitFlesh, AudioClip hitEnv)
    {
        _velocity = direction.normalized * speed;
        _drop = drop;
        _damage = damage;
        _armorPenetration = armorPenetration;
        _decalPrefab = decalPrefab;
        _decalScale = decalScale;
        _bloodPrefab = bloodPrefab;
        _bloodScale = bloodScale;
        _isServer = isServer;
        _shooterRoot = shooterRoot;
        _hitFlesh = hitFlesh;
        _hitEnv = hitEnv;
        _dieTime = Time.time + lifeTime;
        transform.localScale = Vector3.one * bulletScale;
    }

    private void Update()
    {
        if (Time.time >= _dieTime)
        {
            Destroy(gameObject);
            return;
        }

        _velocity += Vector3.down * (_drop * Time.deltaTime);
        Vector3 step = _velocity * Time.deltaTime;

        foreach (RaycastHit hit in Physics.RaycastAll(transform.position, step, step.magnitude, ~0, QueryTriggerInteraction.Ignore))
        {
            if (_shooterRoot != null && hit.collider.transform.IsChildOf(_shooterRoot.transform)) continue;
            OnHit(hit);
            return;
        }

        transform.position += step;
        if (step.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(step);
    }

    private void OnHit(RaycastHit hit)
    {
        PlayerCombat player = hit.collider.GetComponentInParent<PlayerCombat>();
        EnemyAI enemy = hit.collider.GetComponentInParent<EnemyAI>();
        bool isBody = player != null || enemy != null;

        if (_isServer)
        {
            if (player != null) player.TakeHitServerRpc(_damage, _armorPenetration);
            else if (enemy != null) enemy.TakeDamage(_damage, _armorPenetration);
        }

        GameObject mark = isBody ? _bloodPrefab : _decalPrefab;
        if (mark != null)
        {
            GameObject fx = Instantiate(mark, hit.point + hit.normal * 0.01f, Quaternion.LookRotation(hit.normal));
            fx.transform.localScale = Vector3.one * (isBody ? _bloodScale : _decalScale);
        }

        AudioClip sound = isBody ? _hitFlesh : _hitEnv;
        if (sound != null)
        {
            float volume = EconomyManager.Profile != null ? EconomyManager.Profile.worldEnvVol : 1f;
            AudioSource.PlayClipAtPoint(sound, hit.point, volume);
        }

        Destroy(gameObject);
    }
}
