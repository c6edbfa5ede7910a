// Stand-in for the Spine runtime's Unity renderer: no mesh, material or engine object is made.
// GenerateMesh lists what the frame draws, in draw order, with each part's world vertices.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Spine.Unity;

public sealed class DrawnPart
{
    public string Slot, Attachment;
    public float R, G, B, A;
    public float[] WorldVertices;
}

public class SkeletonRenderer
{
    public Skeleton Skeleton { get; }
    public readonly List<DrawnPart> Drawn = new List<DrawnPart>();

    public SkeletonRenderer(SkeletonData data) { Skeleton = new Skeleton(data); }

    /// <summary>Kept out of line so that a Harmony patch on it holds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateMesh()
    {
        Drawn.Clear();
        foreach (Slot slot in Skeleton.DrawOrder)
        {
            float[] vertices;
            if (slot.Attachment is RegionAttachment region) region.ComputeWorldVertices(slot.Bone, vertices = new float[8], 0, 2);
            else if (slot.Attachment is MeshAttachment mesh) mesh.ComputeWorldVertices(slot, 0, mesh.WorldVerticesLength, vertices = new float[mesh.WorldVerticesLength], 0, 2);
            else continue;
            Drawn.Add(new DrawnPart { Slot = slot.Data.Name, Attachment = slot.Attachment.Name, R = slot.R, G = slot.G, B = slot.B, A = slot.A, WorldVertices = vertices });
        }
    }
}

public sealed class SkeletonAnimation : SkeletonRenderer
{
    public AnimationState AnimationState { get; }
    public SkeletonAnimation(SkeletonData data) : base(data) { AnimationState = new AnimationState(data); }
}
