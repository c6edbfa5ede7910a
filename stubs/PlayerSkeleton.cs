// Stand-in for the player's skeleton, which the game loads from its own Spine export: the bones,
// slots, "Lamb" skin and animations that the plug-in works on, in a plausible pose and draw order,
// in the skeleton's units (the head is 120 wide).
using System.Linq;
using Spine;

public static class PlayerSkeleton
{
    public static SkeletonData Create()
    {
        var data = new SkeletonData();
        var lamb = new Skin("Lamb");
        data.Skins.Add(lamb);
        foreach (var (name, parent, x, y) in new (string, string, float, float)[]
        {
            ("root", null, 0, 0), ("HIP", "root", 0, 55), ("BACK_TOP", "HIP", 0, 45), ("HEAD", "BACK_TOP", 0, 5),
            ("SHOULDER_LEFT", "BACK_TOP", -22, -8), ("ARM_LEFT", "SHOULDER_LEFT", -4, -18), ("HAND_LEFT", "ARM_LEFT", -2, -16),
            ("SHOULDER_RIGHT", "BACK_TOP", 22, -8), ("ARM_RIGHT", "SHOULDER_RIGHT", 4, -18), ("HAND_RIGHT", "ARM_RIGHT", 2, -16),
            ("LEG_TOP_LEFT", "HIP", -12, -5), ("LEG_BTM_LEFT", "LEG_TOP_LEFT", 0, -22), ("FOOT_LEFT", "LEG_BTM_LEFT", 0, -24),
            ("LEG_TOP_RIGHT", "HIP", 12, -5), ("LEG_BTM_RIGHT", "LEG_TOP_RIGHT", 0, -22), ("FOOT_RIGHT", "LEG_BTM_RIGHT", 0, -24),
        })
            data.Bones.Add(new BoneData(name, data.Bones.FirstOrDefault(bone => bone.Name == parent)) { X = x, Y = y });
        // Back to front: slot, bone, attachment, and the attachment's centre and size on that bone.
        foreach (var (slot, bone, attachment, x, y, width, height) in new (string, string, string, float, float, float, float)[]
        {
            ("images/Leg3", "LEG_TOP_LEFT", "Leg", 0, -23, 14, 46), ("images/Leg2", "LEG_TOP_RIGHT", "Leg", 0, -23, 14, 46),
            ("ARM_LEFT", "SHOULDER_LEFT", "Arm", -3, -17, 12, 34), ("images/PonchoExtra", "BACK_TOP", "PonchoExtra", 0, -20, 70, 50),
            ("images/Body", "HIP", "Body", 0, 0, 0, 0), ("images/Poncho", "BACK_TOP", "Poncho", 0, -15, 76, 40),
            ("images/Arm", "SHOULDER_RIGHT", "Arm", 3, -17, 12, 34), ("images/Arm_frontbit", "ARM_RIGHT", "Arm_frontbit", 1, -8, 10, 16),
            ("Weapons/weaponHand", "HAND_RIGHT", "weaponHand", 0, 0, 10, 10), ("images/HeadBack", "HEAD", "HeadBack", 0, 50, 120, 110),
            ("EAR_LEFT", "HEAD", "Ear", -55, 80, 30, 20), ("EAR_RIGHT", "HEAD", "Ear", 55, 80, 30, 20),
            ("images/HeadFront", "HEAD", "HeadFront", 0, 45, 110, 100), ("EYE_LEFT", "HEAD", "Eye", -22, 50, 14, 18),
            ("EYE_RIGHT", "HEAD", "Eye", 22, 50, 14, 18), ("effects/eye_blood", "HEAD", "eye_blood", -22, 40, 10, 16),
            ("effects/eye_blood2", "HEAD", "eye_blood", 22, 40, 10, 16), ("images/Bell", "BACK_TOP", "Bell", 0, -12, 14, 14),
            ("CROWN", "HEAD", "Crown", 0, 112, 40, 24),
        })
        {
            var slotData = new SlotData(data.Slots.Count, slot, data.Bones.First(boneData => boneData.Name == bone)) { AttachmentName = attachment };
            data.Slots.Add(slotData);
            if (slot == "images/Body")
            {
                lamb.SetAttachment(slotData.Index, attachment, new MeshAttachment(attachment)
                {
                    Vertices = new float[] { -28, -6, -24, 48, 24, 48, 28, -6 }, WorldVerticesLength = 8,
                    UVs = new float[] { 0, 1, 0, 0, 1, 0, 1, 1 }, Triangles = new[] { 0, 1, 2, 0, 2, 3 },
                });
                continue;
            }
            var region = new RegionAttachment(attachment) { X = x, Y = y, Width = width, Height = height };
            region.UpdateOffset();
            lamb.SetAttachment(slotData.Index, attachment, region);
        }
        // Each animation is built from a name and a duration only, with no timelines, whereas
        // Spine's Animation constructor also takes the timelines that key its bones.
        foreach (var (name, duration) in new[] { ("idle", 1.6f), ("run", .8f), ("roll", .5f), ("attack", .6f), ("pray", 2f) })
            data.Animations.Add(new Animation(name, duration));
        return data;
    }
}
