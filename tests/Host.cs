using System;
using System.Collections.Generic;
using System.IO;
using HollowKnightCult;
using Spine.Unity;
using UnityEngine;
using Xunit;

// The plug-in, its patches and the game's statics are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HollowKnightCult.Tests;

/// <summary>The loader's and the game's part: a config file naming the knight's fleece, the plug-in started and stopped.</summary>
internal sealed class Host : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "knight-" + Guid.NewGuid().ToString("N"));
    private MonoBehaviour _plugin;

    public Host(int knightFleece)
    {
        Directory.CreateDirectory(Path.Combine(_folder, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(_folder, "BepInEx", "config", "HollowKnightCult.cfg"), $"[Knight]\nFleece = {knightFleece}\n");
        Directory.SetCurrentDirectory(_folder);
        Restart();
    }

    /// <summary>Stops the plug-in, as the loader does, and starts it again.</summary>
    public void Restart()
    {
        if (_plugin != null) UnityEngine.Object.Destroy(_plugin);
        _plugin = new GameObject().AddComponent(typeof(Plugin));
    }

    public static PlayerFarming Player(int fleece, float facing, params string[] animations)
    {
        DataManager.Instance = new DataManager { PlayerFleece = fleece };
        var player = new PlayerFarming { FacingAngle = facing };
        player.SetSkin(false);
        for (int track = 0; track < animations.Length; track++) player.Spine.AnimationState.SetAnimation(track, animations[track], false);
        return player;
    }

    public static List<DrawnPart> Frame(PlayerFarming player, float step = .1f)
    {
        player.Spine.AnimationState.Update(step);
        player.Spine.Skeleton.UpdateWorldTransform();
        player.Spine.GenerateMesh();
        return player.Spine.Drawn;
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(_plugin);
        DataManager.Instance = null;
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(_folder, true);
    }
}
