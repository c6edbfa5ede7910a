/*
 * Checks the plug-in's life cycle end to end: while a Host configured for fleece 3 runs, only that
 * fleece's player draws the knight's head and gets a portrait instead of the game's sprite, and
 * once the Host is disposed fleece 3 gets the lamb and the game's sprite again.
 */
using System.Collections.Generic;
using System.Linq;
using Lamb.UI.Assets;
using UnityEngine;
using Xunit;

namespace HollowKnightCult.Tests;

public class PluginTests
{
    /// <summary>
    /// A player counts as dressed when any drawn attachment starts with HK_Head_.
    /// </summary>
    private static bool DrawsKnight(PlayerFarming player) => Host.Frame(player).Any(part => part.Attachment.StartsWith("HK_Head_"));

    [Fact]
    public void LoaderStartsThePluginWhosePatchesDressTheFleeceThatTheConfigNames()
    {
        var gameSprite = Sprite.Create(new Texture2D(245, 245, TextureFormat.RGBA32, false), new Rect(0, 0, 245, 245), new Vector2(.5f, .5f), 100);
        var icons = new FleeceIconMapping(new Dictionary<int, Sprite> { [0] = gameSprite, [3] = gameSprite });
        using (var host = new Host(knightFleece: 3))
        {
            Assert.True(DrawsKnight(Host.Player(3, 270, "idle")));
            Assert.NotSame(gameSprite, icons.GetImage(3));
            Assert.False(DrawsKnight(Host.Player(0, 270, "idle")));
            Assert.Same(gameSprite, icons.GetImage(0));
        }
        // Once the loader has stopped the plug-in, its patches are gone.
        Assert.False(DrawsKnight(Host.Player(3, 270, "idle")));
        Assert.Same(gameSprite, icons.GetImage(3));
    }
}
