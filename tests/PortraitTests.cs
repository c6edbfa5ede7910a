/*
 * Checks the knight's menu portrait: its crop and scale, that other fleeces keep the game's sprite
 * and a missing entry stays null, and that the image file is read once per start, a file that
 * cannot be decoded leaving the game's sprite and an error on the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HollowKnightCult;
using Lamb.UI.Assets;
using UnityEngine;
using Xunit;

namespace HollowKnightCult.Tests;

public class PortraitTests
{
    private static readonly Sprite GameSprite = Sprite.Create(new Texture2D(245, 245, TextureFormat.RGBA32, false), new Rect(0, 0, 245, 245), new Vector2(.5f, .5f), 100);
    private static readonly FleeceIconMapping Icons = new(new Dictionary<int, Sprite> { [1] = GameSprite, [7] = GameSprite });

    [Fact]
    public void KnightsFleeceGetsTheCroppedPortraitScaledToTheGameSprite()
    {
        using var host = new Host(knightFleece: 7);
        Sprite portrait = Icons.GetImage(7);
        Assert.Equal(new Rect(90, 412, 482, 490), portrait.rect);
        // 490 × 100 / 245 = 200 pixels per unit, so the 490-pixel-tall crop spans 2.45 units, as
        // the 245-pixel game sprite does at 100.
        Assert.Equal(490 * 100 / 245f, portrait.pixelsPerUnit);
        Assert.Same(GameSprite, Icons.GetImage(1));
        Assert.Null(new FleeceIconMapping(new Dictionary<int, Sprite>()).GetImage(7));
    }

    [Fact]
    public void PortraitIsReadOnceAndAgainAfterReleaseAndAnUndecodableOneLeavesTheGameSprite()
    {
        string image = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "assets", "knight-selected-v1.png");
        byte[] original = File.ReadAllBytes(image);
        TextWriter error = Console.Error;
        var log = new StringWriter();
        try
        {
            using var host = new Host(knightFleece: 7);
            Sprite portrait = Icons.GetImage(7);
            // After the first read the file holds three bytes, yet the same sprite comes back
            // until Restart makes the plug-in read it again; the finally block restores the
            // original bytes and console.
            File.WriteAllBytes(image, new byte[] { 1, 2, 3 });
            Assert.Same(portrait, Icons.GetImage(7));
            Console.SetError(log);
            host.Restart();
            Assert.Same(GameSprite, Icons.GetImage(7));
            Assert.Contains("Knight fleece portrait", log.ToString());
        }
        finally
        {
            Console.SetError(error);
            File.WriteAllBytes(image, original);
        }
    }
}
