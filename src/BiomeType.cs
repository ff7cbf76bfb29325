/// <summary>
/// The kinds of biome, with fixed numeric values, set on BiomeData and BiomeTrigger.
/// </summary>
public enum BiomeType
{
    Outskirts = 0,
    Underpass = 1,
    BackwaterTown = 2,
    AridDesert = 3,
    LowlandMarsh = 4,
}
