// Does the mod loader's and the game's part around the plug-in, with the stand-ins in stubs/: starts
// the plug-in, dresses the player, runs a few frames and prints what each one draws, then asks the
// menu for the player's fleece portrait and stops the plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HollowKnightCult;
using Lamb.UI.Assets;
using UnityEngine;

// Without arguments the player wears fleece 0, faces 270 degrees, is not rolling and plays idle
// alone for three frames.
int fleece = 0, frames = 3;
float facing = 270;
bool rolling = false;
string[] animations = { "idle" };
for (int i = 0; i < args.Length; i++)
    switch (args[i])
    {
        // The when guard sends a value flag given last, with nothing after it, to the usage
        // message; args[++i] then consumes the value so the loop skips it.
        case "--fleece" when i + 1 < args.Length: fleece = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
        // Each comma-separated name gets the track of its position, so "idle,attack" puts attack
        // on track 1.
        case "--animations" when i + 1 < args.Length: animations = args[++i].Split(','); break;
        case "--facing" when i + 1 < args.Length: facing = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
        case "--rolling": rolling = true; break;
        case "--frames" when i + 1 < args.Length: frames = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
        default:
            Console.Error.WriteLine("usage: [--fleece N] [--animations idle,attack] [--facing DEGREES] [--rolling] [--frames N]");
            return 2;
    }

// Each frame advances the tracks by 0.1 s, so frame 3 is reported at 0.3 s.
const float Step = .1f;
// Adding the component is what starts the plug-in here, so it comes before the player is dressed
// and drawn.
var plugin = new GameObject().AddComponent(typeof(Plugin));
DataManager.Instance = new DataManager { PlayerFleece = fleece };
var player = new PlayerFarming { FacingAngle = facing, IsDodgeRolling = rolling };
player.SetSkin(false);
for (int track = 0; track < animations.Length; track++) player.Spine.AnimationState.SetAnimation(track, animations[track], true);
for (int frame = 1; frame <= frames; frame++)
{
    // Per frame the order is: advance track time, recompute bone world transforms, then build the
    // mesh that fills Drawn.
    player.Spine.AnimationState.Update(Step);
    player.Spine.Skeleton.UpdateWorldTransform();
    player.Spine.GenerateMesh();
    Console.WriteLine($"frame {frame} at {frame * Step:0.0} s, {player.Spine.Drawn.Count} parts drawn back to front:");
    foreach (var part in player.Spine.Drawn)
    {
        // WorldVertices interleaves x and y, so even indices are x and odd ones y; their extremes
        // give each part's box.
        var xs = part.WorldVertices.Where((_, index) => index % 2 == 0).ToArray();
        var ys = part.WorldVertices.Where((_, index) => index % 2 == 1).ToArray();
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
            "  {0,-20} {1,-28} rgba {2:0.###} {3:0.###} {4:0.###} {5:0.###}  x {6:0.#}..{7:0.#}  y {8:0.#}..{9:0.#}",
            part.Slot, part.Attachment, part.R, part.G, part.B, part.A, xs.Min(), xs.Max(), ys.Min(), ys.Max()));
    }
}

// The menu's mapping holds one sprite, 245 pixels square at 100 pixels per unit, under the chosen
// fleece.
var gameSprite = Sprite.Create(new Texture2D(245, 245, TextureFormat.RGBA32, false), new Rect(0, 0, 245, 245), new Vector2(.5f, .5f), 100);
var portrait = new FleeceIconMapping(new Dictionary<int, Sprite> { [fleece] = gameSprite }).GetImage(fleece);
Console.WriteLine($"portrait of fleece {fleece}: {(portrait == gameSprite ? "the game's own sprite" : "the knight's portrait")}, rect {portrait.rect}, pixelsPerUnit {portrait.pixelsPerUnit.ToString(CultureInfo.InvariantCulture)}");
// Destroying the component stops the plug-in, which removes its patches.
UnityEngine.Object.Destroy(plugin);
return 0;
