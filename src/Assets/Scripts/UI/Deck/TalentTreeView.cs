using System;
using System.Collections.Generic;
using Google.Protobuf.Collections;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// One practice's talent tree: each branch is a horizontal lane stacked under the previous one, tiers run
    /// left to right, and the whole thing scrolls. Edges are drawn by one <see cref="MeshGenerationContext"/>
    /// callback rather than a VisualElement per edge.
    /// </summary>
    public class TalentTreeView : VisualElement
    {
        private const float TierStrip = 26f;
        private const int MaxPips = 8;

        public readonly ScrollView Scroll;

        private readonly VisualElement canvas;
        private readonly VisualElement lines;
        private readonly bool single;

        /// <summary>
        /// Ends are in 0..1 fractions of the field, scaled to pixels only when drawn. An edge is
        /// lit when its parent is at or past its max rank.
        /// </summary>
        private readonly List<(Vector2 from, Vector2 to, bool lit)> edges = new List<(Vector2, Vector2, bool)>();
        private float rowWeight = 1f;                // total lane-height units of the tree
        private float discRadius = 44f;              // in canvas pixels
        private float discLift = 14f;
        
        public TalentTreeView(IReadOnlyList<TalentNode> nodes, string selectedId, Action<string> onSelect,
            bool single = false)
        {
            this.single = single;
            AddToClassList("tl-tree");
            if (single) AddToClassList("tl-tree--single");

            Scroll = Ui.In(K.Scroll(), this);

            canvas = Ui.In(K.Box("tl-canvas"), Scroll.contentContainer);

            // Columns are the distinct tiers in ascending order, lanes the distinct branches in the order
            // they first appear.
            var tiers = new List<int>();
            var branches = new List<string>();
            foreach (TalentNode node in nodes)
            {
                // Linear Contains keeps the first-seen order of branches; tiers are sorted right
                // after, so their input order does not matter.
                if (!tiers.Contains(node.Info.Tier))       tiers.Add(node.Info.Tier);
                if (!branches.Contains(node.Info.Branch))  branches.Add(node.Info.Branch);
            }
            tiers.Sort();
            // Counts stored as floats because they feed percentage maths. A branch with 3 nodes at
            // tier 1 and 1 at tier 2 gets 3.
            var rowHeights = new float[branches.Count];                            // rows in each branch's tallest band
            var cells = new Dictionary<(int branch, int tier), List<TalentNode>>();   // one cell holds a tier's whole band
            foreach (TalentNode node in nodes)
            {
                (int branch, int tier) cell = (branches.IndexOf(node.Info.Branch), tiers.IndexOf(node.Info.Tier));
                // Key is (branch index, tier index), never the raw tier value, so gaps in tier
                // numbers do not leave empty columns.
                if (!cells.TryGetValue(cell, out List<TalentNode> band)) cells[cell] = band = new List<TalentNode>();
                band.Add(node);
                rowHeights[cell.branch] = Mathf.Max(rowHeights[cell.branch], band.Count);
            }

            // Each lane is as tall as its fullest cell; the canvas height is shared out by those weights.
            rowWeight = 0f;
            foreach (float rows in rowHeights) rowWeight += rows;
            // With no nodes every weight is 0; falling back to 1 keeps the percentage maths and
            // Fit from dividing by zero.
            if (rowWeight <= 0f) rowWeight = 1f;

            var field = Ui.In(K.Box("tl-tiers"), canvas);
            for (int i = 0; i < tiers.Count; i++)
            {
                var lvl = Ui.In(K.Text(I18n.T("ui.talents.tier", ("tier", tiers[i])), "tl-tiers__label"), field);
                // Labels sit at column centres: with 4 tiers, tier index 0 is at 12.5% and index 3
                // at 87.5%.
                lvl.style.left = Length.Percent((i + 0.5f) / tiers.Count * 100f);
            }

            var body = Ui.In(K.Box("tl-body"), canvas);

            float top = 0f;
            var bands = new List<(float top, float rows)>();
            for (int b = 0; b < branches.Count; b++)
            {
                bands.Add((top, rowHeights[b]));

                var lane = Ui.In(K.Box("tl-lane"), body);
                lane.pickingMode = PickingMode.Ignore;
                // Lanes of weight 3 and 1 give rowWeight 4, so the second lane starts at 75% and
                // is 25% tall.
                lane.style.top = Length.Percent(top / rowWeight * 100f);
                lane.style.height = Length.Percent(rowHeights[b] / rowWeight * 100f);

                var bg = Ui.In(K.Box("tl-lane__bg"), lane);
                bg.pickingMode = PickingMode.Ignore;

                // Ranks spent and available in this branch.
                int done = 0, max = 0;
                foreach (TalentNode node in nodes)
                {
                    if (node.Info.Branch != branches[b]) continue;
                    // Ranks above MaxRank are clamped, so done can reach max but never exceed it.
                    done += Mathf.Min(node.Rank, node.Info.MaxRank);
                    max  += node.Info.MaxRank;
                }

                string key = $"talentBranches.{branches[b]}";
                Ui.In(K.Text(I18n.Has(key) ? I18n.T(key) : I18n.T("ui.talents.otherBranch"), "tl-lane__name"), bg);
                // The max > 0 guard stops a branch with no ranks at all from showing as done (0 >=
                // 0).
                if (max > 0 && done >= max)
                    Ui.In(Ui.Cls(K.Badge(I18n.T("ui.talents.branchDone"), K.BadgeTone.Success), "tl-lane__done"), bg);
                else
                    Ui.In(K.Text(I18n.T("ui.talents.branchRanks", ("ranks", done), ("max", max)), "tl-lane__sub"), bg);

                top += rowHeights[b];
            }

            var gridField = Ui.In(K.Box("tl-field"), body);
            gridField.pickingMode = PickingMode.Ignore;    // the absolutely-positioned field holds the node hitboxes

            lines = new VisualElement { pickingMode = PickingMode.Ignore };
            Ui.In(Ui.Cls(lines, "tl-lines"), gridField);
            lines.generateVisualContent += Draw;

            var position = new Dictionary<string, Vector2>();
            foreach (var band in cells)
            {
                var (bandTop, rows) = bands[band.Key.branch];
                float span = (float)tiers.Count, left = band.Key.tier + 0.5f;
                for (int i = 0; i < band.Value.Count; i++)
                {
                    // A cell's nodes are spread evenly over the whole lane height, not one row
                    // each. One node in a 3-row lane at top 0 with rowWeight 4 gets y = (0 + 0.5 *
                    // 3) / 4 = 0.375.
                    position[band.Value[i].Info.Id] = new Vector2(left / span, (bandTop + (i + 0.5f) / band.Value.Count * rows) / rowWeight);
                }
            }

            var byId = new Dictionary<string, TalentNode>();
            // Duplicate ids keep the last node, matching position, which also keeps the last
            // write.
            foreach (TalentNode node in nodes) byId[node.Info.Id] = node;

            foreach (TalentNode node in nodes)
            {
                // Every node has an entry, because cells was built from the same list.
                Vector2 to = position[node.Info.Id];
                // Parents outside this tree have no position and get no edge. byId[parent] is
                // found whenever position is, since both hold every id.
                foreach (string parent in node.Info.Requires)
                    if (position.TryGetValue(parent, out Vector2 from))
                        edges.Add((from, to, byId[parent].Rank >= byId[parent].Info.MaxRank));

                // Nodes are added after the lines layer, so they render above the edges.
                VisualElement n = Ui.In(Node(node, node.Info.Id == selectedId, onSelect), gridField);
                n.style.left = Length.Percent(to.x * 100f);
                n.style.top = Length.Percent(to.y * 100f);
            }

            // The viewport size is unknown while constructing; Fit runs again on every resize.
            Scroll.RegisterCallback<GeometryChangedEvent>(_ => Fit());
        }

        // --- the node face ------------------------------------------------------------

        private static VisualElement Node(TalentNode node, bool selected, Action<string> onSelect)
        {
            TalentInfo def = node.Info;

            // A disc with the icon seated in it and a state mark, then the name and the rank pips.
            VisualElement button = K.Box("tl-node");
            button.AddToClassList(node.State switch
            {
                TalentNodeState.Locked => "tl-node--locked",
                TalentNodeState.Ready => "tl-node--ready",
                TalentNodeState.Maxed => "tl-node--maxed",
                _ => "tl-node--open",
            });
            if (node.Rank > 0) button.AddToClassList("tl-node--invested");
            if (selected) button.AddToClassList("tl-node--sel");
            button.RegisterCallback<ClickEvent>(_ => onSelect(def.Id));

            VisualElement disc = Ui.In(K.Box("tl-node__disc"), button);
            Ui.In(K.Box("tl-node__halo"), disc).pickingMode = PickingMode.Ignore;

            // The first match wins: maxed, then untouched locked, then untouched open, else
            // primary.
            Color ink = node.State == TalentNodeState.Maxed ? Theme.TextInverse
                : node.State == TalentNodeState.Locked && node.Rank <= 0 ? Theme.TextMuted
                : node.State == TalentNodeState.Open && node.Rank <= 0 ? Theme.TextSecondary
                : Theme.TextPrimary;
            
            VisualElement icon = Ui.Cls(K.Icon(IconName(def.Icon), 34f, ink), "tl-node__icon");
            icon.style.width = StyleKeyword.Null;                 // leave the size to the stylesheet
            icon.style.height  = StyleKeyword.Null;
            
            Ui.In(icon, disc);

            if (node.State == TalentNodeState.Locked)
                Ui.In(K.Icon("lock", 11f, Theme.TextSecondary), Ui.In(K.Box("tl-node__mark"), disc));
            else if (node.State == TalentNodeState.Ready)
                Ui.In(K.Icon("plus", 12f, Theme.TextInverse), Ui.In(K.Box("tl-node__mark", "tl-node__mark--ready"), disc));

            Ui.In(K.Text(I18n.Def("talents", def.NameKey), "tl-node__name"), button);
            Ui.In(Pips(node.Rank, def.MaxRank), button);
            return button;
        }

        /// <summary>One pip per rank up to <see cref="MaxPips"/>; past that, or for out-of-range values,
        /// a rank-of-max readout instead.</summary>
        public static VisualElement Pips(int rank, int maxRank)
        {
            VisualElement pips = K.Box("tl-pips");
            pips.pickingMode = PickingMode.Ignore;

            // Text instead of pips when there are more than MaxPips ranks, when rank is over max,
            // or when max is not positive. A negative rank falls through and lights no pips.
            if (maxRank > MaxPips || rank > maxRank || maxRank <= 0)
            {
                Ui.In(K.Text(I18n.T("ui.talents.rankOf", ("rank", rank), ("max", maxRank)), "tl-pips__text"), pips);
                return pips;
            }

            for (int i = 0; i < maxRank; i++)
            {
                VisualElement pip = Ui.In(K.Box("tl-pip"), pips);
                pip.pickingMode = PickingMode.Ignore;
                if (i < rank) pip.AddToClassList("tl-pip--on");
            }
            return pips;
        }

        /// <summary>Icon names without a texture under Icons/ fall back to the unknown glyph.</summary>
        public static string IconName(string icon)
            => string.IsNullOrEmpty(icon) || Resources.Load<Texture2D>("Icons/" + icon) == null
                ? "circle-question-mark" : icon;

        // --- layout + edges -----------------------------------------------------------

        /// <summary>
        /// Chooses the compact layout and the canvas height once the viewport's actual size is known.
        /// </summary>
        private void Fit()
        {
            float viewport = Scroll.layout.height;
            // Layout height is NaN or 0 before the first layout pass; Fit waits for the next
            // geometry event.
            if (float.IsNaN(viewport) || viewport <= 0f) return;

            // The middle term is pixels per lane unit. A 600px viewport with rowWeight 4 gives
            // (600 - 26) / 4 = 143.5, below 172, so the layout is compact.
            bool compact = single || ((viewport - TierStrip) / rowWeight) < 172f || Scroll.layout.width < 640f;
            EnableInClassList("tl-tree--compact", compact);

            discRadius = compact ? 30f : 44f;
            discLift = compact ? 12f : 14f;
            

            // The canvas fills the viewport and grows past it only when the lanes need more room.
            float content = TierStrip + rowWeight * (compact ? 112f : 156f);
            // A tree that fits stays one pixel under the viewport height rather than equal to it.
            canvas.style.height = Mathf.Max(viewport - 1f, content);

            // Edge geometry depends on discRadius and discLift, which may have just changed.
            lines.MarkDirtyRepaint();
        }

        /// <summary>
        /// Draws every edge in <see cref="edges"/> in two passes, so unlit edges sit underneath the lit ones.
        /// </summary>
        private void Draw(MeshGenerationContext ctx)
        {
            Rect r = lines.contentRect;
            // Before layout the rect is empty and the fractions would collapse to a point.
            if (r.width < 1f || r.height < 1f) return;

            Painter2D p = ctx.painter2D;
            p.lineCap = LineCap.Round;

            // Keep the lines clear of the discs.
            float clear = discRadius + 9f;
            
            // Lit edges are stroked in the second pass, so they overlap the unlit ones.
            for (int pass = 0; pass < 2; pass++)
            foreach ((Vector2 from, Vector2 to, bool lit) in edges)
            {
                if (lit != (pass == 1)) continue;

                // Both ends get the same lift, so a level edge stays horizontal.
                Vector2 a = new Vector2(from.x * r.width, from.y * r.height - discLift);
                Vector2 b = new Vector2(to.x * r.width, to.y * r.height - discLift);

                p.strokeColor = lit ? new Color(1f, 1f, 1f, 0.85f) : new Color(1f, 1f, 1f, 0.16f);
                p.lineWidth = lit ? 2f : 1.5f;
                p.BeginPath();

                // The gap between the discs must exceed two clearances plus 4px. In the normal
                // layout clear is 53, so the centres must be more than 110px apart.
                if (b.x - a.x > clear * 2f + 4f)
                {
                    // Straight when both ends are level, otherwise a smooth S-bend into the child.
                    var start = new Vector2(a.x + clear, a.y);
                    var end = new Vector2(b.x - clear, b.y);
                    p.MoveTo(start);
                    // Ends within half a pixel count as level.
                    if (Mathf.Abs(start.y - end.y) < 0.5f)
                        p.LineTo(end);
                    else
                    {
                        // Control points at the mid x give horizontal tangents at both ends.
                        float mid = (start.x + end.x) * 0.5f;
                        p.BezierCurveTo(new Vector2(mid, start.y), new Vector2(mid, end.y), end);
                    }
                }
                else
                {
                    // Too little horizontal room: a direct chord between the two discs.
                    Vector2 d = b - a;
                    // Discs too close to leave a visible segment are skipped. This also avoids
                    // normalizing a zero vector.
                    if (d.magnitude <= clear * 2f) continue;
                    d.Normalize();
                    p.MoveTo(a + d * clear);
                    p.LineTo(b - d * clear);
                }

                p.Stroke();
            }
        }
    }
}
