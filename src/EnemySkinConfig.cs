using UnityEngine;

/// <summary>
/// One enemy look: its sprite and the scale it is drawn at.
/// </summary>
[System.Serializable]
public class EnemySkinConfig
{
    public Sprite skinSprite;
    public float scale = 0.25f;
}
