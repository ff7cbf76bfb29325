using UnityEngine;

/// <summary>
/// Holds the biome the player is in; BiomeTrigger sets it when the player enters a zone.
/// </summary>
public class HighwayAtmosphere : MonoBehaviour
{
    public static HighwayAtmosphere Instance;

    [Header("--- ТЕКУЩИЙ БИОМ ---")]
    public BiomeType currentBiome = BiomeType.Outskirts;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
    }

    public void SetBiome(BiomeType biome)
    {
        currentBiome = biome;
    }
}
