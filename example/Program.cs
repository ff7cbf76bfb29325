using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityStandIn;

/// <summary>
/// Unity's part and no more: builds the scene, clicks HOST on the menu's screen, walks the local
/// player forward through its CharacterController as input would, and runs the player loop at 60
/// frames a second, printing what a player would see.
/// Usage: dotnet run --project example [seconds] [walking speed]
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 60f;
        float speed = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 6f;

        Host.Reset(seed: 9);
        Host.DataPath = Path.Combine(Path.GetTempPath(), "highway-example-" + Guid.NewGuid().ToString("N"));
        GameScene scene = GameScene.Build();

        Host.Step();
        Console.WriteLine("MENU: " + string.Join(" | ", Host.Screen.Where(i => i.kind != "Box").Select(i => i.text)));
        Host.Click("HOST");
        Console.WriteLine($"HOST clicked: game active {NetworkMenu.IsGameActive}, player spawned {scene.LocalPlayer != null}");

        CharacterController walker = scene.LocalPlayer.GetComponent<CharacterController>();
        int frames = Mathf.RoundToInt(seconds / Host.FrameTime);
        for (int frame = 1; frame <= frames; frame++)
        {
            walker.Move(Vector3.forward * (speed * Host.FrameTime));
            // A player keeps pressing F four times a second: rescuing civilians, looting corpses.
            if (frame % 15 == 0) Host.Press(KeyCode.F);
            Host.Step();
            if (frame % 300 == 0 || frame == frames) Report(scene);
        }

        Host.Press(KeyCode.Tab);
        Host.Step();
        Host.Click("SHOP");
        Host.Step();
        Console.WriteLine("SHOP SCREEN:");
        Console.WriteLine(Host.ScreenText);
        if (Host.Exceptions.Count > 0) Console.WriteLine($"{Host.Exceptions.Count} script exceptions, first: {Host.Exceptions[0]}");
        if (Directory.Exists(Host.DataPath)) Directory.Delete(Host.DataPath, true);
    }

    private static void Report(GameScene scene)
    {
        GameObject player = scene.LocalPlayer;
        PlayerCombat combat = player.GetComponent<PlayerCombat>();
        BiomeData biome = scene.highway.GetBiomeAtZ(player.transform.position.z);
        string enemies = string.Join(" ", UnityEngine.Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None)
            .GroupBy(e => e.currentAction.Value).OrderBy(g => g.Key).Select(g => $"{g.Key}:{g.Count()}"));
        Console.WriteLine($"t={Time.time,5:F1}s  Z={player.transform.position.z,6:F1}  HP={combat.currentHP.Value,5:F1}{(combat.isDowned.Value ? " DOWNED" : "")}" +
            $"  ${EconomyManager.Profile.totalMoney}  biome={biome?.biomeName} ({scene.atmosphere.currentBiome})" +
            $"  chunks={UnityEngine.Object.FindObjectsByType<ChunkSettings>(FindObjectsSortMode.None).Length} front={scene.highway.safeZoneFrontZ.Value:F0}" +
            $"  enemies[{enemies}]  fogZ={scene.fog.transform.position.z:F1}");
    }
}
