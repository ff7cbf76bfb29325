/*
 * Chooses where someone leaving the vehicle is placed. GetValidFreeExitPosition takes the nearest
 * exit point that is neither reserved nor obstructed, and reserves it for 1.8 s so two people
 * leaving together get different spots. Update releases the expired reservations. Without a usable
 * exit point it returns an unreserved, randomized spot 2.2–3.2 units from the car on the
 * requester's side.
 */
using UnityEngine;
using System.Collections.Generic;

public class CarSeats : MonoBehaviour
{
    [Header("--- ТОЧКИ СИДЕНИЙ И ВЫХОДА ---")]
    [Tooltip("Точки посадки внутри салона авто")]
    public Transform[] seatPoints;
    
    [Tooltip("Физические точки высадки наружу (двери, багажник, капот)")]
    public Transform[] exitPoints;

    [Header("--- ФИЗИЧЕСКИЙ ГАБАРИТ ТРАНСПОРТА ---")]
    [Tooltip("Главный коллайдер машины для избежания застреваний")]
    public Collider carMainCollider;

    private void Awake()
    {
        if (carMainCollider == null)
        {
            // Falls back to a collider on this object, then on its children, so the car's own body
            // is not counted as an obstacle at its exits.
            carMainCollider = GetComponent<Collider>();
            if (carMainCollider == null) carMainCollider = GetComponentInChildren<Collider>();
        }
    }

    /// <summary>
    /// Reserved exit indexes and the Time.time at which each reservation expires; both are added
    /// and removed together.
    /// </summary>
    private HashSet<int> _claimedExitIndices = new HashSet<int>();
    private Dictionary<int, float> _exitClaimTimers = new Dictionary<int, float>();

    private void Update()
    {
        // Очищаем устаревшие блокировки выходов (через 1.8 секунды освобождаем точку)
        if (_claimedExitIndices.Count > 0)
        {
            // Expired keys are collected first because the dictionary cannot be changed while it
            // is being enumerated.
            List<int> keysToRemove = new List<int>();
            foreach (var kvp in _exitClaimTimers)
            {
                if (Time.time > kvp.Value)
                {
                    keysToRemove.Add(kvp.Key);
                }
            }
            foreach (int key in keysToRemove)
            {
                _claimedExitIndices.Remove(key);
                _exitClaimTimers.Remove(key);
            }
        }
    }

    public Vector3 GetValidFreeExitPosition(Vector3 requesterPos, out int claimedIndex)
    {
        // A value of -1 means no exit point was reserved, which is the case on the fallback path.
        claimedIndex = -1;
        Vector3 candidatePos = transform.position + transform.right * 2.5f; // Fallback
        float minDist = float.MaxValue;

        // 1. Пробуем найти назначенные точки выхода на модели
        if (exitPoints != null && exitPoints.Length > 0)
        {
            for (int i = 0; i < exitPoints.Length; i++)
            {
                if (exitPoints[i] == null || _claimedExitIndices.Contains(i)) continue;

                Vector3 exitPos = exitPoints[i].position;
                // Проверяем выделяемую точку на наличие физических препятствий в двери/багажнике (сфера для предотвращения зацепов)
                Collider[] hits = Physics.OverlapSphere(exitPos, 0.7f);
                bool blocked = false;
                foreach (var hit in hits)
                {
                    // Hits on the car's main collider, on triggers and on objects in the Loot
                    // layer do not block an exit.
                    if (hit != carMainCollider && !hit.isTrigger && hit.gameObject.layer != LayerMask.NameToLayer("Loot"))
                    {
                        blocked = true;
                        break;
                    }
                }

                if (!blocked)
                {
                    // Among the free points, the one closest to the requester wins.
                    float dist = Vector3.Distance(requesterPos, exitPos);
                    if (dist < minDist)
                    {
                        minDist = dist;
                        candidatePos = exitPos;
                        claimedIndex = i;
                    }
                }
            }
        }

        if (claimedIndex != -1)
        {
            _claimedExitIndices.Add(claimedIndex);
            // The point is reserved until 1.8 s from now, and until then other requests skip this
            // index.
            _exitClaimTimers[claimedIndex] = Time.time + 1.8f;
            return candidatePos;
        }

        // 2. Запасной динамический поиск (если в модели автомобиля ещё не настроены exitPoints)
        Vector3 dir = requesterPos - transform.position;
        // The direction is flattened so the exit point stays at the car's height.
        dir.y = 0;
        // A requester within 0.1 units of the car's center gets the car's right side.
        if (dir.sqrMagnitude < 0.01f) dir = transform.right; // Если игрок стоит внутри геометрии авто
        
        // A requester straight to one side gets a point anywhere within 35° of that side.
        float sidewaysAngle = Random.Range(-35f, 35f);
        // Поворачиваем вектор выхода на случайный угол вокруг вертикали
        Vector3 veeredDir = Quaternion.Euler(0, sidewaysAngle, 0) * dir.normalized;
        
        // Гарантируем спавн игрока как минимум в 2.2 метра от центра авто, чтобы он не зацеплялся боками
        candidatePos = transform.position + veeredDir * Random.Range(2.2f, 3.2f);
        
        return candidatePos;
    }
}
