/*
 * Gives one fleece a knight look through Harmony patches: its menu icon becomes a sprite cropped
 * from a PNG beside the plugin assembly, and the player's Spine skeleton gets redrawn limbs, a
 * slimmed body and a central cloak. KnightBodyOverlay builds its limb meshes and cloak region
 * once. Each frame, BeginFrame fixes an origin and a unit down axis from the BACK_TOP and HIP
 * bones. Replacement then builds world-space shapes from those values and converts them into the
 * slot bone's local space. KnightMeshPatch wraps SkeletonRenderer.GenerateMesh so the KnightVisual
 * found for a renderer is called before and after mesh generation, and KnightSkinReadyPatch queues
 * that visual after each skin change.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Lamb.UI;
using Lamb.UI.Assets;
using Spine;
using Spine.Unity;
using UnityEngine;

namespace HollowKnightCult;

/// <summary>
/// For an equipped fleece, this postfix returns the knight sprite in place of the game's, loading
/// it on first use.
/// </summary>
[HarmonyPatch(typeof(FleeceIconMapping), "GetImage", typeof(int))]
internal static class KnightPortraitPatch
{
    private static Sprite icon;
    private static Texture2D texture;
    /// <summary>
    /// Set before the first load, so a missing or undecodable file is tried only once; Release
    /// clears it so the next call loads again.
    /// </summary>
    private static bool attempted;

    /// <summary>
    /// __0 is the fleece index passed to GetImage. A null original result is left alone, because
    /// its size is needed to scale the new sprite.
    /// </summary>
    private static void Postfix(int __0, ref Sprite __result)
    {
        if (!SkinSelection.IsEquipped(__0) || __result == null) return;
        if (!attempted)
        {
            attempted = true;
            try
            {
                string root = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                // LoadImage replaces the 2x2 size with the decoded image's dimensions.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(root, "assets", "knight-selected-v1.png"))))
                {
                    Debug.LogWarning("Knight fleece portrait: the image can't be decoded.");
                    // The texture stays allocated while icon stays null, so later calls keep the
                    // game's sprite and Release still destroys the texture.
                    return;
                }
                texture.wrapMode = TextureWrapMode.Clamp;
                // Unity counts texture rows from the bottom, so a 490 px tall crop whose top is 98
                // px below the top edge starts at height - 588; it is 482 px wide starting at x =
                // 90.
                var rect = new Rect(90, texture.height - 98 - 490, 482, 490);
                // Pixels per unit is chosen so 490 px covers the original sprite's world height:
                // an original 100 px tall at 100 ppu is one unit tall, so the new ppu is 490.
                icon = Sprite.Create(texture, rect, new Vector2(.5f, .5f), 490 * __result.pixelsPerUnit / __result.rect.height);
            }
            catch (Exception error) { Debug.LogWarning("Knight fleece portrait: " + error.Message); }
        }
        if (icon != null) __result = icon;
    }

    internal static void Release()
    {
        if (icon != null) UnityEngine.Object.Destroy(icon);
        if (texture != null) UnityEngine.Object.Destroy(texture);
        icon = null; texture = null; attempted = false;
    }
}

/// <summary>
/// BeginFrame must run each frame before Replacement, because every shape is measured from the
/// origin and down axis it stores.
/// </summary>
public sealed class KnightBodyOverlay
{
    private readonly Skeleton _skeleton;
    /// <summary>
    /// A private slot that shares PonchoExtra's setup data but is bound to BACK_TOP, so the cloak
    /// is placed in that bone's space.
    /// </summary>
    private readonly Slot _centralSlot;
    private readonly float _headWidth;
    private float _originX;
    private float _originY;
    private float _downX;
    private float _downY;
    private bool _compactArms;
    private readonly Dictionary<string, RegionAttachment> _parts = new();
    /// <summary>
    /// Keeps one copy per source attachment, so the slimmed body is rewritten in place each frame
    /// instead of copied again.
    /// </summary>
    private readonly Dictionary<Attachment, Attachment> _darkParts = new();
    private readonly Dictionary<string, MeshAttachment> _limbs = new();

    public KnightBodyOverlay(Skeleton skeleton, AtlasAttachmentLoader loader, float headWidth)
    {
        _skeleton = skeleton;
        _centralSlot = new Slot(skeleton.FindSlot("images/PonchoExtra").Data, skeleton.FindBone("BACK_TOP"));
        _headWidth = headWidth;
        // Only the atlas region is kept from this region attachment; every limb mesh samples it.
        var limbRegion = (AtlasRegion)loader.NewRegionAttachment(null, "LimbMaterial", "head_front").RendererObject;
        foreach (string name in new[] { "ARM_LEFT", "images/Arm", "images/Leg3", "images/Leg2" })
        {
            // Each limb is a strip of 4 left/right vertex pairs, and the triangle list joins each
            // neighbouring pair with two triangles.
            var limb = new MeshAttachment("HK_Silhouette_" + name)
            {
                RendererObject = limbRegion,
                WorldVerticesLength = 16,
                Vertices = new float[16],
                UVs = new float[16],
                Triangles = new[] { 0, 1, 2, 1, 3, 2, 2, 3, 4, 3, 5, 4, 4, 5, 6, 5, 7, 6 }
            };
            // Every UV points at one spot, the region's horizontal middle at 48% of its V range,
            // so the limb draws as a flat colour.
            for (int i = 0; i < limb.UVs.Length; i += 2)
            {
                limb.UVs[i] = limbRegion.u + (limbRegion.u2 - limbRegion.u) * .5f;
                limb.UVs[i + 1] = limbRegion.v + (limbRegion.v2 - limbRegion.v) * .48f;
            }
            limb.DeformAttachment = limb; _limbs.Add(name, limb);
        }
        // Only PonchoExtra gets a replacement region, cloak_center, which Replaces reports and
        // CentralCloak reshapes.
        foreach (var part in new[] { ("images/PonchoExtra", "cloak_center") })
        {
            RegionAttachment attachment = loader.NewRegionAttachment(null, "HK_" + part.Item2, part.Item2);
            attachment.Path = part.Item2; _parts.Add(part.Item1, attachment);
        }
    }

    public bool Replaces(Slot slot) { return _parts.ContainsKey(slot.Data.Name); }
    /// <summary>
    /// The other poncho slots, the arm spikes, the front arm bits and the weapon hand are hidden
    /// rather than redrawn.
    /// </summary>
    public bool Hides(Slot slot) { return (slot.Data.Name.StartsWith("images/Poncho", StringComparison.Ordinal) && !Replaces(slot)) || slot.Data.Name == "ArmSpikes" || slot.Data.Name == "images/Arm_frontbit" || slot.Data.Name == "images/Arm_frontbit2" || slot.Data.Name == "Weapons/weaponHand"; }

    public void BeginFrame(float? chinX = null, float? chinY = null, bool compactArms = false, bool verticalRoll = false)
    {
        _compactArms = compactArms;
        Bone originBone = _skeleton.FindBone("BACK_TOP"), downBone = _skeleton.FindBone("HIP");
        _originX = originBone.WorldX;
        _originY = originBone.WorldY;
        _downX = downBone.WorldX - _originX;
        _downY = downBone.WorldY - _originY;
        float length = (float)Math.Sqrt(_downX * _downX + _downY * _downY);
        // If hip and back top coincide, the axis falls back to straight down (0, -1) instead of
        // dividing by zero.
        if (length < .00001f) { _downX = 0; _downY = -1; } else { _downX /= length; _downY /= length; }
        if (verticalRoll) { _downX = 0; _downY = -1; }
        // Both chin coordinates must be given. The origin then sits 1% of the head width past the
        // chin along the down axis, so head width 100 gives 1 unit.
        if (chinX.HasValue && chinY.HasValue) { _originX = chinX.Value + _downX * _headWidth * .01f; _originY = chinY.Value + _downY * _headWidth * .01f; }
    }

    /// <summary>
    /// Positive depths lie toward the hip.
    /// </summary>
    private float Depth(float x, float y) { return (x - _originX) * _downX + (y - _originY) * _downY; }
    public static bool IsDarkPart(Slot slot) { return slot.Data.Name == "images/Body" || IsLimb(slot); }
    public static bool IsLimb(Slot slot) { return slot.Data.Name == "ARM_LEFT" || slot.Data.Name == "images/Arm" || slot.Data.Name == "images/Leg3" || slot.Data.Name == "images/Leg2"; }

    private Attachment PlaceLimb(Slot slot, MeshAttachment limb)
    {
        // A near-zero determinant means WorldToLocal could not map points back into the bone's
        // space, so the slot gets null.
        if (slot.Attachment == null || Math.Abs(slot.Bone.A * slot.Bone.D - slot.Bone.B * slot.Bone.C) < .00000001f) return null;
        bool arm = slot.Data.Name == "ARM_LEFT" || slot.Data.Name == "images/Arm";
        // ARM_LEFT and images/Leg3 use the LEFT bones; images/Arm and images/Leg2 use the RIGHT
        // bones.
        string side = slot.Data.Name == "ARM_LEFT" || slot.Data.Name == "images/Leg3" ? "LEFT" : "RIGHT";
        Bone top = _skeleton.FindBone((arm ? "SHOULDER_" : "LEG_TOP_") + side), bottom = _skeleton.FindBone((arm ? "ARM_" : "LEG_BTM_") + side), end = _skeleton.FindBone((arm ? "HAND_" : "FOOT_") + side);
        float endX = end.WorldX, endY = end.WorldY, topX = top.WorldX, topY = top.WorldY, midX = bottom.WorldX, midY = bottom.WorldY;
        if (arm)
        {
            float shoulderOffset = (topX - _originX) * -_downY + (topY - _originY) * _downX;
            // The shoulder is clamped to within 0.14 head widths of the centre line and moved
            // 0.025 head widths below the origin, and the elbow moves half as far.
            shoulderOffset = Math.Max(-_headWidth * .14f, Math.Min(_headWidth * .14f, shoulderOffset));
            float outX = _originX + _downX * _headWidth * .025f - _downY * shoulderOffset;
            float outY = _originY + _downY * _headWidth * .025f + _downX * shoulderOffset;
            midX += (outX - topX) * .5f; midY += (outY - topY) * .5f; topX = outX; topY = outY;
            if (_compactArms)
            {
                // lateral and vertical are the hand's offset from the shoulder, across and along
                // the down axis.
                float lateral = (endX - topX) * -_downY + (endY - topY) * _downX;
                float vertical = (endX - topX) * _downX + (endY - topY) * _downY;
                // The further out the hand points, the higher the arm is raised: pitch is 95
                // degrees from down plus up to 20 degrees, reached at 120 degrees outward, so a
                // hand 60 degrees out gives 105.
                double outward = Math.Abs(Math.Atan2(lateral, vertical) * 180 / Math.PI), pitch = (95 + Math.Min(1, outward / 120) * 20) * Math.PI / 180;
                int sideSign = lateral < 0 ? -1 : 1; float reach = _headWidth * .25f;
                // The compact hand is placed 0.25 head widths from the shoulder at that pitch, on
                // the same side as the original hand.
                endX = topX + (float)(Math.Cos(pitch) * _downX - Math.Sin(pitch) * _downY * sideSign) * reach;
                endY = topY + (float)(Math.Cos(pitch) * _downY + Math.Sin(pitch) * _downX * sideSign) * reach;
            }
            // For arms the elbow is the midpoint of shoulder and hand, replacing the bone
            // position.
            midX = (topX + endX) * .5f; midY = (topY + endY) * .5f;
        }
        float dirX = endX - midX, dirY = endY - midY; float dirLength = (float)Math.Sqrt(dirX * dirX + dirY * dirY);
        if (dirLength < .00001f) { dirX = _downX; dirY = _downY; } else { dirX /= dirLength; dirY /= dirLength; }
        // Four rows taper to a zero-width tip 0.018 head widths past the end: arms are 0.0882,
        // 0.0621 and 0.02287 head widths wide, legs 0.0936, 0.065 and 0.0156. The middle row is
        // aligned with the whole limb.
        Ribbon(limb, slot.Bone, 0, topX, topY, midX - topX, midY - topY, _headWidth * (arm ? .0882f : .0936f));
        Ribbon(limb, slot.Bone, 4, midX, midY, endX - topX, endY - topY, _headWidth * (arm ? .0621f : .065f));
        Ribbon(limb, slot.Bone, 8, endX, endY, dirX, dirY, _headWidth * (arm ? .02287f : .0156f));
        Ribbon(limb, slot.Bone, 12, endX + dirX * _headWidth * .018f, endY + dirY * _headWidth * .018f, dirX, dirY, 0);
        return limb;
    }

    /// <summary>
    /// Writes one vertex pair as a segment of the given width, centred on (x, y) and perpendicular
    /// to (dx, dy), in the bone's local space; a zero direction counts as straight down.
    /// </summary>
    private static void Ribbon(MeshAttachment mesh, Bone bone, int i, float x, float y, float dx, float dy, float width)
    {
        float length = (float)Math.Sqrt(dx * dx + dy * dy);
        if (length < .00001f) { dx = 0; dy = -1; length = 1; }
        // For example, direction (0, -1) with width 2 gives offset (1, 0), so the pair lands at x
        // - 1 and x + 1.
        float ox = -dy / length * width * .5f, oy = dx / length * width * .5f;
        bone.WorldToLocal(x - ox, y - oy, out mesh.Vertices[i], out mesh.Vertices[i + 1]);
        bone.WorldToLocal(x + ox, y + oy, out mesh.Vertices[i + 2], out mesh.Vertices[i + 3]);
    }

    /// <summary>
    /// Returns null for an empty slot, a bone that cannot be inverted, or an attachment that is
    /// neither a mesh nor a region.
    /// </summary>
    private Attachment SlimDarkPart(Slot slot)
    {
        Attachment source = slot.Attachment;
        if (source == null || Math.Abs(slot.Bone.A * slot.Bone.D - slot.Bone.B * slot.Bone.C) < .00000001f) return null;
        Attachment dark;
        float[] points;
        if (!_darkParts.TryGetValue(source, out dark))
        {
            dark = source.Copy();
            // Clearing Bones and allocating a fresh array lets the copy hold plain vertices in the
            // slot bone's space, which the loop below fills.
            if (dark is MeshAttachment fitted) { fitted.Bones = null; fitted.Vertices = new float[fitted.WorldVerticesLength]; fitted.DeformAttachment = fitted; }
            _darkParts.Add(source, dark);
        }
        if (source is MeshAttachment mesh) { points = new float[mesh.WorldVerticesLength]; mesh.ComputeWorldVertices(slot, 0, points.Length, points, 0, 2); }
        else if (source is RegionAttachment region) { points = new float[8]; region.ComputeWorldVertices(slot.Bone, points, 0, 2); }
        else return null;
        // The torso narrows about BACK_TOP and keeps 65% of its width; other slots narrow about
        // their own bone and keep 52%.
        Bone crossBone = IsTorso(slot) ? _skeleton.FindBone("BACK_TOP") : slot.Bone;
        float crossX = -_downY, crossY = _downX, keep = IsTorso(slot) ? .65f : .52f;
        for (int i = 0; i < points.Length; i += 2)
        {
            // For example, a point 10 units to the side with keep 0.65 moves 3.5 units inward,
            // ending 6.5 units out.
            float sideways = (points[i] - crossBone.WorldX) * crossX + (points[i + 1] - crossBone.WorldY) * crossY;
            float x = points[i] - crossX * sideways * (1 - keep), y = points[i + 1] - crossY * sideways * (1 - keep);
            if (dark is MeshAttachment fitted) slot.Bone.WorldToLocal(x, y, out fitted.Vertices[i], out fitted.Vertices[i + 1]);
            else Corner((RegionAttachment)dark, slot.Bone, i, x, y);
        }
        return dark;
    }

    private static bool IsTorso(Slot slot) { return slot.Data.Name == "images/Body"; }

    private Attachment CentralCloak(Slot slot, RegionAttachment part)
    {
        Attachment body = _skeleton.FindSlot("images/Body").Attachment;
        if (body == null || Math.Abs(_centralSlot.Bone.A * _centralSlot.Bone.D - _centralSlot.Bone.B * _centralSlot.Bone.C) < .00000001f) return null;
        Bone leftFoot = _skeleton.FindBone("FOOT_LEFT"), rightFoot = _skeleton.FindBone("FOOT_RIGHT");
        // Length is the mean depth of the two feet minus 0.07 head widths, clamped to 0.3 to 0.65
        // head widths: feet 0.8 deep at head width 1 give 0.73, clamped to 0.65.
        float feetDepth = (Depth(leftFoot.WorldX, leftFoot.WorldY) + Depth(rightFoot.WorldX, rightFoot.WorldY)) * .5f;
        float length = Math.Max(_headWidth * .3f, Math.Min(_headWidth * .65f, feetDepth - _headWidth * .07f));
        float topX = _originX - _downX * _headWidth * .035f, topY = _originY - _downY * _headWidth * .035f;
        float bottomX = _originX + _downX * length, bottomY = _originY + _downY * length;
        // Both ends grow by 6/409 of the cloak length; with head width 1 and length 0.5 that is
        // about 0.0078 each.
        float shift = (length + _headWidth * .035f) * 6 / 409f;
        topX -= _downX * shift; topY -= _downY * shift; bottomX += _downX * shift; bottomY += _downY * shift;
        float crossX = -_downY, crossY = _downX;
        // This comes to about 0.29 head widths.
        float halfWidth = _headWidth * .28f * 349 / 337;
        // Corners go bottom then top on the minus-cross side, then top then bottom on the
        // plus-cross side, filling Offset in that order.
        Corner(part, _centralSlot.Bone, 0, bottomX - crossX * halfWidth, bottomY - crossY * halfWidth);
        Corner(part, _centralSlot.Bone, 2, topX - crossX * halfWidth, topY - crossY * halfWidth);
        Corner(part, _centralSlot.Bone, 4, topX + crossX * halfWidth, topY + crossY * halfWidth);
        Corner(part, _centralSlot.Bone, 6, bottomX + crossX * halfWidth, bottomY + crossY * halfWidth);
        return part;
    }

    /// <summary>
    /// Each call overwrites the single private slot's attachment and colour. The colour is white,
    /// and alpha follows the body slot so the cloak fades with it.
    /// </summary>
    public Slot CentralRenderSlot(Slot original)
    {
        _centralSlot.Attachment = original.Attachment;
        _centralSlot.R = _centralSlot.G = _centralSlot.B = 1;
        _centralSlot.A = _skeleton.FindSlot("images/Body").A;
        return _centralSlot;
    }

    /// <summary>
    /// The four limb slots, the body and PonchoExtra get computed attachments; every other slot
    /// gets null.
    /// </summary>
    public Attachment Replacement(Slot slot)
    {
        if (_limbs.TryGetValue(slot.Data.Name, out MeshAttachment limb)) return PlaceLimb(slot, limb);
        if (slot.Data.Name == "images/Body") return SlimDarkPart(slot);
        if (slot.Data.Name == "images/PonchoExtra") return CentralCloak(slot, _parts[slot.Data.Name]);
        return null;
    }

    /// <summary>
    /// A region attachment keeps its four corners as x/y pairs in Offset, so offsets 0, 2, 4 and 6
    /// each select a corner.
    /// </summary>
    private static void Corner(RegionAttachment part, Bone bone, int offset, float x, float y)
    {
        bone.WorldToLocal(x, y, out float localX, out float localY);
        part.Offset[offset] = localX; part.Offset[offset + 1] = localY;
    }
}

internal static class KnightFleece
{
    /// <summary>
    /// Reads false while DataManager.Instance is null, so it can be checked before game data
    /// exists.
    /// </summary>
    internal static bool IsEquipped { get { return DataManager.Instance != null && SkinSelection.IsEquipped(DataManager.Instance.PlayerFleece); } }
}

[HarmonyPatch(typeof(PlayerFarming), "SetSkin", typeof(bool))]
internal static class KnightSkinReadyPatch
{
    private static void Postfix(PlayerFarming __instance)
    {
        // Runs after every PlayerFarming.SetSkin call, so the visual follows each skin change.
        KnightVisual.QueueAttachment(__instance.Spine, __instance);
    }
}

[HarmonyPatch(typeof(SkeletonRenderer), "GenerateMesh")]
internal static class KnightMeshPatch
{
    private static void Prefix(SkeletonRenderer __instance, out KnightVisual __state)
    {
        // Harmony hands this __state to Postfix and Finalizer; it is null for renderers without a
        // visual.
        __state = KnightVisual.FindForRenderer(__instance);
        __state?.BeforeGenerateMesh();
    }

    private static void Postfix(KnightVisual __state) => __state?.AfterGenerateMesh();

    /// <summary>
    /// Finalizers also run when GenerateMesh throws, so the after step still happens, and returning
    /// __exception passes any exception on unchanged.
    /// </summary>
    private static Exception Finalizer(Exception __exception, KnightVisual __state)
    {
        __state?.AfterGenerateMesh();
        return __exception;
    }
}
