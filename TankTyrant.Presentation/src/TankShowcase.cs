using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    // Sheet-art tank preview, shared by every screen that shows a pilot's tank: the garage bay, the
    // briefing, the match reveal and the result recap. It is scaled to fit the height of its box as
    // well as the width.
    //
    // Paint is recolour-only at runtime: the hull and barrel base layers are tinted with the chosen
    // paint, or with the team colour when there is none.
    public static class TankShowcase
    {
        // area: the preview box, in GUI points. look: the pilot's avatar, drawn as the rider; pass
        // null where no identity has loaded and the rider is left out.
        // team: this side's tint. time: seconds, for sheet animations. Safe to call from any OnGUI.
        public static void Draw(Rect area, AvatarLook look, Color team, float time,
            string[] flagIds = null, string[] stickerIds = null,
            string deckId = null, string petId = null,
            string hullPaint = null, string barrelPaint = null, bool still = false,
            int pilotNumber = 0)
        {
            // Only the repaint pass draws anything, so layout and input events skip all the size
            // and animation work below.
            if (Event.current.type != EventType.Repaint || !BrulArt.Available) return;

            BrulArt.Side side = BrulArt.Right;
            BrulArt.Div boardSlot = BrulArt.FindDiv(deckId);
            BrulArt.Div petSlot = BrulArt.FindDiv(petId);
            float worldW = petSlot?.pet != null ? 185f : 125f;
            float worldH = boardSlot?.above?.frames != null && boardSlot.above.frames.Count > 0 ? 250f
                : boardSlot?.deck != null ? 215f : 205f;
            if (boardSlot?.deck != null && boardSlot.deck.pivot != null && boardSlot.deck.pivot.Length > 1)
                worldH = Mathf.Max(worldH, side.deckSlot.y
                    + (1f - boardSlot.deck.pivot[1]) * boardSlot.deck.h * BrulArt.DeckScale / 4f * 1.06f + 6f);

            // Extend the canvas to cover the rider's tallest layer: the ground stays at the bottom
            // of the box, so only room is added above.
            if (look?.Chibi != null && side.rider != null)
            {
                // 1120 is the poster height. The smallest layer y found below marks the highest
                // point the rider reaches on the poster.
                float topOfRider01 = 1120f;
                foreach (var (part, _) in ChibiCatalog.Layers(look, true))
                    topOfRider01 = Mathf.Min(topOfRider01, part.y);
                // Poster pixels become world units here: 400 poster pixels make up one rider scale
                // step of 100 world units.
                worldH = Mathf.Max(worldH, side.rider.y + (1120f - topOfRider01) / 400f * side.rider.scale * 100f + 6f);
            }

            // One scale for both axes, taken from whichever of width or height is tighter, so the
            // tank keeps its shape. The 160 world units beyond worldW leave room ahead of the
            // origin; for example, a 570 by 205 box with worldW 125 gives s = min(570/285,
            // 205/205) = 1.
            float s = Mathf.Min(area.width / (worldW + 160f), area.height / worldH);
            float bob = Mathf.Sin(time * 2.2f) * 0.8f;
            // The origin is the ground point under the tank. It centres the worldW + 160 span
            // across the box and then steps worldW units in from the left edge, which leaves
            // worldW units of room behind the tank for the pet and 160 ahead.
            Vector2 origin = new Vector2(area.x + (area.width - (worldW + 160f) * s) / 2f + worldW * s,
                area.yMax - 6f * s);

            Color oldColor = GUI.color;
            Matrix4x4 oldMatrix = GUI.matrix;
            GUI.color = new Color(0, 0, 0, 0.4f);
            GUI.DrawTexture(new Rect(origin.x - 120f * s, origin.y - 4f * s, 240f * s, 12f * s),
                SpriteFactory.Circle.texture);

            float gunAngle = 22f + 16f * Mathf.Sin(time * 0.8f);
            Vector2 barrel = Px(side.barrelPivot.x, side.barrelPivot.y);

            // 1. Barrel — base under detail, rotated from its pivot.
            foreach (var (tk, tint) in new (string, Color)[]
                { ("tint_loop_base", PaintArt.Tint(barrelPaint)
                    ?? Color.Lerp(team, Color.black, 0.45f)),
                  ("tint_loop_detail", Color.white) })
            {
                BrulArt.Part p = side.Get(tk);
                if (p != null)
                    Sheet(p.file, barrel, p.w, p.h, tint, gunAngle,
                        new Vector2(p.pivot[0], p.pivot[1]),
                        tex: tk == "tint_loop_base" ? PaintArt.Texture(p.file, barrelPaint) : null);
            }

            // The deck item's animated topper, looped at its own frame rate.
            if (boardSlot?.above?.frames != null && boardSlot.above.frames.Count > 0)
            {
                // fps is held to at least 1 so a zero or negative rate still plays. The modulo
                // wraps the animation to the available frames.
                int f = Mathf.FloorToInt(time * Mathf.Max(1f, boardSlot.above.fps)) % boardSlot.above.frames.Count;
                float up = BrulArt.AboveScale;
                Sheet(boardSlot.above.frames[f], Px(side.aboveSlot.x, side.aboveSlot.y),
                    boardSlot.above.w * up, boardSlot.above.h * up, Color.white,
                    pivot01: new Vector2(boardSlot.above.pivot[0], boardSlot.above.pivot[1]));
            }

            // 2. Hull — the front half of the hatch split: tinted base under the untinted detail.
            BrulArt.Part hullBase = side.Get("tint_romp_base");
            // HatchSplit can return null for a missing part or file. In that case the front hull
            // and its detail are both skipped, so the detail never shows without its base.
            string hullRaw = BrulArt.HatchSplit(hullBase?.file, back: true);
            if (hullRaw != null)
            {
                Sheet(hullRaw, Px(hullBase.center.x, hullBase.center.y), hullBase.w, hullBase.h,
                    PaintArt.Tint(hullPaint) ?? team, 0,
                    tex: PaintArt.Texture(hullRaw, hullPaint));
                BrulArt.Part d = side.Get("tint_romp_detail");
                string detailRaw = BrulArt.HatchSplit(d?.file, back: true);
                if (detailRaw != null)
                    Sheet(detailRaw, Px(d.center.x, d.center.y), d.w, d.h, Color.white);
            }
            Fixed("luik_achter", Color.white);

            // The pilot's rear-deck board: a jack board is split and its upper part stretched and
            // swayed; any other board follows its idle pose.
            if (boardSlot?.deck != null && !string.IsNullOrEmpty(boardSlot.deck.file))
            {
                float hx = BrulArt.DeckScale;
                Vector2 slot = Px(side.deckSlot.x, side.deckSlot.y);
                Vector2 pv = new Vector2(boardSlot.deck.pivot[0], boardSlot.deck.pivot[1]);
                float w = boardSlot.deck.w * hx, h = boardSlot.deck.h * hx;
                if (DeckFx.IsJack(deckId))
                {
                    const float cut = 0.35f;
                    // This is the screen distance from the pivot up to the cut line. The upper
                    // piece hangs from that line, so when it stretches it grows upward and the
                    // seam stays in place.
                    float cutY = (cut - pv.y) * h / 4f * s;
                    // The lower 35% of the board is drawn unstretched. Its pivot's v is divided by
                    // cut so that it still marks the same point within the cropped image.
                    Sheet(boardSlot.deck.file, slot, w, h * cut, Color.white, 0f,
                        new Vector2(pv.x, pv.y / cut), new Rect(0f, 0f, 1f, cut));
                    float stretch = DeckFx.JackStretch(time);
                    Sheet(boardSlot.deck.file, slot - new Vector2(0f, cutY), w, h * (1f - cut) * stretch,
                        Color.white, DeckFx.JackSway(time), new Vector2(pv.x, 0f),
                        new Rect(0f, cut, 1f, 1f - cut));
                }
                else
                {
                    DeckLife.Pose pose = DeckLife.PoseOf(boardSlot, time, 0);
                    // The pose offset is in board heights. It is scaled to screen points, and y is
                    // flipped because GUI y grows downward.
                    Vector2 off = pose.Offset * (h / 4f * s);
                    Sheet(boardSlot.deck.file, slot + new Vector2(off.x, -off.y), w * pose.Scale.x,
                        h * pose.Scale.y, Color.white, DeckLife.TurnDegrees(pose), pv);
                }

                // Marks over the board, each placed by its position on the board and turned about
                // its own centre.
                float per = w / 4f * s / boardSlot.deck.w;
                foreach (DeckFx.Mark m in DeckFx.Marks(deckId, time))
                {
                    Vector2 spot = slot + new Vector2((m.U - pv.x) * boardSlot.deck.w * per,
                        -(m.V - pv.y) * boardSlot.deck.h * per);
                    float d = m.Size * per;
                    Rect r = new Rect(spot.x - d / 2f, spot.y - d / 2f, d, d);
                    GUI.color = DeckFx.ColorOf(m.Kind, m.Alpha);
                    // A still preview draws marks unturned, just as Sheet does. The matrix is
                    // restored after every mark so no turn carries over to the next.
                    if (m.Rotation != 0f && !still) GUI.matrix = Rotated(oldMatrix, spot, -m.Rotation);
                    GUI.DrawTexture(r, DeckFx.Texture(m.Kind), ScaleMode.StretchToFill, true);
                    GUI.matrix = oldMatrix;
                }
                // Resets the colour after the last mark's tint so it does not spill into the rider
                // drawing.
                GUI.color = Color.white;
            }

            // The rider, dressed from the pilot's avatar on an 800x1120 poster standing on the
            // rider slot.
            if (look != null && side.rider != null)
            {
                // The rider is placed by the rider slot. Px adds the bob, so the rider moves up
                // and down with the tank.
                Vector2 c = Px(side.rider.x, side.rider.y);
                float rideH = 2.8f * side.rider.scale * 100f * s;
                float rideW = rideH * 800f / 1120f;
                ChibiPainter.Draw(new Rect(c.x - rideW / 2f, c.y - rideH, rideW, rideH), look, true, false);
            }

            // Attached flags: one per flag mount, each cycling its sheet at nine frames a second,
            // offset per mount.
            for (int m = 0; m < side.flagMounts.Count; m++)
            {
                string fid = flagIds != null && m < flagIds.Length ? flagIds[m] : null;
                BrulArt.Flag flag = string.IsNullOrEmpty(fid) ? null : BrulArt.FindFlag(fid);
                Texture2D sheet = flag != null ? BrulArt.Texture(flag.sheet) : null;
                if (sheet == null) continue;
                int frames = BrulArt.FlagFrames;
                // Offsetting each mount by two frames keeps neighbouring flags from waving in
                // step.
                int f = (Mathf.FloorToInt(time * 9f) + m * 2) % frames;
                // Clan sheets are drawn smaller by their own scale factor. Every other flag is
                // drawn at 1.
                float s3 = ClanFlagArt.IsClan(flag.sheet) ? ClanFlagArt.Scale(flag.sheet) : 1f;
                Sheet(flag.sheet, Px(side.flagMounts[m].x, side.flagMounts[m].y),
                    sheet.width / (float)frames / s3, sheet.height / s3, Color.white, 0,
                    new Vector2(BrulArt.FlagPivot[0], BrulArt.FlagPivot[1]),
                    new Rect(f / (float)frames, 0f, 1f / frames, 1f));
            }

            // 3. Wheels and tracks, both turning together from the tracks' wheel radius.
            float roll = time * 6f;
            int segs = BrulArt.Tracks?.frames ?? 8;
            // The track frame advances once per unitsPerFrame of roll. When there is no track
            // data, the values 8 frames, 1.25 and radius 13 are used instead.
            int seg = Mathf.FloorToInt(roll / (BrulArt.Tracks?.unitsPerFrame ?? 1.25f)) % segs;
            BrulArt.Part upper = side.Get("rups_anim");
            if (upper?.frames != null && upper.frames.Count > seg)
                Sheet(upper.frames[seg], Px(upper.center.x, upper.center.y), upper.w, upper.h, Color.white);
            BrulArt.Part wielPart = side.Get("wiel");
            // The wheel angle is roll distance over wheel radius, converted to degrees. That makes
            // the wheels turn at the speed the tracks appear to move.
            float wheelDeg = -roll / (BrulArt.Tracks?.wheelRadius ?? 13f) * Mathf.Rad2Deg;
            if (wielPart != null)
                foreach (BrulArt.Point p in side.wheels)
                    Sheet(wielPart.file, Px(p.x, p.y), wielPart.w, wielPart.h, Color.white, wheelDeg);

            BrulArt.Part links = side.Get("schakels");
            if (links?.frames != null && links.frames.Count > seg)
                Sheet(links.frames[seg], Px(links.center.x, links.center.y), links.w, links.h, Color.white);

            // 4. Body — the rear half of the hatch split, drawn over the tracks.
            BrulArt.Part bodyBase = side.Get("tint_romp_base");
            if (bodyBase != null)
                Sheet(BrulArt.HatchSplit(bodyBase.file, back: false), Px(bodyBase.center.x, bodyBase.center.y),
                    bodyBase.w, bodyBase.h, PaintArt.Tint(hullPaint) ?? team,
                    tex: PaintArt.Texture(BrulArt.HatchSplit(bodyBase.file, back: false), hullPaint));
            BrulArt.Part bodyDetail = side.Get("tint_romp_detail");
            if (bodyDetail != null)
                Sheet(BrulArt.HatchSplit(bodyDetail.file, back: false), Px(bodyDetail.center.x, bodyDetail.center.y),
                    bodyDetail.w, bodyDetail.h, Color.white);

            // Body stickers, one per sticker spot, each turned to its spot's angle through GUI.matrix.
            //
            // A numbered sticker shows the pilot's number instead of its own mark: the first one
            // found becomes the number plate, and numbered stickers are then left out of the row.
            Texture2D number = null;
            // At most SlotCount stickers are drawn. Any ids past that are ignored.
            int stickerCount = stickerIds == null ? 0
                : Mathf.Min(stickerIds.Length, StickerDecal.SlotCount);
            // The loop stops at the first numbered sticker that produces a texture. Later numbered
            // ones are never tried.
            for (int m = 0; m < stickerCount && number == null; m++)
            {
                BrulArt.Sticker t = BrulArt.FindSticker(stickerIds[m]);
                if (t != null && pilotNumber > 0 && StickerNumber.IsNumbered(t.id))
                    number = StickerNumber.Numbered(t.id, pilotNumber);
            }
            for (int m = 0; m < stickerCount; m++)
            {
                BrulArt.Sticker sticker = BrulArt.FindSticker(stickerIds[m]);
                if (sticker == null) continue;
                // Only after a plate has been made are numbered stickers dropped. Without a plate,
                // or with pilotNumber 0, they draw as ordinary stickers.
                if (number != null && pilotNumber > 0 && StickerNumber.IsNumbered(sticker.id)) continue;
                Texture2D sheet = BrulArt.Texture(sticker.file);
                if (sheet == null) continue;
                StickerDecal.Spot spot = StickerDecal.SpotOf(side, m);
                Vector2 size = StickerDecal.Size(sticker, spot) * s;
                Vector2 ctr = Px(spot.Center.x, spot.Center.y);
                Rect r = new Rect(ctr.x - size.x / 2f, ctr.y - size.y / 2f, size.x, size.y);
                GUI.color = Color.white;
                GUI.matrix = Rotated(oldMatrix, ctr, -spot.Angle);
                // The matrix is restored on both paths, so the next sticker starts from an
                // unturned matrix.
                if (StickerDecal.DrawGui(r, sheet))
                    GUI.matrix = oldMatrix;
                else
                {
                    GUI.DrawTexture(r, sheet, ScaleMode.StretchToFill, true);
                    GUI.matrix = oldMatrix;
                }
            }

            // The number plate, overlaid after the stickers so none of them can hide it.
            if (number != null)
            {
                Vector2 wc = StickerNumber.PlateCenter(side);
                Vector2 nc = Px(wc.x, wc.y);
                float nw = StickerNumber.PlateSize.x * 4f, nh = StickerNumber.PlateSize.y * 4f;
                Sheet(null, nc, nw, nh, Color.white, 0f, tex: number);
            }

            // 5. Charm — swaying on its anchor.
            string charm = look?.Get("charm")?.Item;
            // "geen" counts the same as no charm.
            BrulArt.Charm ch = string.IsNullOrEmpty(charm) || charm == "geen"
                ? null : BrulArt.FindCharm(charm);
            if (ch != null)
                Sheet(ch.file, Px(side.charmAnchor.x, side.charmAnchor.y), ch.w, ch.h, Color.white,
                    Mathf.Sin(time * 2.4f) * 14f, new Vector2(ch.pivot[0], ch.pivot[1]));

            // 6. The pet on its idle loop at the pet slot, without the tank's bob. A flying pet
            // hovers above the slot.
            if (petSlot?.pet?.idle != null && petSlot.pet.idle.Count > 0)
            {
                int fr = Mathf.FloorToInt(time * 4f) % petSlot.pet.idle.Count;
                float drift = petSlot.pet.flies ? 18f + Mathf.Sin(time * 3f) * 4f : 0f;
                float ps = BrulArt.PetScale;
                // The pet is placed from origin directly rather than through Px, so it does not
                // bob with the tank.
                Sheet(petSlot.pet.idle[fr], new Vector2(origin.x + side.petSlot.x * s,
                        origin.y - (side.petSlot.y + drift) * s),
                    petSlot.pet.w * ps, petSlot.pet.h * ps, Color.white, 0f,
                    new Vector2(petSlot.pet.pivot[0], petSlot.pet.pivot[1]));
            }

            // Restores the caller's GUI state, because the steps above leave the colour set to the
            // last tint.
            GUI.color = oldColor;
            GUI.matrix = oldMatrix;

            // World units to GUI points: the ground sits at the origin, Y grows up, and the tank bobs.
            Vector2 Px(float x, float y)
            {
                return new Vector2(origin.x + x * s, origin.y - (y + bob) * s);
            }

            // One sheet image, four texels to a world unit, placed by its pivot (centre by default)
            // and turned about that point unless the preview is still.
            void Sheet(string file, Vector2 center, float w, float h, Color color, float rotate = 0f,
                Vector2? pivot01 = null, Rect? uv = null, Texture2D tex = null)
            {
                // `is null` is used here because a given texture skips the lookup. The `==` check
                // below also catches a destroyed Unity texture.
                if (tex is null) tex = BrulArt.Texture(file);
                if (tex == null) return;
                Vector2 drawSize = new Vector2(w / 4f * s, h / 4f * s);
                Vector2 anchor = pivot01 ?? new Vector2(0.5f, 0.5f);
                // Pivot y counts up from the bottom of the image, and GUI y grows downward, hence
                // 1 - anchor.y.
                Rect box = new Rect(center.x - anchor.x * drawSize.x, center.y - (1f - anchor.y) * drawSize.y,
                    drawSize.x, drawSize.y);
                GUI.color = color;
                if (rotate != 0f && !still) GUI.matrix = Rotated(oldMatrix, center, -rotate);
                if (uv.HasValue)
                    GUI.DrawTextureWithTexCoords(box, tex, uv.Value, true);
                else
                    GUI.DrawTexture(box, tex, ScaleMode.StretchToFill, true);
                GUI.matrix = oldMatrix;
            }

            // A named part of the side drawn flat at its own centre.
            void Fixed(string name, Color color)
            {
                BrulArt.Part fixedPart = side.Get(name);
                if (fixedPart != null)
                    Sheet(fixedPart.file, Px(fixedPart.center.x, fixedPart.center.y), fixedPart.w, fixedPart.h, color);
            }
        }

        // The given GUI matrix turned by `degrees` about `pivot`, a point in GUI space. Since Y
        // points down on screen, a positive angle turns the image clockwise.
        internal static Matrix4x4 Rotated(Matrix4x4 matrix, Vector2 pivot, float degrees)
        {
            // Bring the pivot to screen space and back through the inverse matrix, so the turn
            // happens about the same point the matrix maps it to.
            Vector2 pivotCentre = matrix.inverse.MultiplyPoint(GUIUtility.GUIToScreenPoint(pivot));
            // Matrix4x4.Rotate with Euler z turns about the pivot. It sits between the two
            // translations so the pivot itself stays fixed.
            return matrix * Matrix4x4.Translate(pivotCentre) * Matrix4x4.Rotate(Quaternion.Euler(0, 0, degrees))
                * Matrix4x4.Translate(-pivotCentre);
        }
    }
}
