using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Spine;
using Spine.Unity;
using UnityEngine;

namespace HollowKnightCult;

/// <summary>
/// The knight of one player renderer: builds its overlay after each skin change, applies it before
/// every mesh generation while the knight's fleece is worn, and restores the skeleton after it.
/// </summary>
internal sealed class KnightVisual
{
    private static readonly ConditionalWeakTable<SkeletonRenderer, KnightVisual> Visuals = new();
    private static AtlasAttachmentLoader loader;
    private static bool attempted;

    private readonly SkeletonAnimation _spine;
    private readonly PlayerFarming _player;
    private KnightSkeletonOverlay _overlay;
    private KnightSkeletonOverlay _applied;
    private bool _queued;

    private KnightVisual(SkeletonAnimation spine, PlayerFarming player) { _spine = spine; _player = player; }

    internal static void QueueAttachment(SkeletonAnimation spine, PlayerFarming player)
    {
        Visuals.GetValue(spine, renderer => new KnightVisual(spine, player))._queued = true;
    }

    internal static KnightVisual FindForRenderer(SkeletonRenderer renderer)
    {
        return Visuals.TryGetValue(renderer, out KnightVisual visual) ? visual : null;
    }

    internal void BeforeGenerateMesh()
    {
        if (!KnightFleece.IsEquipped) return;
        if (_queued && Loader() != null)
        {
            _queued = false;
            _overlay = new KnightSkeletonOverlay(_spine.Skeleton, loader.NewRegionAttachment(null, "HK_Head_Front", "head_front"),
                loader.NewRegionAttachment(null, "HK_Head_Back", "head_back"), loader);
        }
        if (_overlay == null) return;
        AnimationState state = _spine.AnimationState;
        var playing = state.Tracks.Where(track => track?.Animation != null && track.Alpha > 0.001f).ToList();
        double facing = _player.FacingAngle * Math.PI / 180;
        float? verticalProgress = null;
        // Within 45 degrees of straight up or down the roll flips the head over instead of tilting it.
        TrackEntry roll = playing.FirstOrDefault(track => track.Animation.Name.IndexOf("roll", StringComparison.OrdinalIgnoreCase) >= 0);
        if (_player.IsDodgeRolling && roll != null && Math.Abs(Math.Sin(facing)) >= Math.Sqrt(.5))
            verticalProgress = roll.AnimationTime / roll.Animation.Duration;
        _overlay.Apply((float)Math.Cos(facing), KnightSkeletonOverlay.ShouldHideArms(state),
            KnightSkeletonOverlay.UseCompactArms(playing.Select(track => track.Animation.Name)), null, _player.IsDodgeRolling, verticalProgress);
        _applied = _overlay;
    }

    internal void AfterGenerateMesh()
    {
        _applied?.Restore();
        _applied = null;
    }

    /// <summary>
    /// The knight atlas beside the plug-in, read once; null when it can't be read, and the lamb is
    /// then drawn unchanged.
    /// </summary>
    private static AtlasAttachmentLoader Loader()
    {
        if (attempted) return loader;
        attempted = true;
        try
        {
            string root = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            loader = new AtlasAttachmentLoader(new Atlas(Path.Combine(root, "assets", "knight.atlas"), new PageLoader()));
        }
        catch (Exception error) { Debug.LogWarning("Knight atlas: " + error.Message); }
        return loader;
    }

    private sealed class PageLoader : TextureLoader
    {
        public void Load(AtlasPage page, string path)
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path))) throw new InvalidDataException("can't decode " + path);
            page.rendererObject = texture;
        }
    }
}
