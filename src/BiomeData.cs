/*
 * Serializable per-biome settings edited in the Unity inspector: the biome kind, chunk prefab,
 * name, chunk-count bounds, ambient, looping and sky audio with volume modifiers, and enemy skin
 * sets per tier.
 */
using UnityEngine;

[System.Serializable]
public class BiomeData
{
    public BiomeType biomeType;
    public GameObject chunkPrefab;

    /// <summary>
    /// Hidden from the inspector but still serialized because it is public, so it can be assigned
    /// from code without an editable field.
    /// </summary>
    [HideInInspector]
    public GameObject transitionPrefab;

    public string biomeName = "Outskirts";
    public int minChunks = 40;
    public int maxChunks = 80;

    [Header("--- ЭМБИЕНТ БИОМА (ТОЧЕЧНЫЕ ЗВУКИ) ---")]
    public AudioClip[] biomeAmbientClips;
    [Range(0f, 1f)] public float ambientVolumeMod = 0.6f;

    [Header("--- ПОСТОЯННЫЙ ФОН (LOOP) ---")]
    public AudioClip biomeLoopClip;
    [Range(0f, 1f)] public float loopVolumeMod = 0.4f;

    [Header("--- ЗВУКИ В НЕБЕ (SKY) ---")]
    public AudioClip[] skyClips;
    public float minSkyInterval = 25f;
    public float maxSkyInterval = 60f;
    [Range(0f, 1f)] public float skyVolumeMod = 0.7f;
    public float skySpeed = 40f;

    [Header("--- УНИКАЛЬНЫЕ СПРАЙТЫ ВРАГОВ ДЛЯ БИОМА ---")]
    public EnemySkinConfig[] biomeSkinsTier1;
    public EnemySkinConfig[] biomeSkinsTier2;
    public EnemySkinConfig[] biomeSkinsTier3;
    public EnemySkinConfig[] biomeSkinsExploder;
}
