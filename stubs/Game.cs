// Stand-in for the game's own classes that the plug-in reads and patches: the player, its save data
// and the menus' fleece portraits. The patched methods are kept out of line so that the patches hold.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Spine.Unity;
using UnityEngine;

public class PlayerFarming
{
    public readonly SkeletonAnimation Spine = new SkeletonAnimation(PlayerSkeleton.Create());
    /// <summary>Where the player faces, in degrees: 0 right, 90 up, 180 left, 270 down.</summary>
    public float FacingAngle;
    public bool IsDodgeRolling;

    /// <summary>Puts the player's skin on the skeleton; the flag's meaning in the game isn't needed here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSkin(bool refresh) => Spine.Skeleton.SetSkin(Spine.Skeleton.Data.FindSkin("Lamb"));
}

public class DataManager
{
    /// <summary>Null until the game has loaded its save data.</summary>
    public static DataManager Instance;
    public int PlayerFleece;
}

namespace Lamb.UI.Assets
{
    public class FleeceIconMapping
    {
        private readonly Dictionary<int, Sprite> _images;
        public FleeceIconMapping(Dictionary<int, Sprite> images) { _images = images; }

        /// <summary>The game's own portrait of a fleece, or null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Sprite GetImage(int fleece) => _images.TryGetValue(fleece, out Sprite image) ? image : null;
    }
}
