// Stand-in for the Spine skeleton runtime, whose C# source no registry here serves: a small working
// replacement with the members that the plug-in calls. Bones, slots, skins, region and mesh
// attachments and texture atlases do the real world-transform and vertex math; weighted meshes,
// shear, constraints and animation timelines are left out (AnimationState only keeps track time).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Spine;

/// <summary>A list whose backing array, Items, is used directly; only the first Count items count.</summary>
public class ExposedList<T> : IEnumerable<T>
{
    public T[] Items = new T[4];
    public int Count;

    public void Add(T item)
    {
        if (Count == Items.Length) Array.Resize(ref Items, Count * 2);
        Items[Count++] = item;
    }

    public void AddRange(IEnumerable<T> items) { foreach (T item in items) Add(item); }
    public void Clear() { Array.Clear(Items, 0, Count); Count = 0; }
    public int IndexOf(T item) => Array.IndexOf(Items, item, 0, Count);

    public void Insert(int index, T item)
    {
        Add(item);
        Array.Copy(Items, index, Items, index + 1, Count - 1 - index);
        Items[index] = item;
    }

    public void RemoveAt(int index)
    {
        Count--;
        Array.Copy(Items, index + 1, Items, index, Count - index);
        Items[Count] = default;
    }

    public IEnumerator<T> GetEnumerator() { for (int i = 0; i < Count; i++) yield return Items[i]; }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class SkeletonData
{
    public ExposedList<BoneData> Bones = new ExposedList<BoneData>();
    public ExposedList<SlotData> Slots = new ExposedList<SlotData>();
    public ExposedList<Skin> Skins = new ExposedList<Skin>();
    public ExposedList<Animation> Animations = new ExposedList<Animation>();
    public Skin DefaultSkin;

    public Skin FindSkin(string name) => Skins.FirstOrDefault(skin => skin.Name == name);
    public Animation FindAnimation(string name) => Animations.FirstOrDefault(animation => animation.Name == name);
}

/// <summary>Setup pose of a bone; the parent comes before its children in SkeletonData.Bones.</summary>
public sealed class BoneData
{
    public readonly string Name;
    public readonly BoneData Parent;
    public float X, Y, Rotation, ScaleX = 1, ScaleY = 1;
    public BoneData(string name, BoneData parent) { Name = name; Parent = parent; }
}

public sealed class Bone
{
    public readonly BoneData Data;
    public readonly Bone Parent;
    private readonly Skeleton _skeleton;
    public float X, Y, Rotation, ScaleX, ScaleY;
    public float A, B, C, D, WorldX, WorldY;

    public Bone(BoneData data, Skeleton skeleton, Bone parent)
    {
        Data = data; _skeleton = skeleton; Parent = parent;
        X = data.X; Y = data.Y; Rotation = data.Rotation; ScaleX = data.ScaleX; ScaleY = data.ScaleY;
    }

    public float WorldScaleX => (float)Math.Sqrt(A * A + C * C);
    public float WorldScaleY => (float)Math.Sqrt(B * B + D * D);

    /// <summary>Local rotation and scale, then the parent's transform; the root takes the skeleton's position and scale.</summary>
    public void UpdateWorldTransform()
    {
        double radians = Rotation * Math.PI / 180;
        float la = (float)Math.Cos(radians) * ScaleX, lb = -(float)Math.Sin(radians) * ScaleY;
        float lc = (float)Math.Sin(radians) * ScaleX, ld = (float)Math.Cos(radians) * ScaleY;
        if (Parent == null)
        {
            float sx = _skeleton.ScaleX, sy = _skeleton.ScaleY;
            A = la * sx; B = lb * sx; C = lc * sy; D = ld * sy;
            WorldX = X * sx + _skeleton.X; WorldY = Y * sy + _skeleton.Y;
            return;
        }
        Bone p = Parent;
        WorldX = p.A * X + p.B * Y + p.WorldX; WorldY = p.C * X + p.D * Y + p.WorldY;
        A = p.A * la + p.B * lc; B = p.A * lb + p.B * ld;
        C = p.C * la + p.D * lc; D = p.C * lb + p.D * ld;
    }

    public void WorldToLocal(float worldX, float worldY, out float localX, out float localY)
    {
        float inverse = 1 / (A * D - B * C), x = worldX - WorldX, y = worldY - WorldY;
        localX = (x * D - y * B) * inverse;
        localY = (y * A - x * C) * inverse;
    }

    public void LocalToWorld(float localX, float localY, out float worldX, out float worldY)
    {
        worldX = localX * A + localY * B + WorldX;
        worldY = localX * C + localY * D + WorldY;
    }
}

public sealed class SlotData
{
    public readonly int Index;
    public readonly string Name;
    public readonly BoneData BoneData;
    /// <summary>The skin attachment that the setup pose shows, or null.</summary>
    public string AttachmentName;
    public SlotData(int index, string name, BoneData boneData) { Index = index; Name = name; BoneData = boneData; }
}

public sealed class Slot
{
    public readonly SlotData Data;
    public readonly Bone Bone;
    public float R = 1, G = 1, B = 1, A = 1;
    /// <summary>Local vertex positions that take the place of a mesh's own while it holds any.</summary>
    public readonly ExposedList<float> Deform = new ExposedList<float>();
    private Attachment _attachment;

    public Slot(SlotData data, Bone bone) { Data = data; Bone = bone; }

    /// <summary>A different attachment empties Deform, which belonged to the old one.</summary>
    public Attachment Attachment
    {
        get => _attachment;
        set { if (_attachment != value) Deform.Clear(); _attachment = value; }
    }
}

public sealed class Skeleton
{
    public readonly SkeletonData Data;
    public readonly ExposedList<Bone> Bones = new ExposedList<Bone>();
    public readonly ExposedList<Slot> Slots = new ExposedList<Slot>();
    public readonly ExposedList<Slot> DrawOrder = new ExposedList<Slot>();
    public float X, Y, ScaleX = 1, ScaleY = 1;

    public Skeleton(SkeletonData data)
    {
        Data = data;
        foreach (BoneData bone in data.Bones)
            Bones.Add(new Bone(bone, this, bone.Parent == null ? null : Bones.First(parent => parent.Data == bone.Parent)));
        foreach (SlotData slot in data.Slots) Slots.Add(new Slot(slot, Bones.First(bone => bone.Data == slot.BoneData)));
        DrawOrder.AddRange(Slots);
    }

    public Bone RootBone => Bones.Count == 0 ? null : Bones.Items[0];
    public Bone FindBone(string name) => Bones.FirstOrDefault(bone => bone.Data.Name == name);
    public Slot FindSlot(string name) => Slots.FirstOrDefault(slot => slot.Data.Name == name);

    public void UpdateWorldTransform() { foreach (Bone bone in Bones) bone.UpdateWorldTransform(); }

    /// <summary>Each slot shows the new skin's attachment of the name that its setup pose gives.</summary>
    public void SetSkin(Skin skin)
    {
        foreach (Slot slot in Slots)
            slot.Attachment = slot.Data.AttachmentName == null ? null : skin.GetAttachment(slot.Data.Index, slot.Data.AttachmentName);
    }
}

public sealed class Skin
{
    public readonly string Name;
    private readonly Dictionary<(int, string), Attachment> _attachments = new Dictionary<(int, string), Attachment>();
    public Skin(string name) { Name = name; }

    public void SetAttachment(int slotIndex, string name, Attachment attachment) => _attachments[(slotIndex, name)] = attachment;
    public Attachment GetAttachment(int slotIndex, string name) => _attachments.TryGetValue((slotIndex, name), out Attachment attachment) ? attachment : null;
}

public abstract class Attachment
{
    public readonly string Name;
    protected Attachment(string name) { Name = name; }
    public abstract Attachment Copy();
}

/// <summary>A quad whose corners, in its bone's space, are Offset's pairs 0, 2, 4 and 6: bottom-left, top-left, top-right, bottom-right.</summary>
public sealed class RegionAttachment : Attachment
{
    public string Path;
    public object RendererObject;
    public float X, Y, Rotation, ScaleX = 1, ScaleY = 1, Width, Height;
    public readonly float[] Offset = new float[8];

    public RegionAttachment(string name) : base(name) { }

    public void UpdateOffset()
    {
        double radians = Rotation * Math.PI / 180;
        float cos = (float)Math.Cos(radians), sin = (float)Math.Sin(radians);
        float left = -Width / 2 * ScaleX, right = Width / 2 * ScaleX, bottom = -Height / 2 * ScaleY, top = Height / 2 * ScaleY;
        float[] corners = { left, bottom, left, top, right, top, right, bottom };
        for (int i = 0; i < 8; i += 2)
        {
            Offset[i] = corners[i] * cos - corners[i + 1] * sin + X;
            Offset[i + 1] = corners[i] * sin + corners[i + 1] * cos + Y;
        }
    }

    public void ComputeWorldVertices(Bone bone, float[] worldVertices, int offset, int stride)
    {
        for (int i = 0; i < 8; i += 2, offset += stride)
            bone.LocalToWorld(Offset[i], Offset[i + 1], out worldVertices[offset], out worldVertices[offset + 1]);
    }

    public override Attachment Copy()
    {
        var copy = new RegionAttachment(Name) { Path = Path, RendererObject = RendererObject, X = X, Y = Y, Rotation = Rotation, ScaleX = ScaleX, ScaleY = ScaleY, Width = Width, Height = Height };
        Array.Copy(Offset, copy.Offset, 8);
        return copy;
    }
}

/// <summary>A mesh of unweighted vertices, local to its slot's bone; Bones stays null here.</summary>
public sealed class MeshAttachment : Attachment
{
    public object RendererObject;
    public int[] Bones;
    public float[] Vertices;
    public int WorldVerticesLength;
    public float[] UVs;
    public int[] Triangles;
    /// <summary>The attachment whose slot deform this mesh takes.</summary>
    public MeshAttachment DeformAttachment;

    public MeshAttachment(string name) : base(name) { DeformAttachment = this; }

    public void ComputeWorldVertices(Slot slot, int start, int count, float[] worldVertices, int offset, int stride)
    {
        float[] local = slot.Deform.Count > 0 ? slot.Deform.Items : Vertices;
        for (int v = start; v < start + count; v += 2, offset += stride)
            slot.Bone.LocalToWorld(local[v], local[v + 1], out worldVertices[offset], out worldVertices[offset + 1]);
    }

    public override Attachment Copy() => new MeshAttachment(Name)
    {
        RendererObject = RendererObject, Bones = Bones?.ToArray(), Vertices = Vertices?.ToArray(), WorldVerticesLength = WorldVerticesLength,
        UVs = UVs, Triangles = Triangles, DeformAttachment = DeformAttachment
    };
}

public interface TextureLoader
{
    void Load(AtlasPage page, string path);
}

public sealed class AtlasPage
{
    public string name;
    public int width, height;
    public object rendererObject;
}

/// <summary>A packed image: its place on its page in texture coordinates, and its size in pixels.</summary>
public sealed class AtlasRegion
{
    public string name;
    public AtlasPage page;
    public int x, y, width, height;
    public float u, v, u2, v2;
}

/// <summary>A texture atlas read from a Spine .atlas text file: a page line, its fields, then its regions, pages apart by blank lines.</summary>
public sealed class Atlas
{
    private readonly List<AtlasRegion> _regions = new List<AtlasRegion>();

    public Atlas(string path, TextureLoader textureLoader)
    {
        AtlasPage page = null;
        AtlasRegion region = null;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            int colon = line.IndexOf(':');
            if (line.Length == 0) page = null;
            else if (colon < 0 && page == null)
            {
                page = new AtlasPage { name = line };
                region = null;
                textureLoader.Load(page, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), line));
            }
            else if (colon < 0) _regions.Add(region = new AtlasRegion { name = line, page = page });
            else
            {
                string key = line.Substring(0, colon).Trim();
                int[] values = line.Substring(colon + 1).Split(',').Select(value => int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) ? number : 0).ToArray();
                if (region == null && key == "size") { page.width = values[0]; page.height = values[1]; }
                else if (region != null && (key == "xy" || key == "bounds")) { region.x = values[0]; region.y = values[1]; }
                if (region != null && (key == "size" || key == "bounds")) { region.width = values[values.Length - 2]; region.height = values[values.Length - 1]; }
            }
        }
        foreach (AtlasRegion packed in _regions)
        {
            packed.u = packed.x / (float)packed.page.width; packed.u2 = (packed.x + packed.width) / (float)packed.page.width;
            packed.v = packed.y / (float)packed.page.height; packed.v2 = (packed.y + packed.height) / (float)packed.page.height;
        }
    }

    public AtlasRegion FindRegion(string name) => _regions.FirstOrDefault(region => region.name == name);
}

public sealed class AtlasAttachmentLoader
{
    private readonly Atlas[] _atlases;
    public AtlasAttachmentLoader(params Atlas[] atlases) { _atlases = atlases; }

    /// <summary>A region attachment drawn from the atlas region of that path.</summary>
    public RegionAttachment NewRegionAttachment(Skin skin, string name, string path)
    {
        AtlasRegion region = _atlases.Select(atlas => atlas.FindRegion(path)).FirstOrDefault(found => found != null)
            ?? throw new ArgumentException($"Region not found in atlas: {path} (region attachment: {name})");
        return new RegionAttachment(name) { RendererObject = region };
    }
}

public sealed class Animation
{
    public readonly string Name;
    public readonly float Duration;
    public Animation(string name, float duration) { Name = name; Duration = duration; }
}

public sealed class TrackEntry
{
    public Animation Animation;
    public bool Loop;
    public float Alpha = 1, TrackTime;

    /// <summary>The time within the animation: the track's time, wrapped when it loops and held at the end when it does not.</summary>
    public float AnimationTime => Loop ? TrackTime % Animation.Duration : Math.Min(TrackTime, Animation.Duration);
}

/// <summary>The animation playing on each track and how far it has run; the pose itself is not animated here.</summary>
public sealed class AnimationState
{
    private readonly SkeletonData _data;
    public readonly ExposedList<TrackEntry> Tracks = new ExposedList<TrackEntry>();
    public AnimationState(SkeletonData data) { _data = data; }

    public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
    {
        var entry = new TrackEntry { Animation = _data.FindAnimation(animationName) ?? throw new ArgumentException("Animation not found: " + animationName), Loop = loop };
        while (Tracks.Count <= trackIndex) Tracks.Add(null);
        Tracks.Items[trackIndex] = entry;
        return entry;
    }

    public void Update(float delta)
    {
        foreach (TrackEntry track in Tracks)
            if (track != null) track.TrackTime += delta;
    }
}
