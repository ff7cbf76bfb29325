using UnityEngine;
using Unity.Netcode;

/// <summary>
/// Turns this object about the vertical axis each frame so it faces the same way as the local
/// player's camera; nothing happens until such a camera is found.
/// </summary>
public class GrassBillboard : MonoBehaviour
{
    private Camera _localCam;

    private void LateUpdate()
    {
        // Если камеры пока нет, ищем её локального владельца среди сетевых объектов
        if (_localCam == null || !_localCam.gameObject.activeInHierarchy)
        {
            // The lookup is retried every frame while the cached camera is missing or inactive, so
            // a respawned or re-enabled player camera is picked up again.
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsClient)
            {
                var spawnManager = NetworkManager.Singleton.SpawnManager;
                if (spawnManager != null)
                {
                    NetworkObject playerObj = spawnManager.GetLocalPlayerObject();
                    if (playerObj != null)
                    {
                        _localCam = playerObj.GetComponentInChildren<Camera>();
                    }
                }
            }
        }

        // Если камера найдена — вычисляем поворот
        if (_localCam != null)
        {
            Vector3 lookDir = _localCam.transform.forward;
            lookDir.y = 0; // Сохраняем вертикаль, чтобы кустики не наклоняла голова в пропасть
            // A camera looking straight up or down leaves almost no horizontal direction;
            // LookRotation on a near-zero vector would be meaningless, so the last rotation is
            // kept.
            if (lookDir.sqrMagnitude > 0.001f)
            {
                // Жесткое вращение по камере (Billboard)
                transform.rotation = Quaternion.LookRotation(lookDir);
            }
        }
    }
}
