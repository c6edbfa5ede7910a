/*
 * Swaps a Spine skeleton's head, limb, hidden-detail and eye-effect slots for alternative
 * attachments for one frame, and then puts them back. Apply starts by calling Restore. It then
 * records each slot it is about to change in _snapshots (attachment, RGBA colour and a copy of the
 * deform values) before editing it, and it may rearrange the skeleton's draw order after
 * CaptureDrawOrder has saved a copy. Restore brings back the draw order and every recorded slot,
 * so each Apply should be followed by rendering and then a Restore or the next Apply. PlaceHead
 * and PlaceEyeLight build quads in world space and store them in bone-local space through
 * SetCorner. The static helpers classify animation names to pick the hideArms and compactArms
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HollowKnightCult
{
    public sealed class KnightSkeletonOverlay
    {
        private readonly Spine.Skeleton _skeleton;
        private readonly Spine.Slot _frontSlot;
        private readonly Spine.Slot _backSlot;
        private readonly Spine.RegionAttachment _front;
        private readonly Spine.RegionAttachment _back;
        private readonly Spine.RegionAttachment _originalHead;
        private readonly Spine.RegionAttachment _frontTurn;
        private readonly Spine.RegionAttachment _backTurn;
        private readonly Spine.RegionAttachment _radianceLeft;
        private readonly Spine.RegionAttachment _radianceRight;
        private readonly float _headWidth;
        private readonly float _headHeight;
        private readonly KnightBodyOverlay _body;
        /// <summary>
        /// Reusable copy of the draw order. It is reallocated only when the skeleton's draw-order
        /// count changes.
        /// </summary>
        private Spine.Slot[] _drawOrderBuffer;
        /// <summary>
        /// Per-call inputs stored by Apply and read by PlaceHead and PlaceEyeLight; the head turn
        /// is clamped to [-1, 1].
        /// </summary>
        private float _headTurn;
        private bool _rolling;
        private float? _verticalProgress;
        /// <summary>
        /// Position of the BACK_TOP bone in the setup pose, in root-bone local space. Vertical mode
        /// uses it as a fixed anchor.
        /// </summary>
        private readonly float _neckX;
        private readonly float _neckY;
        /// <summary>
        /// Non-null only while Apply has changed the draw order. This also marks that a copy has
        /// already been taken for the current call.
        /// </summary>
        private Spine.Slot[] _originalDrawOrder;
        /// <summary>
        /// Extra slot built from HeadFront's data but bound to the root bone, so the head bone's
        /// animation does not move it. It never appears in Skeleton.Slots and only enters the draw
        /// order in vertical mode.
        /// </summary>
        public Spine.Slot VerticalHeadSlot { get; }

        /// <summary>
        /// Slots whose attachment is cleared on every Apply. The comparison is ordinal, so names
        /// must match exactly, including case.
        /// </summary>
        private static readonly HashSet<string> HiddenSlots =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "EAR_LEFT", "EAR_RIGHT", "EAR_LEFT_BEHIND", "EAR_RIGHT_BEHIND", "images/Antler",
                "images/Antler2", "images/HairTuft", "eyebrows", "EYE_LEFT", "EYE_RIGHT", "MOUTH",
                "images/Bell", "images/Rope", "RopeTopLeft", "RopeTopRight", "CROWN", "CROWN_EYE",
                "CROWN_MOUTH", "images/CrownSpikes", "images/CrownGlow", "Leaf",
            };

        /// <summary>
        /// Holds one entry for each slot changed in the current Apply. Restore empties it.
        /// </summary>
        private readonly List<SlotSnapshot> _snapshots = new List<SlotSnapshot>();
        /// <summary>
        /// Per-slot deform arrays that are reused across frames and replaced only when the slot's
        /// deform count changes.
        /// </summary>
        private readonly Dictionary<Spine.Slot, float[]> _deformBuffers = new Dictionary<Spine.Slot, float[]>();

        /// <summary>
        /// Throws InvalidOperationException when either head slot or the HeadBack region attachment
        /// is missing. Without bodyLoader, the body overlay and the turned-head and radiance
        /// attachments stay null.
        /// </summary>
        public KnightSkeletonOverlay(Spine.Skeleton skeleton, Spine.RegionAttachment front, Spine.RegionAttachment back,
            Spine.AtlasAttachmentLoader bodyLoader = null)
        {
            _skeleton = skeleton;
            _front = front;
            _back = back;
            _frontSlot = skeleton.FindSlot("images/HeadFront")
                ?? throw new InvalidOperationException("HeadFront slot missing.");
            _backSlot = skeleton.FindSlot("images/HeadBack")
                ?? throw new InvalidOperationException("HeadBack slot missing.");
            VerticalHeadSlot = new Spine.Slot(_frontSlot.Data, skeleton.RootBone);

            // The "Lamb" skin is used if present, otherwise the default skin; the original head's
            // size and placement come from its HeadBack attachment.
            var skin = skeleton.Data.FindSkin("Lamb") ?? skeleton.Data.DefaultSkin;
            _originalHead = (skin.GetAttachment(_backSlot.Data.Index, "HeadBack") as Spine.RegionAttachment)
                ?? throw new InvalidOperationException("HeadBack attachment missing.");
            // A new Skeleton built from the same data stays in setup pose, so the neck anchor and
            // head scale do not depend on the animation playing on the live skeleton.
            var setupPose = new Spine.Skeleton(skeleton.Data);
            setupPose.UpdateWorldTransform();
            var neck = setupPose.FindBone("BACK_TOP");
            setupPose.RootBone.WorldToLocal(neck.WorldX, neck.WorldY, out _neckX, out _neckY);
            var headBone = setupPose.FindBone(_backSlot.Bone.Data.Name);
            // Averages the absolute world scales of the head bone; for example, scales of 0.8 and
            // 1.2 give 1.0.
            float scale = (Math.Abs(headBone.WorldScaleX) + Math.Abs(headBone.WorldScaleY)) * 0.5f;
            _headWidth = _originalHead.Width * scale;
            // The head quad is 4% taller than it is wide.
            _headHeight = _headWidth * 1.04f;

            if (bodyLoader != null)
            {
                _body = new KnightBodyOverlay(skeleton, bodyLoader, _headWidth);
                _frontTurn = bodyLoader.NewRegionAttachment(null, "HK_Head_FrontTurn", "head_front_turn");
                _backTurn = bodyLoader.NewRegionAttachment(null, "HK_Head_BackTurn", "head_back_turn");
                _radianceLeft = bodyLoader.NewRegionAttachment(null, "HK_Radiance_Left", "radiance_eye");
                _radianceRight = bodyLoader.NewRegionAttachment(null, "HK_Radiance_Right", "radiance_eye");
            }
        }

        /// <summary>
        /// Splits at the last '/' into an option prefix and a leaf. For example,
        /// "starving/run-fast" gives option "starving" and leaf "run-fast", so it returns true,
        /// while "a/b/idle" has option "a/b" and returns false.
        /// </summary>
        public static bool IsBasicMovement(string name)
        {
            int optionSeparator = name.LastIndexOf('/');
            string option = optionSeparator < 0 ? "" : name.Substring(0, optionSeparator);
            if (option != "" && option != "starving" && option != "exhausted" && option != "intro" && option != "webber")
                return false;
            string leaf = optionSeparator < 0 ? name : name.Substring(optionSeparator + 1);
            // A leaf containing "holding" or "called" in any case is never basic movement, even
            // when it starts with "idle" or "run".
            if (leaf.IndexOf("holding", StringComparison.OrdinalIgnoreCase) >= 0
                || leaf.IndexOf("called", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return leaf == "idle" || leaf.StartsWith("idle-", StringComparison.Ordinal)
                || leaf == "run" || leaf.StartsWith("run-", StringComparison.Ordinal)
                || leaf == "startrun" || leaf == "stoprun";
        }

        /// <summary>
        /// Only looks at tracks with an animation and an alpha above 0.001, so tracks that have
        /// faded out do not count.
        /// </summary>
        public static bool ShouldHideArms(Spine.AnimationState state) =>
            ShouldHideArms(state.Tracks.Where(track => track?.Animation != null && track.Alpha > 0.001f)
                .Select(track => track.Animation.Name));

        /// <summary>
        /// Returns true only when at least one name is basic movement and no other name contains an
        /// arm-action keyword. Names that are not basic movement and contain no keyword are
        /// ignored, and an empty sequence returns false.
        /// </summary>
        public static bool ShouldHideArms(IEnumerable<string> names)
        {
            bool basicMovement = false;
            foreach (string name in names)
            {
                if (IsBasicMovement(name)) basicMovement = true;
                else
                {
                    foreach (string armAction in new[] { "attack", "pray", "ascend", "levitat",
                        "float", "ritual", "drum", "sermon", "farm", "dig", "fish", "weapon", "holding" })
                        if (name.IndexOf(armAction, StringComparison.OrdinalIgnoreCase) >= 0) return false;
                }
            }
            return basicMovement;
        }

        /// <summary>
        /// Any name containing attack, weapon or holding (any case) returns false at once.
        /// Otherwise the result is true if some name is "pray" or starts with one of the
        /// case-sensitive prefixes; for example, ["rituals/x", "idle"] gives true and ["pray",
        /// "attack-1"] gives false.
        /// </summary>
        public static bool UseCompactArms(IEnumerable<string> names)
        {
            bool compact = false;
            foreach (string name in names)
            {
                if (name.IndexOf("attack", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("weapon", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("holding", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                if (name == "pray" || name.StartsWith("sermons/", StringComparison.Ordinal)
                    || name.StartsWith("rituals/", StringComparison.Ordinal)
                    || name.StartsWith("float", StringComparison.Ordinal)
                    || name.StartsWith("ascend", StringComparison.Ordinal)) compact = true;
            }
            return compact;
        }

        public void Apply(float headTurn = 0f, bool hideArms = false, bool compactArms = false,
            bool? faceBack = null, bool rolling = false, float? verticalProgress = null)
        {
            // Undoing the previous call first stops edits from stacking and makes the new
            // snapshots record the skeleton's own values.
            Restore();
            _headTurn = Math.Max(-1f, Math.Min(1f, headTurn));
            _rolling = rolling;
            _verticalProgress = verticalProgress;

            bool frontVisible = _frontSlot.Attachment != null;
            bool backVisible = _backSlot.Attachment != null;
            // By default the back head is chosen when it is visible and either the front is hidden
            // or the back is drawn later than the front. faceBack overrides this only when at
            // least one head slot has an attachment.
            bool backFaces = backVisible
                && (!frontVisible || _skeleton.DrawOrder.IndexOf(_backSlot) > _skeleton.DrawOrder.IndexOf(_frontSlot));
            if (faceBack.HasValue && (frontVisible || backVisible)) backFaces = faceBack.Value;
            // A turn above 0.1 in either direction selects the turned art, falling back to the
            // plain attachment when no body loader supplied it.
            Spine.RegionAttachment head = backFaces
                ? (Math.Abs(_headTurn) > 0.1f ? _backTurn ?? _back : _back)
                : (Math.Abs(_headTurn) > 0.1f ? _frontTurn ?? _front : _front);
            Spine.Slot replacementTarget = _verticalProgress.HasValue
                ? VerticalHeadSlot : backFaces ? _backSlot : _frontSlot;
            if (frontVisible || backVisible)
            {
                // PlaceHead must run before GetMaskChin, because the chin is read from the offsets
                // PlaceHead has just written.
                PlaceHead(head, replacementTarget);
                GetMaskChin(head, replacementTarget, out var chinX, out var chinY);
                _body?.BeginFrame(chinX, chinY, compactArms, _verticalProgress.HasValue);
            }
            else _body?.BeginFrame(null, null, compactArms, false);

            foreach (var slot in _skeleton.Slots)
            {
                string name = slot.Data.Name;
                bool poncho = name.StartsWith("images/Poncho", StringComparison.Ordinal);
                bool limb = poncho || name == "images/Body" || name.StartsWith("images/Leg", StringComparison.Ordinal)
                    || name == "ARM_LEFT" || name == "images/Arm" || name == "images/Arm_frontbit"
                    || name == "images/Arm_frontbit2" || name == "Weapons/weaponHand";
                var replacement = _body?.Replacement(slot);
                bool radiance = name == "effects/eye_blood" || name == "effects/eye_blood2";
                // In vertical mode every limb recognised by KnightBodyOverlay is hidden, as well
                // as the ones the body overlay or hideArms hide.
                bool hiddenKnightLimb = _body?.Hides(slot) == true
                    || (hideArms && (name == "ARM_LEFT" || name == "images/Arm"))
                    || _verticalProgress.HasValue && KnightBodyOverlay.IsLimb(slot);
                // Slots that will not be changed are skipped, so they are neither recorded nor
                // restored.
                if (slot != _frontSlot && slot != _backSlot && !HiddenSlots.Contains(name) && !limb
                    && replacement == null && !hiddenKnightLimb && !radiance) continue;

                if (!_deformBuffers.TryGetValue(slot, out var deform) || deform.Length != slot.Deform.Count)
                {
                    deform = slot.Deform.Count == 0 ? Array.Empty<float>() : new float[slot.Deform.Count];
                    _deformBuffers[slot] = deform;
                }
                // Copies the slot's current deform values into the reused buffer, and Restore
                // writes them back. The buffer is shared between frames, so each snapshot is only
                // valid until the next Apply.
                Array.Copy(slot.Deform.Items, deform, deform.Length);
                _snapshots.Add(new SlotSnapshot
                {
                    Slot = slot,
                    Attachment = slot.Attachment,
                    Deform = deform,
                    R = slot.R,
                    G = slot.G,
                    B = slot.B,
                    A = slot.A,
                });
                if (radiance)
                {
                    var light = name == "effects/eye_blood" ? _radianceLeft : _radianceRight;
                    // The eye light is shown only for a front-facing head whose front slot is
                    // visible, when the effect slot already had an attachment and the light
                    // attachment exists. Otherwise the effect slot is emptied.
                    if (!backFaces && frontVisible && slot.Attachment != null && light != null)
                    {
                        PlaceEyeLight(light, slot, head, replacementTarget,
                            name == "effects/eye_blood");
                        slot.Attachment = light;
                        // A white tint draws the light in its atlas colours; alpha keeps the
                        // slot's value.
                        slot.R = slot.G = slot.B = 1f;
                    }
                    else slot.Attachment = null;
                }
                else if (HiddenSlots.Contains(name) || hiddenKnightLimb) slot.Attachment = null;
                else if (replacement != null)
                {
                    slot.Attachment = replacement;
                    // Appends the deform values captured above to the slot for meshes that have
                    // bone weights.
                    if (replacement is Spine.MeshAttachment mesh && mesh.Bones != null)
                        slot.Deform.AddRange(deform);
                    slot.R = slot.G = slot.B = 1f;
                    // Parts the body overlay marks as dark are tinted almost black (0.035) instead
                    // of white.
                    if (KnightBodyOverlay.IsDarkPart(slot)) slot.R = slot.G = slot.B = 0.035f;
                }
                // Limbs without a replacement are darkened: poncho slots to 0.22 and other limbs
                // to 0.06. This also runs for limbs that were just hidden.
                if (limb && replacement == null)
                    slot.R = slot.G = slot.B = poncho ? 0.22f : 0.06f;
            }
            var ponchoExtra = _skeleton.FindSlot("images/PonchoExtra");
            // Moves PonchoExtra's rendering to the body overlay's central slot, placed directly
            // after Body. Each visible arm is then moved in front of that slot, so the arms draw
            // beneath it. If Body is not in the draw order, IndexOf returns -1 and the slot is
            // inserted at the start.
            if (_body != null && ponchoExtra.Attachment is Spine.RegionAttachment)
            {
                int from = _skeleton.DrawOrder.IndexOf(ponchoExtra);
                if (from >= 0)
                {
                    CaptureDrawOrder();
                    _skeleton.DrawOrder.RemoveAt(from);
                    int body = _skeleton.DrawOrder.IndexOf(_skeleton.FindSlot("images/Body"));
                    var renderSlot = _body.CentralRenderSlot(ponchoExtra);
                    _skeleton.DrawOrder.Insert(body + 1, renderSlot);
                    foreach (string limbName in new[] { "ARM_LEFT", "images/Arm" })
                    {
                        var limb = _skeleton.FindSlot(limbName);
                        if (limb.Attachment == null) continue;
                        int index = _skeleton.DrawOrder.IndexOf(limb);
                        if (index < 0) continue;
                        _skeleton.DrawOrder.RemoveAt(index);
                        _skeleton.DrawOrder.Insert(_skeleton.DrawOrder.IndexOf(renderSlot), limb);
                    }
                }
            }

            // Writes the final head onto the real head slots and clears the other head slot. When
            // faceBack is explicitly false, the front art is used even if only the back slot was
            // visible.
            if (backFaces)
            {
                var headToPlace = Math.Abs(_headTurn) > 0.1f ? _backTurn ?? _back : _back;
                PlaceHead(headToPlace, _backSlot); _backSlot.Attachment = headToPlace; _frontSlot.Attachment = null;
            }
            else if (frontVisible || faceBack == false && backVisible)
            {
                var headToPlace = Math.Abs(_headTurn) > 0.1f ? _frontTurn ?? _front : _front;
                PlaceHead(headToPlace, _frontSlot); _frontSlot.Attachment = headToPlace; _backSlot.Attachment = null;
            }
            else if (backVisible) { PlaceHead(_back, _backSlot); _backSlot.Attachment = _back; }
            // The head slot's position in the draw order is given to VerticalHeadSlot, so the
            // vertical head draws at the same depth from the root bone. The original head slot is
            // no longer drawn.
            if (_verticalProgress.HasValue && (frontVisible || backVisible))
            {
                CaptureDrawOrder();
                var targetSlot = backFaces ? _backSlot : _frontSlot;
                int targetIndex = _skeleton.DrawOrder.IndexOf(targetSlot);
                VerticalHeadSlot.Attachment = head;
                VerticalHeadSlot.R = VerticalHeadSlot.G = VerticalHeadSlot.B = VerticalHeadSlot.A = 1f;
                if (targetIndex >= 0) _skeleton.DrawOrder.Items[targetIndex] = VerticalHeadSlot;
            }
            foreach (string radianceName in new[] { "effects/eye_blood", "effects/eye_blood2" })
            {
                var radiance = _skeleton.FindSlot(radianceName);
                if (radiance.Attachment == null) continue;
                // Each eye effect is moved to just above the slot that shows the replacement head.
                // If that slot is not in the draw order, it is inserted at index 0.
                if (_originalDrawOrder == null) CaptureDrawOrder();
                int from = _skeleton.DrawOrder.IndexOf(radiance);
                if (from < 0) continue;
                _skeleton.DrawOrder.RemoveAt(from);
                // Draw the generated eye light directly above the replacement head.
                int headIndex = _skeleton.DrawOrder.IndexOf(replacementTarget);
                _skeleton.DrawOrder.Insert(headIndex + 1, radiance);
            }
        }

        private void PlaceEyeLight(Spine.RegionAttachment light, Spine.Slot target,
            Spine.RegionAttachment head, Spine.Slot headSlot, bool left)
        {
            // A bone with a near-zero determinant cannot be inverted, so the light quad collapses
            // to zero offsets instead.
            float determinant = target.Bone.A * target.Bone.D - target.Bone.B * target.Bone.C;
            if (Math.Abs(determinant) < 0.00000001f)
            {
                Array.Clear(light.Offset, 0, light.Offset.Length); return;
            }
            bool turned = Math.Abs(_headTurn) > 0.1f;
            // Horizontal fractions across the head art, with separate values for turned and
            // untreated heads and for each side.
            float u = turned ? (left ? 0.487f : 0.795f) : (left ? 0.336f : 0.654f);
            var page = (Spine.AtlasRegion)head.RendererObject;
            // Maps a fraction of the inner area onto the whole page, which has a 6-unit margin on
            // each side. For a page 112 wide and u = 0.336, this gives (6 + 33.6) / 112 ≈ 0.354.
            u = (6 + u * (page.width - 12)) / page.width;
            float v = (6 + 0.245f * (page.height - 12)) / page.height;
            // Offsets 0/1, 6/7 and 2/3 are the head quad's bottom-left, bottom-right and
            // upper-left corners. The centre is bottom-left plus u along the bottom edge plus v up
            // the side, measured from the bottom.
            headSlot.Bone.LocalToWorld(head.Offset[0], head.Offset[1], out float x1, out float y1);
            headSlot.Bone.LocalToWorld(head.Offset[6], head.Offset[7], out float x2, out float y2);
            headSlot.Bone.LocalToWorld(head.Offset[2], head.Offset[3], out float x3, out float y3);
            float cx = x1 + (x2 - x1) * u + (x3 - x1) * v;
            float cy = y1 + (y2 - y1) * u + (y3 - y1) * v;
            // The half-width is 6% of the head's width, or 3.8% for the right light on a turned
            // head. The half-height is 9.5% of the head's height.
            float halfWidth = turned && !left ? 0.038f : 0.06f;
            float bx = (x2 - x1) * halfWidth, by = (y2 - y1) * halfWidth;
            float vx = (x3 - x1) * 0.095f, vy = (y3 - y1) * 0.095f;
            // Corners are written in Spine's region order: bottom-left, upper-left, upper-right,
            // bottom-right.
            SetCorner(light, target.Bone, 0, cx - bx - vx, cy - by - vy);
            SetCorner(light, target.Bone, 2, cx - bx + vx, cy - by + vy);
            SetCorner(light, target.Bone, 4, cx + bx + vx, cy + by + vy);
            SetCorner(light, target.Bone, 6, cx + bx - vx, cy + by - vy);
        }

        private void PlaceHead(Spine.RegionAttachment head, Spine.Slot target)
        {
            // In vertical mode the quad is always stored relative to VerticalHeadSlot's root bone,
            // whatever slot the caller passed.
            if (_verticalProgress.HasValue) target = VerticalHeadSlot;
            float determinant = target.Bone.A * target.Bone.D - target.Bone.B * target.Bone.C;
            if (Math.Abs(determinant) < 0.00000001f)
            {
                head.X = head.Y = head.Rotation = 0; head.ScaleX = head.ScaleY = 0; head.UpdateOffset(); return;
            }
            var bone = _backSlot.Bone;
            // The centre and angle come from the original head attachment carried through the
            // HeadBack bone's world matrix.
            bone.LocalToWorld(_originalHead.X, _originalHead.Y, out float x, out float y);
            double rotation = _originalHead.Rotation * Math.PI / 180.0;
            // The angle is folded into [-90, 90] and then clamped to ±10°. For example, 170° folds
            // to -10° and 100° folds to -80°, which is clamped to -10°.
            double worldRotation = Math.Atan2(bone.C * Math.Cos(rotation) + bone.D * Math.Sin(rotation),
                bone.A * Math.Cos(rotation) + bone.B * Math.Sin(rotation)) * 180.0 / Math.PI;
            while (worldRotation > 90.0) worldRotation -= 180.0;
            while (worldRotation < -90.0) worldRotation += 180.0;
            double rotationRadians = Math.Max(-10.0, Math.Min(10.0, worldRotation)) * Math.PI / 180.0;
            // Shifts the head sideways by up to 2.5% of its width; for a width of 100 and a turn
            // of 1, that is 2.5 units.
            x += _headTurn * _headWidth * 0.025f;
            var page = (Spine.AtlasRegion)head.RendererObject;
            // Enlarges the quad so the inner area without the 6-unit margins matches the head
            // size. For a page 112 wide and a head width of 100, the width becomes 112.
            float width = _headWidth * page.width / (page.width - 12);
            float height = _headHeight * page.height / (page.height - 12);
            if (_rolling && !_verticalProgress.HasValue)
            {
                // Keep the replacement centred on the moving BACK_TOP joint, aligned with the
                // direction from HIP to BACK_TOP.
                var neck = _skeleton.FindBone("BACK_TOP");
                var hip = _skeleton.FindBone("HIP");
                // If hip and neck are at the same point, the direction is undefined and the
                // clamped bone-based placement is kept.
                float dirX = neck.WorldX - hip.WorldX, dirY = neck.WorldY - hip.WorldY;
                if (dirX * dirX + dirY * dirY > 0.00000001f)
                {
                    // atan2(-dx, dy) gives 0 for a neck directly above the hip. The centre is then
                    // placed along that direction so the bottom inner edge of the art sits on the
                    // neck.
                    rotationRadians = Math.Atan2(-dirX, dirY);
                    float belowCentre = height * (0.5f - 6f / page.height);
                    x = neck.WorldX - (float)Math.Sin(rotationRadians) * belowCentre;
                    y = neck.WorldY + (float)Math.Cos(rotationRadians) * belowCentre;
                }
            }
            if (_verticalProgress.HasValue)
            {
                float amount = Math.Max(0f, Math.Min(1f, _verticalProgress.Value));
                // The head height follows |cos(2πa)|: full at a = 0 and 0.5, and squeezed to 12%
                // at a = 0.25. This makes the head look flat at the quarter points of the motion.
                double horizontalProfile = Math.Abs(Math.Cos(amount * Math.PI * 2.0));
                height *= (float)(0.12 + 0.88 * horizontalProfile);
                // The anchor uses the skeleton's position and scale without rotation. The lift of
                // 8% of the head width times sin(πa) peaks at a = 0.5.
                float anchorX = _skeleton.X + _neckX * _skeleton.ScaleX;
                float anchorY = _skeleton.Y + _neckY * _skeleton.ScaleY;
                rotationRadians = 0;
                x = anchorX;
                y = anchorY + height * (0.5f - 6f / page.height)
                    + _headWidth * 0.08f * (float)Math.Sin(amount * Math.PI);
            }
            float rightX = (float)Math.Cos(rotationRadians) * width * 0.5f;
            float rightY = (float)Math.Sin(rotationRadians) * width * 0.5f;
            // Turning left beyond -0.1 flips the right vector, which mirrors the art horizontally.
            if (_headTurn < -0.1f) { rightX = -rightX; rightY = -rightY; }
            float upX = -(float)Math.Sin(rotationRadians) * height * 0.5f;
            float upY = (float)Math.Cos(rotationRadians) * height * 0.5f;
            SetCorner(head, target.Bone, 0, x - rightX - upX, y - rightY - upY);
            SetCorner(head, target.Bone, 2, x - rightX + upX, y - rightY + upY);
            SetCorner(head, target.Bone, 4, x + rightX + upX, y + rightY + upY);
            SetCorner(head, target.Bone, 6, x + rightX - upX, y + rightY - upY);
        }

        /// <summary>
        /// Takes the midpoint of the bottom edge of the head quad and moves it up by the 6-unit
        /// margin, to the bottom of the inner art. The result is converted to world space through
        /// the slot's bone, so the head offsets must already be placed.
        /// </summary>
        public static void GetMaskChin(Spine.RegionAttachment head, Spine.Slot slot, out float x, out float y)
        {
            var page = (Spine.AtlasRegion)head.RendererObject;
            float border = 6f / page.height;
            float bottomX = (head.Offset[0] + head.Offset[6]) * 0.5f;
            float bottomY = (head.Offset[1] + head.Offset[7]) * 0.5f;
            float upX = head.Offset[2] - head.Offset[0], upY = head.Offset[3] - head.Offset[1];
            slot.Bone.LocalToWorld(bottomX + upX * border, bottomY + upY * border, out x, out y);
        }

        private static void SetCorner(Spine.RegionAttachment head, Spine.Bone bone, int offset, float worldX,
            float worldY)
        {
            // Region offsets are bone-local, so each world-space corner is converted through the
            // target bone before it is stored.
            bone.WorldToLocal(worldX, worldY, out float x, out float y);
            head.Offset[offset] = x; head.Offset[offset + 1] = y;
        }

        private void CaptureDrawOrder()
        {
            // Only the first copy in a call is kept, so later steps cannot replace the unmodified
            // order with one that has already been rearranged.
            if (_originalDrawOrder != null) return;
            if (_drawOrderBuffer == null || _drawOrderBuffer.Length != _skeleton.DrawOrder.Count)
                _drawOrderBuffer = new Spine.Slot[_skeleton.DrawOrder.Count];
            Array.Copy(_skeleton.DrawOrder.Items, _drawOrderBuffer, _drawOrderBuffer.Length);
            _originalDrawOrder = _drawOrderBuffer;
        }

        public void Restore()
        {
            // The draw order is restored first and then every recorded slot; the snapshot list is
            // cleared so a second Restore does nothing.
            if (_originalDrawOrder != null)
            {
                _skeleton.DrawOrder.Clear();
                _skeleton.DrawOrder.AddRange(_originalDrawOrder);
                _originalDrawOrder = null;
            }
            foreach (var snapshot in _snapshots)
            {
                snapshot.Slot.Attachment = snapshot.Attachment;
                snapshot.Slot.R = snapshot.R;
                snapshot.Slot.G = snapshot.G;
                snapshot.Slot.B = snapshot.B;
                snapshot.Slot.A = snapshot.A;
                snapshot.Slot.Deform.Clear();
                snapshot.Slot.Deform.AddRange(snapshot.Deform);
            }
            _snapshots.Clear();
        }

        /// <summary>
        /// Deform refers to the array shared in _deformBuffers rather than a private copy.
        /// </summary>
        private struct SlotSnapshot
        {
            public Spine.Slot Slot;
            public Spine.Attachment Attachment;
            public float R, G, B, A;
            public float[] Deform;
        }
    }
}
