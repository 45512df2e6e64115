/*
 * Draws a scaled top-down picture of the current sector inside a UI Toolkit element and turns
 * clicks into move orders. Both Draw and OnClick convert between world and pixel coordinates by
 * scaling with the sector size from session.Welcome. Each does nothing until Welcome reports a
 * positive width. Draw paints in layers: grid, landmarks, the active world event, frame entities
 * other than self, then the camera view box and the self marker on top. Draw is registered as
 * generateVisualContent, so UI Toolkit calls it whenever the element's content is regenerated.
 */
namespace Selbevan.Client;

using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

public class Minimap : VisualElement
{
    readonly GameSession session;

    public Minimap(GameSession session)
    {
        this.session = session;
        AddToClassList("minimap");
        generateVisualContent += Draw;
        RegisterCallback<ClickEvent>(OnClick);
    }

    void OnClick(ClickEvent evt)
    {
        var welcome = session.Welcome;
        // Without sector dimensions there is no way to turn the click into world coordinates.
        if (welcome == null || welcome.SectorWidth <= 0) return;

        var rect = contentRect;
        // Pixel-to-world scaling: a click 50 pixels into a 200-pixel-wide map of a 6000-wide
        // sector gives x = 1500.
        var x = evt.localPosition.x / rect.width * welcome.SectorWidth;
        var y = evt.localPosition.y / rect.height * welcome.SectorHeight;
        // Any held fire is released before the move order is sent.
        session.ReleaseAllFiring();
        session.MoveTo(x, y);
        // Stops the click from also reaching elements behind the map.
        evt.StopPropagation();
    }

    void Draw(MeshGenerationContext ctx)
    {
        var welcome = session.Welcome;
        if (welcome == null || welcome.SectorWidth <= 0 || welcome.SectorHeight <= 0) return;

        var rect = contentRect;
        var p = ctx.painter2D;
        // Pixels per world unit on each axis; Map multiplies by these without flipping, so a
        // larger world y is drawn lower.
        float sx = rect.width / (float)welcome.SectorWidth;
        float sy = rect.height / (float)welcome.SectorHeight;

        Vector2 Map(double x, double y) => new((float)x * sx, (float)y * sy);

        // Grid.
        p.strokeColor = new Color(0.52f, 0.58f, 0.65f, 0.1f);
        p.lineWidth = 1f;
        // Splits the map into 6 columns and 4 rows by drawing only the 5 interior vertical lines
        // and the 3 interior horizontal lines.
        for (int i = 1; i < 6; i++)
        {
            p.BeginPath();
            p.MoveTo(new Vector2(rect.width * i / 6f, 0));
            p.LineTo(new Vector2(rect.width * i / 6f, rect.height));
            p.Stroke();
        }
        for (int i = 1; i < 4; i++)
        {
            p.BeginPath();
            p.MoveTo(new Vector2(0, rect.height * i / 4f));
            p.LineTo(new Vector2(rect.width, rect.height * i / 4f));
            p.Stroke();
        }

        foreach (var l in session.Landmarks)
        {
            var at = Map(l.X, l.Y);
            switch (l.Kind)
            {
                case LandmarkKind.Station:
                    // Landmark radii are scaled by sx alone, so circles stay round when the map's
                    // aspect differs from the sector's. A station also gets a 4-pixel minimum
                    // outline plus a 2-pixel filled centre.
                    Circle(p, at, Mathf.Max(4f, (float)l.Radius * sx), Theme.EntityPlatform, false);
                    Circle(p, at, 2f, Theme.EntityPlatform, true);
                    break;
                case LandmarkKind.Portal:
                    Diamond(p, at, 4f, Theme.ValuePremium);
                    break;
                case LandmarkKind.Deposit:
                    // Deposit and danger-zone outlines reuse the theme colours with lowered alpha,
                    // 0.35 and 0.5.
                    Circle(p, at, Mathf.Max(2f, (float)l.Radius * sx), new Color(Theme.EntityResource.r, Theme.EntityResource.g, Theme.EntityResource.b, 0.35f), false);
                    break;
                case LandmarkKind.DangerZone:
                    Circle(p, at, Mathf.Max(2f, (float)l.Radius * sx), new Color(Theme.Danger.r, Theme.Danger.g, Theme.Danger.b, 0.5f), false);
                    break;
                case LandmarkKind.PointOfInterest: Diamond(p, at, 3f, Theme.Accent); break;
            }
        }

        // Draws the marker only when the world event exists, is active and carries a landmark.
        if (session.WorldEvent is { Active: true, Landmark: { } eventLandmark })
            Circle(p, Map(eventLandmark.X, eventLandmark.Y), Mathf.Max(5f, (float)eventLandmark.Radius * sx), Theme.Warning, false);

        foreach (var e in session.Frame)
        {
            // Self is skipped here and drawn last, so it sits above everything else.
            if (e.Id == session.SelfId) continue;
            var at = Map(e.X, e.Y);
            switch (e.Kind)
            {
                case EntityKind.Npc:
                    // Entities with no hull left are not drawn.
                    if (e.Hull <= 0) break;
                    // Dot size grows with NPC rank: 1.6 pixels for rank 0, 2.5 for rank 1 and 3.5
                    // for rank 2.
                    Circle(p, at, e.NpcRank == 2 ? 3.5f : e.NpcRank == 1 ? 2.5f : 1.6f, Theme.EntityHostile, true);
                    break;
                case EntityKind.Ship:
                    if (e.Hull <= 0) break;
                    // Other ships are coloured by session.IsHostile: Warning for hostile,
                    // EntityFriendly otherwise.
                    Circle(p, at, 2f, session.IsHostile(e) ? Theme.Warning : Theme.EntityFriendly, true);
                    break;
                case EntityKind.Resource:
                case EntityKind.Money:
                case EntityKind.Lootbox:
                    Circle(p, at, 1.1f, Theme.EntityResource, true);
                    break;
            }
        }

        if (session.HasSelf)
        {
            var at = Map(session.Self.X, session.Self.Y);
            var cam = Camera.main;
            if (cam != null)
            {
                // orthographicSize is half the camera's visible height in world units; times
                // aspect it gives the half width. With size 300, aspect 16/9 and sx 0.05, the box
                // is about 26.7 by 15 pixels each side of the ship.
                float w = cam.orthographicSize * cam.aspect * sx;
                float h = cam.orthographicSize * sy;
                p.strokeColor = new Color(1, 1, 1, 0.35f);
                p.lineWidth = 1f;
                p.BeginPath();
                p.MoveTo(at + new Vector2(-w, -h));
                p.LineTo(at + new Vector2(w, -h));
                p.LineTo(at + new Vector2(w, h));
                p.LineTo(at + new Vector2(-w, h));
                p.ClosePath();
                p.Stroke();
            }
            Circle(p, at, 3f, Color.white, true);
        }
    }

    /// <summary>
    /// Draws a full 360-degree arc, then either fills it or strokes a 1-pixel outline in the given
    /// colour.
    /// </summary>
    static void Circle(Painter2D p, Vector2 at, float radius, Color color, bool filled)
    {
        p.BeginPath();
        p.Arc(at, radius, new Angle(0f), new Angle(360f));
        if (filled)
        {
            p.fillColor = color;
            p.Fill();
        }
        else
        {
            p.strokeColor = color;
            p.lineWidth = 1f;
            p.Stroke();
        }
    }

    /// <summary>
    /// r is the distance from the centre to each of the four points.
    /// </summary>
    static void Diamond(Painter2D p, Vector2 at, float r, Color color)
    {
        p.BeginPath();
        p.MoveTo(at + new Vector2(0, -r));
        p.LineTo(at + new Vector2(r, 0));
        p.LineTo(at + new Vector2(0, r));
        p.LineTo(at + new Vector2(-r, 0));
        p.ClosePath();
        p.fillColor = color;
        p.Fill();
    }
}
