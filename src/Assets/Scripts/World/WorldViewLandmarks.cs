/*
 * Builds the static scenery of a sector. Tiled parallax backdrops are created at startup; on each
 * welcome, it builds the sector fence, the danger-edge gradient and the session's landmarks.
 * Stations are assembled from module sprites placed in polar coordinates, portals from a spinning
 * membrane and a pulsing aura, and zones from rings. Each rebuild first destroys everything under
 * landmarkRoot and empties the spinner and pulser lists that LateUpdate animates, so repeated
 * welcomes do not stack objects.
 */
using UnityEngine;
using Priviria.V1;

namespace Selbevan.Client
{
    public partial class WorldView
    {
        /// <summary>
        /// The far layer is used only without the nebula material, which is why BuildBackdrop runs
        /// after InitFx. The middle and near layers are faint additive overlays.
        /// </summary>
        void BuildBackdrop()
        {
            if (nebulaMaterial == null)
                AddParallaxLayer("bg-far", 0.04f, 1800f, false, OrderBackdrop, 1f);
            AddParallaxLayer("bg-middle", 0.12f, 2400f, true, OrderBackdrop + 1, 0.28f);
            AddParallaxLayer("bg-near", 0.26f, 3000f, true, OrderBackdrop + 2, 0.16f);
        }

        /// <summary>
        /// Lays out a 7×7 grid of tiles centred on the layer origin, mirroring every other column
        /// and row so neighbouring edges match. The pattern therefore repeats every two tiles,
        /// which is the wrap period stored for UpdateCamera. Nothing is added when the sprite is
        /// missing.
        /// </summary>
        void AddParallaxLayer(string spriteName, float factor, float tile, bool additive, int order, float alpha)
        {
            var sprite = Shapes.World(spriteName);
            if (sprite == null) return;
            var layer = new GameObject(spriteName).transform;
            layer.SetParent(backdropRoot, false);
            for (var gy = -3; gy <= 3; gy++)
                for (var gx = -3; gx <= 3; gx++)
                {
                    var tileObj = Shapes.NewSprite("tile", layer, sprite, order, additive);
                    Shapes.Fit(tileObj, tile);
                    var scale = tileObj.transform.localScale;
                    // An odd gx or gy flips that axis: gx -3 is mirrored (-3 % 2 is -1), gx -2 is
                    // not.
                    tileObj.transform.localScale = new Vector3(gx % 2 == 0 ? scale.x : -scale.x, gy % 2 == 0 ? scale.y : -scale.y, 1f);
                    tileObj.transform.localPosition = new Vector3(gx * tile, gy * tile, 0f);
                    tileObj.color = new Color(1f, 1f, 1f, alpha);
                }
            parallax.Add((layer, factor, tile * 2f));
        }

        /// <summary>
        /// A non-positive zoom in the welcome falls back to 1. Clearing cameraInitialised marks the
        /// camera as not yet placed for the new sector.
        /// </summary>
        void OnWelcome()
        {
            zoom = session.Welcome.CameraZoom > 0 ? (float)session.Welcome.CameraZoom : 1f;
            cameraInitialised = false;
            BuildLandmarks();
        }

        void BuildLandmarks()
        {
            foreach (Transform child in landmarkRoot) Destroy(child.gameObject);
            spinners.Clear();
            pulsers.Clear();
            var welcome = session.Welcome;
            if (welcome.SectorWidth > 0 && welcome.SectorHeight > 0)
            {
                var width = (float)welcome.SectorWidth;
                var height = (float)welcome.SectorHeight;
                var fence = new Color(Theme.Danger.r, Theme.Danger.g, Theme.Danger.b, 0.35f);
                // Fence: four 3-unit strips along the sector edges, in server space spanning
                // 0..width and 0..height.
                AddRect(0, 0, width, 3, fence);
                AddRect(0, height - 3, width, 3, fence);
                AddRect(0, 0, 3, height, fence);
                AddRect(width - 3, 0, 3, height, fence);
                var ring = (float)welcome.DangerZoneWidth;
                if (ring > 0)
                {
                    // Each edge gets ten nested strips at alpha 0.011 each. Strip i is ring × (10
                    // − i) / 10 wide, so the outermost tenth is covered ten times and the tint
                    // deepens toward the edge. Ring 500 gives widths 500, 450, … 50.
                    var danger = new Color(Theme.Danger.r, Theme.Danger.g, Theme.Danger.b, 0.011f);
                    for (var i = 0; i < 10; i++)
                    {
                        var insetZone = ring * (10 - i) / 10f;
                        AddRect(0, 0, width, insetZone, danger);
                        AddRect(0, height - insetZone, width, insetZone, danger);
                        AddRect(0, 0, insetZone, height, danger);
                        AddRect(width - insetZone, 0, insetZone, height, danger);
                    }
                }
            }
            // Stations, portals, danger zones and deposits with a positive radius are drawn; other
            // kinds are ignored here.
            foreach (var lm in session.Landmarks)
            {
                switch (lm.Kind)
                {
                    case LandmarkKind.Station:
                        BuildStation(lm);
                        break;
                    case LandmarkKind.Portal:
                        BuildPortal(lm);
                        break;
                    case LandmarkKind.DangerZone:
                        AddCircle(lm.X, lm.Y, (float)lm.Radius, Theme.Danger, 0.3f, 0.015f);
                        break;
                    case LandmarkKind.Deposit:
                        if (lm.Radius > 0)
                            AddCircle(lm.X, lm.Y, (float)lm.Radius, Theme.EntityResource, 0.12f, 0.01f);
                        break;
                }
            }
        }

        /// <summary>
        /// Arguments are a server-space top-left corner and a size. The white sprite is moved to
        /// the rectangle's centre and scaled by width and height.
        /// </summary>
        void AddRect(float x, float y, float width, float height, Color color)
        {
            var obj = Shapes.NewSprite("rect", landmarkRoot, Shapes.White, OrderZones, false);
            obj.color = color;
            obj.transform.localPosition = ToUnity(x + width / 2f, y + height / 2f);
            obj.transform.localScale = new Vector3(width, height, 1f);
        }

        /// <summary>
        /// The radius is scaled to a diameter and the thickness goes to the ring shape.
        /// Non-positive radii draw nothing.
        /// </summary>
        void AddCircle(double x, double y, float radius, Color color, float alpha, float thickness, bool dashed = false)
        {
            if (radius <= 0) return;
            var ring = Shapes.NewSprite("circle", landmarkRoot, dashed ? Shapes.DashedRing(thickness, 72) : Shapes.Ring(thickness), OrderZones, false);
            ring.color = new Color(color.r, color.g, color.b, alpha);
            ring.transform.localPosition = ToUnity(x, y);
            ring.transform.localScale = new Vector3(radius * 2f, radius * 2f, 1f);
        }

        /// <summary>
        /// Builds a station from module sprites. Positions and sizes are percentages of half = r /
        /// 0.92, computed by Polar in server-style axes and then y-flipped. z adds to OrderStation
        /// to stack the modules, with the central base on top at +4. A missing radius defaults to
        /// 300.
        /// </summary>
        void BuildStation(Landmark lm)
        {
            var r = lm.Radius > 0 ? (float)lm.Radius : 300f;
            var half = r / 0.92f;
            var root = new GameObject($"Station {lm.Id}").transform;
            // Returns the point rPercent of a unit radius away from origin at angleDeg; Polar(0,
            // 50, 0) is (0.5, 0). Part multiplies the result by half.
            Vector2 Polar(Vector2 origin, float rPercent, float angleDeg)
            {
                var a = angleDeg * Mathf.Deg2Rad;
                return origin + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (rPercent / 100f);
            }
            void Part(Vector2 at, float boxPercent, string sprite, float rotDeg, int z)
            {
                var part = Shapes.NewSprite(sprite, root, Shapes.World(sprite), OrderStation + z, false);
                Shapes.Fit(part, boxPercent / 100f * half);
                part.transform.localPosition = new Vector3(at.x * half, -at.y * half, 0f);
                // The rotation is negated to match the y flip.
                part.transform.localRotation = Quaternion.Euler(0f, 0f, -rotDeg);
            }
            root.SetParent(landmarkRoot, false);
            root.localPosition = ToUnity(lm.X, lm.Y);
            var center = Vector2.zero;
            Part(Polar(center, 20f, 55f), 12f, "base-m6-connector", 0f, 1);
            Part(Polar(center, 42f, 55f), 42f, "base-m2-baseconnector", 55f, 1);
            var top = Polar(center, 62f, 55f);
            Part(top, 44f, "base-m3-tconnector", 55f + 90f, 2);
            // A mirrored pair of cargo arms on both sides of the top connector, at ±90 degrees
            // from the 55-degree arm.
            foreach (var sign in new[] { +1, -1 })
            {
                Part(Polar(top, 12f, 55f + 90 * sign), 10f, "base-m6-connector", 0f, 2);
                Part(Polar(top, 22f, 55f + 90 * sign), 22f, "base-m2-baseconnector", 55f + 90 * sign, 2);
                Part(Polar(top, 36f, 55f + 90 * sign), 38f, "base-m4-cargo", 55f + 90 * sign + 90f, 3);
            }
            Part(Polar(center, 22f, 150f), 12f, "base-m6-connector", 0f, 1);
            Part(Polar(center, 44f, 150f), 44f, "base-m2-baseconnector", 150f, 1);
            Part(Polar(center, 78f, 150f), 34.72f, "base-m5-solar", 150f + 90f, 2);
            Part(Polar(center, 22f, 235f), 12f, "base-m6-connector", 0f, 1);
            Part(Polar(center, 44f, 235f), 44f, "base-m2-baseconnector", 235f, 1);
            Part(Polar(center, 76f, 235f), 46f, "base-m4-cargo", 235f + 90f, 2);
            Part(Polar(center, 22f, 320f), 12f, "base-m6-connector", 0f, 1);
            Part(Polar(center, 36f, 320f), 32f, "base-m2-baseconnector", 320f, 1);
            Part(Polar(center, 54f, 320f), 18f, "base-m6-connector", 0f, 2);
            Part(center, 52f, "base-m1-base", 0f, 4);
            // The dashed accent ring marks the station radius; the green ring marks the protection
            // radius, if there is one.
            AddCircle(lm.X, lm.Y, r, Theme.Accent, 0.45f, 0.008f, dashed: true);
            if (lm.ProtectionRadius > 0)
                AddCircle(lm.X, lm.Y, (float)lm.ProtectionRadius, Theme.Success, 0.14f, 0.004f);
            // Four lights at 0°, 90°, 180° and 270°, 62% of half from the centre, pulsing between
            // scales 14 and 26 with staggered phases. LateUpdate's pulser loop overrides the 18
            // set here.
            var lightRadius = half * 0.62f;
            for (var i = 0; i < 4; i++)
            {
                var pointAngle = i * Mathf.PI / 2f;
                var light = Shapes.NewSprite("light", root, Shapes.Glow, OrderStation + 5, true);
                light.sharedMaterial = glowMaterial;
                light.color = Theme.Accent;
                pulsers.Add((light.transform, 14f, 26f, 1.6f, i * 0.8f));
                light.transform.localPosition = new Vector3(Mathf.Cos(pointAngle) * lightRadius, Mathf.Sin(pointAngle) * lightRadius, 0f);
                light.transform.localScale = new Vector3(18f, 18f, 1f);
            }
        }

        /// <summary>
        /// The membrane spins at -22 degrees per second beneath the fixed frame, and the aura
        /// breathes between 147.2 and 193.2 units.
        /// </summary>
        void BuildPortal(Landmark lm)
        {
            var root = new GameObject($"Portal {lm.Id}").transform;
            root.SetParent(landmarkRoot, false);
            root.localPosition = ToUnity(lm.X, lm.Y);
            var membrane = Shapes.NewSprite("membrane", root, Shapes.World("portal-membran"), OrderPortal, true);
            Shapes.Fit(membrane, 72f * 115f / 90f);
            membrane.color = new Color(1f, 1f, 1f, 0.5f);
            var frame = Shapes.NewSprite("ring", root, Shapes.World("portal"), OrderPortal + 1, false);
            Shapes.Fit(frame, 72f * 115f / 75f);
            spinners.Add((membrane.transform, -22f));
            var aura = Shapes.NewSprite("aura", root, Shapes.Glow, OrderPortal - 1, true);
            aura.sharedMaterial = glowMaterial;
            aura.color = new Color(Theme.ValuePremium.r, Theme.ValuePremium.g, Theme.ValuePremium.b, 0.28f);
            pulsers.Add((aura.transform, 147.2f, 193.2f, 1.1f, 0f));
            if (lm.Radius > 0)
                AddCircle(lm.X, lm.Y, (float)lm.Radius, Theme.ValuePremium, 0.16f, 0.01f);
        }
    }
}
