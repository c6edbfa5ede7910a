/*
 * Checks the knight overlay through Host, which starts the plug-in for a configured fleece, builds
 * players with given facing and tracks, and returns the parts one mesh generation draws. The tests
 * cover which slots the knight swaps, hides, tints and reorders, the rule that the lamb's
 * attachments, colours and draw order are back afterwards, the animation-name rules that decide
 * whether arms hang, hide or fold, and how facing and dodge rolls mirror, tilt and squash the
 * head. Each test disposes its Host, so the plug-in is stopped before the next one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Spine.Unity;
using Xunit;

namespace HollowKnightCult.Tests;

public class KnightTests
{
    /// <summary>
    /// Single throws unless exactly one drawn part has the slot, so each lookup also asserts the
    /// slot is drawn once.
    /// </summary>
    private static DrawnPart Part(List<DrawnPart> drawn, string slot) => drawn.Single(part => part.Slot == slot);

    [Fact]
    public void KnightIsDrawnForOneMeshGenerationAndTheLambRestoredAfterIt()
    {
        using var host = new Host(knightFleece: 7);
        var player = Host.Player(7, 270, "idle", "attack");
        var skeleton = player.Spine.Skeleton;
        player.Spine.AnimationState.Update(.1f);
        skeleton.UpdateWorldTransform();
        // The snapshot is taken after the pose is updated and before the frame, so the checks at
        // the end see only what drawing changed.
        var before = skeleton.Slots.Select(slot => (slot.Attachment, slot.R, slot.G, slot.B, slot.A)).ToList();
        var order = skeleton.DrawOrder.ToList();

        var drawn = Host.Frame(player, 0);

        var names = drawn.Select(part => part.Slot).ToList();
        Assert.Equal("HK_Head_Front", Part(drawn, "images/HeadFront").Attachment);
        // The back of the head is dropped and the front slot carries the knight's head.
        Assert.DoesNotContain("images/HeadBack", names);
        foreach (string hidden in new[] { "EAR_LEFT", "EYE_RIGHT", "images/Bell", "CROWN", "images/Poncho", "images/Arm_frontbit", "Weapons/weaponHand" })
            Assert.DoesNotContain(hidden, names);
        foreach (string limb in new[] { "ARM_LEFT", "images/Arm", "images/Leg2", "images/Leg3" })
            Assert.Equal("HK_Silhouette_" + limb, Part(drawn, limb).Attachment);
        // The body stays drawn but tinted, its red channel expected at 0.035.
        Assert.Equal(0.035f, Part(drawn, "images/Body").R);
        int body = names.IndexOf("images/Body");
        // In the lamb's order ARM_LEFT and PonchoExtra come before Body and images/Arm after
        // Poncho, so the knight moves all three to just after the body.
        Assert.Equal(new[] { "ARM_LEFT", "images/Arm", "images/PonchoExtra" }, names.Skip(body + 1).Take(3));
        Assert.Equal("HK_cloak_center", Part(drawn, "images/PonchoExtra").Attachment);
        int head = names.IndexOf("images/HeadFront");
        // Exactly two parts follow the front head, the right radiance before the left.
        Assert.Equal(new[] { "HK_Radiance_Right", "HK_Radiance_Left" }, drawn.Skip(head + 1).Select(part => part.Attachment));

        // After the frame every slot has its own attachment and colour again and the draw order is
        // unchanged.
        Assert.Equal(before, skeleton.Slots.Select(slot => (slot.Attachment, slot.R, slot.G, slot.B, slot.A)));
        Assert.Equal(order, skeleton.DrawOrder);
    }

    [Fact]
    public void AnotherFleeceDrawsTheLambUnchanged()
    {
        using var host = new Host(knightFleece: 7);
        var player = Host.Player(1, 270, "idle");
        var drawn = Host.Frame(player);
        // For a fleece other than the configured one, the drawn parts match the draw order slot
        // for slot with the lamb's own attachments and untinted red.
        Assert.Equal(player.Spine.Skeleton.DrawOrder.Select(slot => (slot.Data.Name, slot.Attachment.Name)), drawn.Select(part => (part.Slot, part.Attachment)));
        Assert.All(drawn, part => Assert.Equal(1f, part.R));
    }

    /// <summary>
    /// A folder such as starving/ or a prefix such as stop still counts as idle or run; the boss/
    /// folder, a -holding suffix and an empty name do not.
    /// </summary>
    [Theory]
    [InlineData("stoprun", true)]
    [InlineData("starving/run-fast", true)]
    [InlineData("boss/idle", false)]
    [InlineData("idle-holding", false)]
    [InlineData("", false)]
    public void BasicMovementIsIdleOrRunUnderAListedOption(string name, bool expected)
    {
        Assert.Equal(expected, KnightSkeletonOverlay.IsBasicMovement(name));
    }

    /// <summary>
    /// Blink may play alongside movement, an attack-combo track keeps the arms, and no track at all
    /// does not hide them.
    /// </summary>
    [Theory]
    [InlineData(true, "idle")]
    [InlineData(true, "run", "blink")]
    [InlineData(false, "run", "attack-combo")]
    [InlineData(false, "pray")]
    [InlineData(false)]
    public void ArmsHideOnlyForBasicMovementWithNoArmAction(bool expected, params string[] names)
    {
        Assert.Equal(expected, KnightSkeletonOverlay.ShouldHideArms(names));
    }

    /// <summary>
    /// A prayer or rite name anywhere folds the arms, but any holding or attack name among the
    /// tracks keeps them hanging; idle alone never folds them.
    /// </summary>
    [Theory]
    [InlineData(true, "pray")]
    [InlineData(true, "idle", "sermons/preach")]
    [InlineData(false, "pray", "attack")]
    [InlineData(false, "holding", "rituals/drum")]
    [InlineData(false, "idle")]
    public void ArmsAreCompactForPrayerAndRitesUnlessAnyNameHoldsOrAttacks(bool expected, params string[] names)
    {
        Assert.Equal(expected, KnightSkeletonOverlay.UseCompactArms(names));
    }

    [Fact]
    public void LiveTracksDecideWhetherTheArmsHangHideOrFold()
    {
        using var host = new Host(knightFleece: 7);
        // Span is the extent along x for axis 0 or y for axis 1, so hanging arms are taller than
        // wide and folded ones wider than tall.
        float Span(float[] vertices, int axis) => vertices.Where((_, i) => i % 2 == axis).Max() - vertices.Where((_, i) => i % 2 == axis).Min();
        var player = Host.Player(7, 270, "idle", "attack");
        float[] hanging = Part(Host.Frame(player), "ARM_LEFT").WorldVertices;
        Assert.True(Span(hanging, 1) > Span(hanging, 0));
        // A track faded out to nothing no longer counts, which leaves idle alone: the arms hide.
        player.Spine.AnimationState.Tracks.Items[1].Alpha = 0;
        Assert.DoesNotContain("ARM_LEFT", Host.Frame(player).Select(part => part.Slot));
        // Praying folds them, held out sideways.
        float[] folded = Part(Host.Frame(Host.Player(7, 270, "pray")), "ARM_LEFT").WorldVertices;
        Assert.True(Span(folded, 1) < Span(folded, 0));
    }

    [Fact]
    public void TurnedHeadUsesTheTurnedArtAndALeftTurnMirrorsIt()
    {
        using var host = new Host(knightFleece: 7);
        // Facing 0 gives the right-turned head and 180 the left-turned one.
        float[] right = Part(Host.Frame(Host.Player(7, 0, "idle")), "images/HeadFront").WorldVertices;
        var leftDrawn = Host.Frame(Host.Player(7, 180, "idle"));
        float[] left = Part(leftDrawn, "images/HeadFront").WorldVertices;
        Assert.Equal("HK_Head_FrontTurn", Part(leftDrawn, "images/HeadFront").Attachment);
        // Offsets run bottom-left, top-left, top-right, bottom-right: mirrored, the left edge lies right.
        Assert.True(right[0] < right[6]);
        Assert.True(left[0] > left[6]);
        // The two bottom corners' x sums are opposite to three decimals, so the left head is the
        // right one mirrored about x = 0.
        Assert.Equal(right[0] + right[6], -(left[0] + left[6]), 3);
    }

    [Fact]
    public void SideRollTiltsTheHeadAlongTheBodyAndAVerticalRollFlipsItOverWithoutLimbs()
    {
        using var host = new Host(knightFleece: 7);
        var side = Host.Player(7, 0, "roll");
        side.IsDodgeRolling = true;
        // Turning HIP by -90 degrees maps its up direction (0, 1) to (1, 0), laying the body along
        // +x.
        side.Spine.Skeleton.FindBone("HIP").Rotation = -90;
        float[] tilted = Part(Host.Frame(side), "images/HeadFront").WorldVertices;
        // The head's up edge, bottom-left to top-left, points from HIP to BACK_TOP: along +x.
        Assert.True(tilted[2] - tilted[0] > 100 && Math.Abs(tilted[3] - tilted[1]) < .01f);

        var vertical = Host.Player(7, 90, "roll");
        vertical.IsDodgeRolling = true;
        // Height is the bottom-left to top-left rise of the head's quad.
        float Height(float[] vertices) => vertices[3] - vertices[1];
        var upright = Host.Frame(vertical, 0);
        float full = Height(Part(upright, "images/HeadFront").WorldVertices);
        // A vertical roll draws no silhouette limbs.
        Assert.DoesNotContain(upright, part => part.Attachment.StartsWith("HK_Silhouette_"));
        // A quarter through the roll the head is edge-on: 12% of its height.
        Assert.Equal(.12f, Height(Part(Host.Frame(vertical, .125f), "images/HeadFront").WorldVertices) / full, 3);
    }
}
