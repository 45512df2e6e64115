/*
 * Renders a pannable, zoomable map of the current sector into a UI Toolkit element and turns
 * pointer input into move, place and marker requests. Refresh is the hub: it resets the view when
 * the sector id changes, applies a pending fill once the element has a size, drops the navigation
 * target on arrival or stall, lays out the pooled text labels and asks for a repaint, after which
 * Draw paints the shapes with Painter2D. Draw and LayoutLabels both map world points through
 * ToScreen with the shared zoom and centre fields, so shapes and labels stay aligned. Pointer
 * handlers keep the active pointers in a dictionary to tell clicks, pans, touch holds and
 * two-finger pinches apart, and Click raises the public events.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf.Collections;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
	/// Top-down radar of the current sector. Coordinates follow server space
	/// (x right, y down, rotation zero pointing right and clockwise on screen),
	/// so draw order, arc direction and thrust deltas line up with the ship.
	public class SectorMapView : VisualElement
	{
		/// <summary>
		/// DrawGlyph maps each member to a fixed pixel-size shape that does not scale with zoom;
		/// Draw itself uses Station, Portal, Structure, Marker, Shared and Waypoint.
		/// </summary>
		public enum Glyph
		{
			Self,
			Group,
			Player,
			Hostile,
			Station,
			Protection,
			Portal,
			Deposit,
			NpcZone,
			Hazard,
			Marker,
			Shared,
			Quest,
			Waypoint,
			Structure,
			Territory,
		}


		/// <summary>
		/// Zoom multiplies the fit-to-sector scale, so 1 shows the whole sector. One wheel notch
		/// multiplies or divides it by 1.4: six notches in from 1 give about 7.53, and a seventh
		/// would give about 10.54, which is clamped to MaxZoom 8.
		/// </summary>
		public const float ZoomStep = 1.4f;
		public const float MinZoom = 1f;
		public const float MaxZoom = 8f;
		
		/// How far a slow move on a pointer has to travel before it stops
		/// counting as a click and turns into a pan.
		static readonly float DragSlop = SelbevanApp.Touch ? 12f : 6f;
		
		/// How close a tap has to land on a marker to recall it rather than
		/// placing a new one.
		static readonly float MarkerHitRadius = SelbevanApp.Touch ? 26f : 14f;
		/// <summary>
		/// Pixels kept free on each side at zoom 1. Ready also requires the content rect to exceed
		/// twice this, so Scale never divides into a zero or negative size.
		/// </summary>
		const float Padding = 16f;
		/// <summary>
		/// World units between grid lines and label cells; a sector 9000 wide gets vertical lines
		/// at 2000, 4000, 6000 and 8000 and column letters A to E.
		/// </summary>
		public const double GridStep = 2000d;

		readonly GameSession session;
		readonly MapStore store;
		readonly VisualElement labelLayer;
		/// <summary>
		/// Label pool reused across layouts; usedLabels counts how many were placed in the current
		/// LayoutLabels pass, and the rest are hidden rather than removed.
		/// </summary>
		readonly List<Label> labels = new List<Label>();
		int usedLabels;
		/// <summary>
		/// Pointer id to last local position for each pressed pointer; a count of two means a pinch
		/// is in progress.
		/// </summary>
		readonly Dictionary<int, Vector2> pointers = new Dictionary<int, Vector2>();
		
		/// Station id → (price percent sum, price count) for the station labels.
		readonly Dictionary<string, (double sum, int count)> priceSums = new Dictionary<string, (double, int)>();

		/// <summary>
		/// Rebuilt in LayoutLabels and read by Draw to ring group members, so Draw sees the names
		/// from the most recent Refresh.
		/// </summary>
		readonly HashSet<string> groupNames = new HashSet<string>();
		string sectorId = "";
		float zoom = 1f;
		double centreX;
		double centreY;
		/// <summary>
		/// Id of the pointer whose press may become a click, pan or hold; -1 means none, which is
		/// also set when a second finger starts a pinch.
		/// </summary>
		int dragPointer = -1;
		int dragButton;
		Vector2 dragStart;
		double dragCentreX;
		double dragCentreY;
		bool dragged;
		/// <summary>
		/// Finger spread and zoom at the moment the pinch began; pinch zoom is always computed
		/// relative to these, and a zero distance means no pinch.
		/// </summary>
		float pinchDistance;
		float pinchZoom;
		IVisualElementScheduledItem holdTimer;
		/// <summary>
		/// Set when FillView is on and the fill zoom still has to be applied, which waits until
		/// Ready sees a usable size.
		/// </summary>
		bool fillPending;
		/// <summary>
		/// Unscaled time until which the sector border is drawn thick in the danger colour, set 0.3
		/// s ahead when a tap lands outside the sector or in the danger band.
		/// </summary>
		float rejectedUntil;

		/// Where the active navigation is heading, so the radar keeps showing
		/// that target and can dismiss the drawn path once it is reached.
		bool hasTarget;
		double targetX;
		double targetY;
		float targetSetAt;

		/// <summary>
		/// Marker id that gets a white ring in Draw and a medium-weight label in LayoutLabels; an
		/// id that matches no marker highlights nothing.
		/// </summary>
		public string SelectedId = "";
		
		/// Whether left button presses place a waypoint too, as right button presses always do.
		public Func<bool> PlaceMode;
		/// <summary>
		/// When true, a reset or sector change zooms so the sector fills the shorter screen axis
		/// and centres on the ship, instead of fitting the whole sector.
		/// </summary>
		public bool FillView;
		/// <summary>
		/// A point awaiting confirmation, drawn as a dashed ring with a dot at PendingX, PendingY
		/// in world units.
		/// </summary>
		public bool HasPending;
		public double PendingX;
		public double PendingY;
		/// <summary>
		/// Invoked on every Draw and every LayoutLabels pass; a null delegate or null result draws
		/// no quest rings or names.
		/// </summary>
		public Func<IReadOnlyList<MapQuestSpot>> QuestTargets;
		/// <summary>
		/// True while the pointer is over a point inside the sector; cleared when the pointer
		/// leaves the element. HoverX and HoverY keep the last world point even when it lies
		/// outside.
		/// </summary>
		public bool HasHover { get; private set; }
		public double HoverX { get; private set; }
		public double HoverY { get; private set; }

		/// <summary>
		/// All three events carry or refer to server world coordinates, not screen pixels.
		/// </summary>
		public event Action<double, double> MoveRequested;
		public event Action<double, double> PlaceRequested;
		public event Action<MapMarker> MarkerClicked;


		/// <summary>
		/// The element and its label layer both stretch over the parent. The label layer ignores
		/// picking so labels never swallow pointer events meant for the map, and shapes are painted
		/// through generateVisualContent. GeometryChanged calls Refresh so a delayed first layout
		/// still gets its fill zoom and label positions. A wheel event with negative delta.y zooms
		/// in by ZoomStep around the cursor; zero or positive zooms out.
		/// </summary>
		public SectorMapView(GameSession session, MapStore store)
		{
			this.session = session;
			this.store = store;
			style.position = Position.Absolute;
			style.left = style.top = style.right = style.bottom = 0f;
			
			labelLayer = new VisualElement { pickingMode = PickingMode.Ignore };
			labelLayer.style.position = Position.Absolute;
			labelLayer.style.left = labelLayer.style.top = labelLayer.style.right = labelLayer.style.bottom = 0f;
			Add(labelLayer);

			generateVisualContent += Draw;
			RegisterCallback<PointerDownEvent>(OnPointerDown);
			RegisterCallback<PointerMoveEvent>(OnPointerMove);
			RegisterCallback<PointerUpEvent>(evt => EndPointer(evt.pointerId, evt.localPosition, false, evt));
			RegisterCallback<PointerCancelEvent>(evt => EndPointer(evt.pointerId, evt.localPosition, true, evt));
			RegisterCallback<PointerLeaveEvent>(_ => HasHover = false);
			RegisterCallback<WheelEvent>(evt =>
			{
				ZoomBy(evt.delta.y < 0f ? ZoomStep : 1f / ZoomStep, evt.localMousePosition);
				evt.StopPropagation();
			});
			RegisterCallback<GeometryChangedEvent>(_ => Refresh());
		}


		/// <summary>
		/// Every mapping step needs a sector with positive size and a content rect larger than the
		/// padding; callers bail out when this fails, which covers the frames before the session
		/// has a welcome or the element has been laid out.
		/// </summary>
		bool Ready(out Welcome welcome)
		{
			welcome = session.Welcome;
			Rect r = contentRect;
			return welcome != null && welcome.SectorWidth > 0d && welcome.SectorHeight > 0d
				&& r.width > Padding * 2f && r.height > Padding * 2f;
		}


		/// <summary>
		/// Pixels per world unit. With a 832×632 rect and an 8000×4000 sector, (832−32)/8000 = 0.1
		/// and (632−32)/4000 = 0.15; the smaller, 0.1, fits the whole sector, and zoom 2 gives 0.2.
		/// </summary>
		float Scale(Welcome welcome)
		{
			Rect r = contentRect;
			float fit = Mathf.Min((r.width - Padding * 2f) / (float)welcome.SectorWidth,
				(r.height - Padding * 2f) / (float)welcome.SectorHeight);
			return fit * zoom;
		}


		/// <summary>
		/// The world point at centreX, centreY sits at the middle of the element; other points are
		/// offset by their world distance times scale, with y growing downwards as in server space.
		/// </summary>
		Vector2 ToScreen(double x, double y, float scale)
		{
			Rect r = contentRect;
			return new Vector2(
				r.width * 0.5f + (float)(x - centreX) * scale,
				r.height * 0.5f + (float)(y - centreY) * scale);
		}


		/// Inverse of ToScreen, so a right click lands on the server point the
		/// ship would be flown to rather than on the glyph.
		void ToWorld(Vector2 point, float scale, out double x, out double y)
		{
			Rect r = contentRect;
			x = centreX + (point.x - r.width * 0.5f) / scale;
			y = centreY + (point.y - r.height * 0.5f) / scale;
		}


		/// <summary>
		/// Returns to zoom 1 at the sector middle, then re-arms the fill so FillView still applies
		/// on the next Refresh.
		/// </summary>
		public void ResetView()
		{
			zoom = 1f;
			Welcome welcome = session.Welcome;
			if (welcome != null)
			{
				centreX = welcome.SectorWidth * 0.5d;
				centreY = welcome.SectorHeight * 0.5d;
			}
			fillPending = FillView;
			Refresh();
		}


		/// Runs once the view has a size, which may be a frame after it opens.
		void ApplyFill(Welcome welcome)
		{
			// With the 832×632 rect and 8000×4000 sector above, fitW is 0.1 and fitH 0.15, so zoom
			// becomes 1.5 and the scale 0.15 makes the height fill. The ratio is clamped to 1–8,
			// and the centre moves to the ship if there is one before being clamped.
			fillPending = false;
			Rect r = contentRect;
			float fitW = (r.width - Padding * 2f) / (float)welcome.SectorWidth;
			float fitH = (r.height - Padding * 2f) / (float)welcome.SectorHeight;
			zoom = Mathf.Clamp(Mathf.Max(fitW, fitH) / Mathf.Min(fitW, fitH), MinZoom, MaxZoom);
			if (session.HasSelf)
			{
				centreX = session.Self.X;
				centreY = session.Self.Y;
			}
			ClampCentre(welcome);
		}


		/// <summary>
		/// With an anchor point, the world point under it is found before and after the zoom change
		/// and the centre is shifted by the difference, so the spot under the cursor or pinch
		/// middle stays put. A change that clamping reduces to nothing returns early and skips the
		/// Refresh.
		/// </summary>
		public void ZoomBy(float factor, Vector2? around = null)
		{
			if (!Ready(out Welcome welcome))
			{
				return;
			}
			float next = Mathf.Clamp(zoom * factor, MinZoom, MaxZoom);
			if (Mathf.Approximately(next, zoom))
			{
				return;
			}
			if (around.HasValue)
			{
				ToWorld(around.Value, Scale(welcome), out double wx, out double wy);
				zoom = next;
				ToWorld(around.Value, Scale(welcome), out double wx2, out double wy2);
				centreX -= wx2 - wx;
				centreY -= wy2 - wy;
			}
			else
			{
				zoom = next;
			}
			ClampCentre(welcome);
			Refresh();
		}


		/// <summary>
		/// At minimum zoom the view is pinned to the sector middle, which is why panning is
		/// disabled there. Above it the centre may reach any sector edge, so an edge can sit at the
		/// screen middle but the view never centres outside the sector.
		/// </summary>
		void ClampCentre(Welcome welcome)
		{
			if (zoom <= MinZoom + 0.001f)
			{
				centreX = welcome.SectorWidth * 0.5d;
				centreY = welcome.SectorHeight * 0.5d;
				return;
			}
			centreX = Math.Min(Math.Max(centreX, 0d), welcome.SectorWidth);
			centreY = Math.Min(Math.Max(centreY, 0d), welcome.SectorHeight);
		}


		/// <summary>
		/// The time stamp lets Refresh give the ship 1.5 s to start moving before a stall drops the
		/// target.
		/// </summary>
		public void SetMoveTarget(double x, double y)
		{
			hasTarget = true;
			targetX = x;
			targetY = y;
			targetSetAt = Time.unscaledTime;
			Refresh();
		}


		/// <summary>
		/// No repaint is requested here; the path disappears on the next Refresh or repaint.
		/// </summary>
		public void ClearMoveTarget()
		{
			hasTarget = false;
		}


		/// <summary>
		/// The sector check runs before the fill so a new sector's fill uses its own size, and it
		/// also drops any target from the old sector.
		/// </summary>
		public void Refresh()
		{
			Welcome welcome = session.Welcome;
			if (welcome != null && welcome.SectorId != sectorId)
			{
				sectorId = welcome.SectorId;
				zoom = MinZoom;
				centreX = welcome.SectorWidth * 0.5d;
				centreY = welcome.SectorHeight * 0.5d;
				hasTarget = false;
				fillPending = FillView;
			}
			if (fillPending && Ready(out Welcome fill))
			{
				ApplyFill(fill);
			}
			
			if (hasTarget && session.HasSelf && welcome != null)
			{
				double deltaX = targetX - session.Self.X;
				double deltaY = targetY - session.Self.Y;
				double speed = Math.Sqrt(session.Self.Vx * session.Self.Vx + session.Self.Vy * session.Self.Vy);
				// The arrival radius is never below 24 units: with ArrivalRadius 10, the squared
				// distance is compared with 24² = 576, so a target within 24 units is dropped.
				if ((deltaX * deltaX) + (deltaY * deltaY) < Math.Pow(Math.Max(welcome.ArrivalRadius, 24d), 2d))
				{
					hasTarget = false;
				}
				else if (Time.unscaledTime - targetSetAt > 1.5f && speed < 1d)
				{
					hasTarget = false;
				}
			}
			
			// Labels are laid out before the repaint so groupNames is current when Draw rings
			// group members.
			LayoutLabels();
			MarkDirtyRepaint();
		}


		/// <summary>
		/// Only buttons 0 and 1 are handled; others propagate. Capturing the pointer keeps move and
		/// up events coming when the pointer leaves the element mid-drag.
		/// </summary>
		void OnPointerDown(PointerDownEvent evt)
		{
			if (evt.button > 1)
			{
				return;
			}
			evt.StopPropagation();
			this.CapturePointer(evt.pointerId);
			pointers[evt.pointerId] = evt.localPosition;
			
			// A second finger turns the gesture into a pinch: the spread and zoom are recorded as
			// the baseline, and dropping dragPointer and pausing the hold stop the first finger
			// from clicking, panning or placing.
			if (pointers.Count == 2)
			{
				pinchDistance = PointerSpread(out _);
				pinchZoom = zoom;
				dragPointer = -1;
				holdTimer?.Pause();
				return;
			}
			
			dragPointer = evt.pointerId;
			dragButton = evt.button;
			dragStart = evt.localPosition;
			dragCentreX = centreX;
			dragCentreY = centreY;
			dragged = false;
			holdTimer?.Pause();
			// Only a primary touch schedules a hold; the pointer and position are copied into
			// locals so the callback checks against this press, not a later one.
			if (SelbevanApp.Touch && evt.button == 0)
			{
				int pointer = evt.pointerId;
				Vector2 at = evt.localPosition;
				holdTimer = schedule.Execute(() => Hold(pointer, at)).StartingIn(HoldMs);
			}
		}
		
		
		/// <summary>
		/// Milliseconds a finger must rest before Hold places a waypoint.
		/// </summary>
		const long HoldMs = 550L;
		
		
		/// A finger resting on the map is the touch substitute for the
		/// right click that places a waypoint.
		void Hold(int pointer, Vector2 at)
		{
			// The guards discard a stale timer: the finger was lifted or replaced, it moved past
			// the slop, or a second finger joined. Setting dragged stops the eventual lift from
			// also counting as a click.
			if (dragPointer != pointer || dragged || pointers.Count != 1 || !Ready(out Welcome welcome))
			{
				return;
			}
			dragged = true;
			double x;
			double y;
			ToWorld(at, Scale(welcome), out x, out y);
			if (x >= 0d && y >= 0d && x <= welcome.SectorWidth && y <= welcome.SectorHeight)
			{
				PlaceRequested?.Invoke(x, y);
			}
			else
			{
				rejectedUntil = Time.unscaledTime + 0.3f;
				MarkDirtyRepaint();
			}
		}


		/// <summary>
		/// Hover is updated for every move, pressed or not; the rest only applies to tracked
		/// pointers and needs Ready because it maps through Scale.
		/// </summary>
		void OnPointerMove(PointerMoveEvent evt)
		{
			Vector2 local = evt.localPosition;
			
			bool ready = Ready(out Welcome hoverWelcome);
			if (ready)
			{
				ToWorld(local, Scale(hoverWelcome), out double worldX, out double worldY);
				HasHover = worldX >= 0d && worldY >= 0d
					&& worldX <= hoverWelcome.SectorWidth && worldY <= hoverWelcome.SectorHeight;
				HoverX = worldX;
				HoverY = worldY;
			}
			
			if (!pointers.ContainsKey(evt.pointerId))
			{
				return;
			}
			pointers[evt.pointerId] = local;
			if (!ready)
			{
				return;
			}
			
			// Pinch zoom is the baseline zoom times the spread ratio: starting at 100 px and zoom
			// 2, a 150 px spread asks for 3. Passing next / zoom to ZoomBy lands exactly on that
			// value and anchors it at the finger midpoint.
			if (pointers.Count == 2 && pinchDistance > 0f)
			{
				float spread = PointerSpread(out Vector2 middle);
				float next = Mathf.Clamp(pinchZoom * spread / pinchDistance, MinZoom, MaxZoom);
				ZoomBy(next / zoom, middle);
				return;
			}
			// Only the tracked primary-button pointer pans; a right-button press never pans and
			// ends as a click.
			if (evt.pointerId != dragPointer || dragButton != 0)
			{
				return;
			}
			
			Vector2 delta = local - dragStart;
			if (delta.magnitude > DragSlop)
			{
				dragged = true;
			}
			// Past the slop the press is marked as dragged even at minimum zoom, so releasing it
			// does not click, although the view stays pinned there.
			if (!dragged || zoom <= MinZoom + 0.001f)
			{
				return;
			}
			Welcome welcome = session.Welcome;
			float scale = Scale(welcome);
			// The centre is recomputed from the press origin rather than stepped per event, so
			// errors do not build up; dragging right by 100 px at scale 0.2 moves the centre 500
			// units left.
			centreX = dragCentreX - delta.x / scale;
			centreY = dragCentreY - delta.y / scale;
			ClampCentre(welcome);
			Refresh();
		}


		/// <summary>
		/// Untracked pointers are ignored, which also covers up events for presses on buttons above
		/// 1. Only the drag pointer can produce a click, so after a pinch, when dragPointer is -1,
		/// lifting the remaining finger does nothing.
		/// </summary>
		void EndPointer(int pointerId, Vector2 local, bool cancelled, EventBase evt)
		{
			if (!pointers.Remove(pointerId))
			{
				return;
			}
			evt.StopPropagation();
			if (this.HasPointerCapture(pointerId))
			{
				this.ReleasePointer(pointerId);
			}
			if (pointers.Count < 2)
			{
				pinchDistance = 0f;
			}
			if (pointerId != dragPointer)
			{
				return;
			}
			dragPointer = -1;
			holdTimer?.Pause();
			if (dragged || cancelled)
			{
				return;
			}
			Click(local, dragButton);
		}


		/// <summary>
		/// Uses the first two entries of the pointer dictionary; it is called only when exactly two
		/// pointers are down. Middle is their midpoint in local pixels.
		/// </summary>
		float PointerSpread(out Vector2 middle)
		{
			Vector2 first = default;
			Vector2 second = default;
			int index = 0;
			foreach (Vector2 at in pointers.Values)
			{
				if (index == 0)
				{
					first = at;
				}
				else if (index == 1)
				{
					second = at;
				}
				index++;
			}
			middle = (first + second) / 2f;
			return (first - second).magnitude;
		}


		/// <summary>
		/// Markers are tested first by screen distance, and the first one within MarkerHitRadius in
		/// store order wins, so a tap near a marker never moves the ship. Otherwise the point
		/// becomes a placement or a move.
		/// </summary>
		void Click(Vector2 local, int button)
		{
			if (!Ready(out Welcome welcome))
			{
				return;
			}
			float scale = Scale(welcome);
			
			foreach (MapMarker marker in store.Markers)
			{
				if ((ToScreen(marker.X, marker.Y, scale) - local).magnitude <= MarkerHitRadius)
				{
					MarkerClicked?.Invoke(marker);
					return;
				}
			}
			
			ToWorld(local, scale, out double x, out double y);
			double width = welcome.SectorWidth;
			double height = welcome.SectorHeight;
			bool inside = x >= 0d && y >= 0d && x <= width && y <= height;
			// A right button, or a left button while PlaceMode returns true, places a waypoint; a
			// point outside the sector is rejected with the red border flash.
			if (button == 1 || PlaceMode != null && PlaceMode())
			{
				if (inside)
				{
					PlaceRequested?.Invoke(x, y);
				}
				else
				{
					rejectedUntil = Time.unscaledTime + 0.3f;
				}
				return;
			}
			
			// Depth is the distance to the nearest sector edge. In a 10000×8000 sector, the point
			// (300, 4000) gives min(300, 9700, 4000, 4000) = 300, so with a danger width of 500
			// the move is refused.
			double depth = Math.Min(Math.Min(x, width - x), Math.Min(y, height - y));
			bool danger = welcome.DangerZoneWidth > 0d && depth < welcome.DangerZoneWidth;
			if (!inside || danger)
			{
				rejectedUntil = Time.unscaledTime + 0.3f;
				MarkDirtyRepaint();
				return;
			}
			MoveRequested?.Invoke(x, y);
		}


		/// <summary>
		/// Layers are painted back to front: background, danger band, grid, border, territories,
		/// landmarks, world event, entities, structures, quest rings, markers, pending point,
		/// shared marker and waypoint. The paths and the ship's wedge come last so they sit on top,
		/// and only when the session has a ship.
		/// </summary>
		void Draw(MeshGenerationContext ctx)
		{
			if (!Ready(out Welcome welcome))
			{
				return;
			}
			Painter2D p = ctx.painter2D;
			
			float scale = Scale(welcome);
			double width = welcome.SectorWidth;
			double height = welcome.SectorHeight;
			Vector2 topLeft = ToScreen(0d, 0d, scale);
			Vector2 bottomRight = ToScreen(width, height, scale);
			Quad(p, topLeft.x, topLeft.y, bottomRight.x, bottomRight.y, new Color(1f, 1f, 1f, 0.035f));
			
			// The band is four non-overlapping quads: full-width strips at top and bottom, then
			// left and right strips between them. It is skipped when twice its width reaches the
			// shorter side, since no safe area would remain.
			double danger = welcome.DangerZoneWidth;
			if (danger > 0d && danger * 2d < Math.Min(width, height))
			{
				Vector2 safeMin = ToScreen(danger, danger, scale);
				Vector2 safeMax = ToScreen(width - danger, height - danger, scale);
				Color edge = new Color(Theme.Danger.r, Theme.Danger.g, Theme.Danger.b, 0.1f);
				Quad(p, topLeft.x, topLeft.y, bottomRight.x, safeMin.y, edge);
				Quad(p, topLeft.x, safeMax.y, bottomRight.x, bottomRight.y, edge);
				Quad(p, topLeft.x, safeMin.y, safeMin.x, safeMax.y, edge);
				Quad(p, safeMax.x, safeMin.y, bottomRight.x, safeMax.y, edge);
			}
			
			p.strokeColor = new Color(1f, 1f, 1f, 0.05f);
			p.lineWidth = 1f;
			// Lines start one step in and stop before the far edge because the border stroke
			// covers the sector edges.
			for (double x = GridStep; x < width; x += GridStep)
			{
				float sx = ToScreen(x, 0d, scale).x;
				Line(p, new Vector2(sx, topLeft.y), new Vector2(sx, bottomRight.y));
			}
			for (double y = GridStep; y < height; y += GridStep)
			{
				float sy = ToScreen(0d, y, scale).y;
				Line(p, new Vector2(topLeft.x, sy), new Vector2(bottomRight.x, sy));
			}
			
			bool denied = Time.unscaledTime < rejectedUntil;
			p.strokeColor = denied ? Theme.Danger : new Color(1f, 1f, 1f, 0.18f);
			p.lineWidth = denied ? 2f : 1f;
			p.BeginPath();
			p.MoveTo(topLeft);
			p.LineTo(new Vector2(bottomRight.x, topLeft.y));
			p.LineTo(bottomRight);
			p.LineTo(new Vector2(topLeft.x, bottomRight.y));
			p.ClosePath();
			p.Stroke();
			
			// A controlled territory takes its crest colour when the text parses as an HTML
			// colour, otherwise the info colour, and gets a slightly stronger fill. The radius is
			// kept at least 6 px so small territories stay visible when zoomed out.
			foreach (TerritoryInfo territory in welcome.Territories)
			{
				TerritoryControl control = store.ControlOf(territory.Id);
				Color tint = Theme.Info;
				if (control != null && !string.IsNullOrEmpty(control.CrestColor)
					&& ColorUtility.TryParseHtmlString(control.CrestColor, out Color crest))
				{
					tint = crest;
				}
				Vector2 at = ToScreen(territory.X, territory.Y, scale);
				float screenRadius = Mathf.Max(6f, (float)territory.Radius * scale);
				Circle(p, at, screenRadius, new Color(tint.r, tint.g, tint.b, control != null ? 0.07f : 0.03f),
					true);
				DashedRing(p, at, screenRadius, new Color(tint.r, tint.g, tint.b, 0.45f));
			}
			
			foreach (Landmark landmark in session.Landmarks)
			{
				Vector2 at = ToScreen(landmark.X, landmark.Y, scale);
				if (landmark.ProtectionRadius > 0d)
				{
					Circle(p, at, (float)landmark.ProtectionRadius * scale,
						new Color(1f, 1f, 1f, 0.14f), false);
				}
				switch (landmark.Kind)
				{
					case LandmarkKind.Station:
					{
						DrawGlyph(p, Glyph.Station, at);
						// One dot per demanded resource, stepping 8 px left from (−11, −11); an id
						// with no resource info leaves its slot empty rather than shifting the
						// others.
						for (int shown = 0; shown < landmark.DemandResourceIds.Count; shown++)
						{
							ResourceInfo resource = session.Resource(landmark.DemandResourceIds[shown]);
							if (resource != null)
							{
								Circle(p, at + new Vector2(-11f - shown * 8f, -11f), 2.5f,
									Theme.Token(resource.ColorToken), true);
							}
						}
						break;
					}
					case LandmarkKind.Portal:
						DrawGlyph(p, Glyph.Portal, at);
						break;
					case LandmarkKind.Deposit:
						Circle(p, at, Mathf.Max(4f, (float)landmark.Radius * scale),
							new Color(Theme.EntityResource.r, Theme.EntityResource.g, Theme.EntityResource.b, 0.28f), false);
						if (!string.IsNullOrEmpty(landmark.NameKey))
						{
							Diamond(p, at, 4f, Theme.ValueCargo, true);
						}
						break;
					case LandmarkKind.DangerZone:
					{
						float r = Mathf.Max(5f, (float)landmark.Radius * scale);
						Circle(p, at, r, new Color(Theme.Danger.r, Theme.Danger.g, Theme.Danger.b, 0.06f), true);
						Circle(p, at, r, new Color(Theme.Danger.r, Theme.Danger.g, Theme.Danger.b, 0.38f), false);
						break;
					}
					case LandmarkKind.PointOfInterest:
						Diamond(p, at, 4f, Theme.TextSecondary, false);
						break;
				}
			}
			
			WorldEventState worldEvent = session.WorldEvent;
			if (worldEvent != null && worldEvent.Active && worldEvent.Landmark != null)
			{
				Circle(p, ToScreen(worldEvent.Landmark.X, worldEvent.Landmark.Y, scale),
					Mathf.Max(7f, (float)worldEvent.Landmark.Radius * scale), Theme.Warning, false, 1.5f);
			}
			
			// The own ship is skipped here because its wedge is drawn last. Destroyed NPCs and
			// ships, with hull at or below zero, are not shown.
			foreach (EntityState entity in session.Frame)
			{
				if (entity.Id == session.SelfId)
				{
					continue;
				}
				Vector2 at = ToScreen(entity.X, entity.Y, scale);
				switch (entity.Kind)
				{
					case EntityKind.Npc:
						if (entity.Hull <= 0)
						{
							break;
						}
						// Rank 2 is a large red dot with an outer ring, rank 1 a mid-size warning
						// dot, and any other rank a small red dot.
						Circle(p, at, entity.NpcRank == 2u ? 5.5f : (entity.NpcRank == 1u ? 4f : 2.2f),
							entity.NpcRank == 1u ? Theme.Warning : Theme.Danger, true);
						if (entity.NpcRank == 2u)
						{
							Circle(p, at, 8.5f, Theme.Danger, false);
						}
						break;
					case EntityKind.Ship:
					{
						if (entity.Hull <= 0)
						{
							break;
						}
						// A ship with a known faction gets its faction shape; one with no identity
						// or an unknown faction gets a plain grey dot. Group members also get a
						// green ring.
						session.Identities.TryGetValue(entity.Id, out PlayerIdentity identity);
						FactionInfo faction = identity != null ? session.Faction(identity.FactionId) : null;
						if (faction != null)
						{
							FactionMark(p, at, faction.ColorToken, 5f);
						}
						else
						{
							Circle(p, at, 2.6f, Theme.TextSecondary, true);
						}
						if (identity != null && groupNames.Contains(identity.Name))
						{
							Circle(p, at, 8.5f, Theme.Success, false, 1.5f);
						}
						break;
					}
					case EntityKind.Resource:
						Diamond(p, at, 2.6f, Theme.ValueCargo, true);
						break;
					case EntityKind.Money:
						Circle(p, at, 1.8f, Theme.ValueCredits, true);
						break;
					case EntityKind.Lootbox:
						Circle(p, at, 3f, Theme.FxHit, true);
						break;
					case EntityKind.Drone:
						Circle(p, at, 1.4f, Theme.TextMuted, true);
						break;
				}
			}
			
			foreach (StructureMarker structure in store.Structures)
			{
				DrawGlyph(p, Glyph.Structure, ToScreen(structure.X, structure.Y, scale));
			}
			IReadOnlyList<MapQuestSpot> spots = QuestTargets?.Invoke();
			if (spots != null)
			{
				foreach (MapQuestSpot spot in spots)
				{
					Vector2 at = ToScreen(spot.X, spot.Y, scale);
					Circle(p, at, 12f, new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b,
						spot.Tracked ? 0.9f : 0.4f), false, spot.Tracked ? 2f : 1f);
				}
			}
			foreach (MapMarker marker in store.Markers)
			{
				Vector2 at = ToScreen(marker.X, marker.Y, scale);
				DrawGlyph(p, Glyph.Marker, at);
				if (marker.Id == SelectedId)
				{
					Circle(p, at, 10f, Color.white, false, 1.5f);
				}
			}
			
			if (HasPending)
			{
				Vector2 at = ToScreen(PendingX, PendingY, scale);
				DashedCircle(p, at, 8f, Color.white, 1.5f);
				Circle(p, at, 2f, Color.white, true);
			}
			
			MapMarker shared = store.Shared;
			if (shared != null)
			{
				DrawGlyph(p, Glyph.Shared, ToScreen(shared.X, shared.Y, scale));
			}
			MapStore.WaypointTarget waypoint = store.Waypoint;
			if (waypoint != null)
			{
				DrawGlyph(p, Glyph.Waypoint, ToScreen(waypoint.X, waypoint.Y, scale));
			}
			
			if (!session.HasSelf)
			{
				return;
			}
			// The waypoint line and the navigation path both start from the ship's screen
			// position, so they are drawn only when a ship exists.
			Vector2 self = ToScreen(session.Self.X, session.Self.Y, scale);
			if (waypoint != null)
			{
				DashedLine(p, self, ToScreen(waypoint.X, waypoint.Y, scale),
					new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b, 0.5f));
			}
			if (hasTarget)
			{
				Vector2 target = ToScreen(targetX, targetY, scale);
				DashedLine(p, self, target, new Color(1f, 1f, 1f, 0.45f));
				Circle(p, target, 3f, Color.white, true);
			}
			// Rotation is in radians, as Mathf.Cos and Mathf.Sin expect, with zero pointing right
			// and angles running clockwise because screen y grows downwards.
			Wedge(p, self, (float)session.Self.Rotation, 9f, Color.white);
		}



		/// <summary>
		/// Resetting usedLabels makes each Place call reuse the pool in order; the pass runs even
		/// when Ready fails, so all labels are hidden then.
		/// </summary>
		void LayoutLabels()
		{
			usedLabels = 0;
			if (Ready(out Welcome welcome))
			{
				float scale = Scale(welcome);
				double width = welcome.SectorWidth;
				double height = welcome.SectorHeight;
				Vector2 topLeft = ToScreen(0d, 0d, scale);
				
				// Column letters run from A and stop at Z, so a sector wider than 26 cells leaves
				// the later columns unlettered.
				for (int column = 0; column * GridStep < width && column < 26; column++)
				{
					Place(((char)('A' + column)).ToString(),
						new Vector2(ToScreen(column * GridStep, 0d, scale).x + 5f, topLeft.y + 3f),
						Theme.TextMuted, 10, Anchor.TopLeft);
				}
				// Row r sits at r × GridStep and is labelled r + 1. The first row's "1" is placed
				// separately, Padding pixels lower, so it clears the "A" in the top-left corner;
				// it only appears when there is more than one row.
				for (int row = 1; row * GridStep < height; row++)
				{
					Place((row + 1).ToString(),
						new Vector2(topLeft.x + 5f, ToScreen(0d, row * GridStep, scale).y + 3f),
						Theme.TextMuted, 10, Anchor.TopLeft);
				}
				if (GridStep < height)
				{
					Place("1", new Vector2(topLeft.x + 5f, topLeft.y + Padding), Theme.TextMuted, 10,
						Anchor.TopLeft);
				}
				// The label joins the localised name and the clan tag in brackets, with a
				// separator only when both exist; a territory with neither gets an empty text,
				// which Place skips.
				foreach (TerritoryInfo territory in welcome.Territories)
				{
					string text = string.IsNullOrEmpty(territory.NameKey)
						? ""
						: I18n.Def("sectors", territory.NameKey);
					TerritoryControl control = store.ControlOf(territory.Id);
					if (control != null && !string.IsNullOrEmpty(control.ClanTag))
					{
						text += (text.Length > 0 ? "  ·  " : "") + "[" + control.ClanTag + "]";
					}
					float screenRadius = Mathf.Max(6f, (float)territory.Radius * scale);
					Place(text, ToScreen(territory.X, territory.Y, scale) + new Vector2(0f, -screenRadius - 2f),
						new Color(Theme.Info.r, Theme.Info.g, Theme.Info.b, 0.9f), 11, Anchor.Above);
				}
				
				StationPrices();
				foreach (Landmark landmark in session.Landmarks)
				{
					Vector2 at = ToScreen(landmark.X, landmark.Y, scale);
					string text = string.IsNullOrEmpty(landmark.NameKey) ? "" : I18n.Def("sectors", landmark.NameKey);
					switch (landmark.Kind)
					{
						case LandmarkKind.Station:
						{
							// The station label shows the average price percent rounded to a whole
							// number, and only when at least one entry was summed for that
							// station.
							if (priceSums.TryGetValue(landmark.Id, out (double sum, int count) prices) && prices.count > 0)
							{
								text += "  ·  " + I18n.T("sectorMap.stationPrice",
									("percent", Math.Round(prices.sum / prices.count)));
							}
							Place(text, at + new Vector2(0f, 11f), Theme.TextPrimary, 12, Anchor.Below, medium: true);
							break;
						}
						case LandmarkKind.Portal:
							if (!string.IsNullOrEmpty(landmark.DestinationSectorId))
							{
								text += " → " + store.SectorName(landmark.DestinationSectorId);
							}
							Place(text, at + new Vector2(0f, 11f), Theme.ValuePremium, 11, Anchor.Below);
							break;
						case LandmarkKind.Deposit:
							if (text.Length > 0)
							{
								Place(text, at + new Vector2(0f, 8f), Theme.TextSecondary, 11, Anchor.Below);
							}
							break;
						case LandmarkKind.DangerZone:
							if (text.Length > 0)
							{
								Place(text, at, new Color(Theme.Danger.r, Theme.Danger.g, Theme.Danger.b, 0.85f),
									11, Anchor.Centre);
							}
							break;
						case LandmarkKind.PointOfInterest:
							if (text.Length > 0)
							{
								Place(text, at + new Vector2(0f, 8f), Theme.TextMuted, 11, Anchor.Below);
							}
							break;
					}
				}
				
				WorldEventState worldEvent = session.WorldEvent;
				if (worldEvent != null && worldEvent.Active && worldEvent.Landmark != null)
				{
					Place(I18n.Def("events", worldEvent.NameKey),
						ToScreen(worldEvent.Landmark.X, worldEvent.Landmark.Y, scale) + new Vector2(0f, -10f),
						Theme.Warning, 11, Anchor.Above, medium: true);
				}
				
				// The set excludes the player's own display name and is empty outside a group;
				// Draw reads it for the group rings.
				groupNames.Clear();
				GroupState group = session.Group;
				if (group != null && group.InGroup)
				{
					foreach (GroupMemberInfo member in group.Members)
					{
						if (session.Account == null || member.DisplayName != session.Account.display_name)
						{
							groupNames.Add(member.DisplayName);
						}
					}
				}
				if (groupNames.Count > 0)
				{
					foreach (EntityState entity in session.Frame)
					{
						if (entity.Kind == EntityKind.Ship && entity.Id != session.SelfId && entity.Hull > 0
							&& session.Identities.TryGetValue(entity.Id, out PlayerIdentity identity)
							&& groupNames.Contains(identity.Name))
						{
							Place(identity.Name, ToScreen(entity.X, entity.Y, scale) + new Vector2(0f, -11f),
								Theme.Success, 11, Anchor.Above, medium: true);
						}
					}
				}
				
				// Structure names appear only from zoom 2 upwards, keeping the overview readable.
				if (zoom >= 2f)
				{
					foreach (StructureMarker structure in store.Structures)
					{
						Place(structure.Name, ToScreen(structure.X, structure.Y, scale) + new Vector2(0f, 8f),
							Theme.TextSecondary, 10, Anchor.Below);
					}
				}
				
				IReadOnlyList<MapQuestSpot> spots = QuestTargets?.Invoke();
				if (spots != null)
				{
					foreach (MapQuestSpot spot in spots)
					{
						Place(spot.Name, ToScreen(spot.X, spot.Y, scale) + new Vector2(0f, -15f),
							Theme.Accent, 11, Anchor.Above, medium: spot.Tracked);
					}
				}
				// The waypoint label is the straight-line distance from the ship in world units,
				// rounded to a whole number and placed to the right of the glyph.
				MapStore.WaypointTarget waypoint = store.Waypoint;
				if (waypoint != null && session.HasSelf)
				{
					double deltaX = waypoint.X - session.Self.X;
					double deltaY = waypoint.Y - session.Self.Y;
					Place(Math.Round(Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY))).ToString("0"),
						ToScreen(waypoint.X, waypoint.Y, scale) + new Vector2(14f, 0f), Theme.Accent, 11, Anchor.Right,
						medium: true);
				}
				foreach (MapMarker marker in store.Markers)
				{
					Place(marker.Name, ToScreen(marker.X, marker.Y, scale) + new Vector2(0f, -9f),
						Theme.TextPrimary, 11, Anchor.Above, medium: marker.Id == SelectedId);
				}
				MapMarker shared = store.Shared;
				if (shared != null)
				{
					Place(store.SharedSender + ": " + shared.Name,
						ToScreen(shared.X, shared.Y, scale) + new Vector2(0f, -11f), Theme.Success, 11,
						Anchor.Above, medium: true);
				}
				
				if (hasTarget && session.HasSelf)
				{
					double deltaX = targetX - session.Self.X;
					double deltaY = targetY - session.Self.Y;
					Place(Math.Round(Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY))).ToString("0"),
						ToScreen(targetX, targetY, scale) + new Vector2(8f, 0f), Theme.TextSecondary, 11, Anchor.Right);
				}
			}
			// Pool entries beyond this pass are hidden, not destroyed, so later layouts can reuse
			// them.
			for (int hide = usedLabels; hide < labels.Count; hide++)
			{
				labels[hide].style.display = DisplayStyle.None;
			}
		}


		/// Sums each station's prices as a percent of the base sell price, so a
		/// station label can show the average.
		void StationPrices()
		{
			// Sums are rebuilt on each layout. A market whose sector id is set and differs from
			// the current sector is ignored, and resources with no positive base sell price are
			// skipped to avoid dividing by zero.
			priceSums.Clear();
			StationMarketState market = session.Market;
			if (market == null || session.Catalogue == null)
			{
				return;
			}
			if (!string.IsNullOrEmpty(market.SectorId) && session.Welcome != null
				&& market.SectorId != session.Welcome.SectorId)
			{
				return;
			}
			foreach (StationMarketEntry entry in market.Entries)
			{
				ResourceInfo info = session.Resource(entry.ResourceId);
				if (info == null || info.SellPricePerUnit <= 0L)
				{
					continue;
				}
				// A missing station id reads as (0, 0). For example, entries at 120 and 80 against
				// a base of 100 give 120 and 80, so the sum is 200 over 2 and the label shows 100.
				priceSums.TryGetValue(entry.StationId, out (double sum, int count) current);
				priceSums[entry.StationId] = (
					current.sum + (entry.PricePerUnit * 100d / info.SellPricePerUnit),
					current.count + 1);
			}
		}


		/// <summary>
		/// How a label sits relative to its anchor point: Above centres horizontally with the
		/// bottom at the point, Below hangs under it, Centre centres it on both axes, Right starts
		/// at the point and centres vertically, and TopLeft puts the label's top-left corner at the
		/// point.
		/// </summary>
		enum Anchor
		{
			Above, Below, Centre, Right,
			TopLeft
		}


		/// <summary>
		/// Empty text and points more than 60 px left or right or 30 px above or below the element
		/// are skipped and use no pool slot. Translate percentages are taken from the label's own
		/// size, so anchoring works without measuring text, and the text is reassigned only when it
		/// changed.
		/// </summary>
		void Place(string text, Vector2 at, Color color, int size, Anchor anchor, bool medium = false)
		{
			Rect r = contentRect;
			if (string.IsNullOrEmpty(text) || at.x < -60f || at.y < -30f || at.x > r.width + 60f
				|| at.y > r.height + 30f)
			{
				return;
			}
			Label label;
			if (usedLabels < labels.Count)
			{
				label = labels[usedLabels];
			}
			else
			{
				label = new Label { pickingMode = PickingMode.Ignore };
				label.enableRichText = false;
				label.style.position = Position.Absolute;
				label.style.whiteSpace = WhiteSpace.NoWrap;
				label.AddToClassList("shadow");
				labelLayer.Add(label);
				labels.Add(label);
			}
			usedLabels++;
			if (label.text != text)
			{
				label.text = text;
			}
			
			label.style.display = DisplayStyle.Flex;
			label.style.left = at.x;
			label.style.top = at.y;
			label.style.color = color;
			label.style.fontSize = size;
			label.EnableInClassList("t-medium", medium);
			label.style.translate = anchor switch
			{
				Anchor.Above => new Translate(Length.Percent(-50f), Length.Percent(-100f)),
				Anchor.Below => new Translate(Length.Percent(-50f), 0f),
				Anchor.Centre => new Translate(Length.Percent(-50f), Length.Percent(-50f)),
				Anchor.Right => new Translate(0f, Length.Percent(-50f)),
				_ => new Translate(0f, 0f),
			};
		}


		public static void DrawGlyph(Painter2D p, Glyph glyph, Vector2 at)
		{
			switch (glyph)
			{
				case Glyph.Self:
					Wedge(p, at, 0f, 7f, Color.white);
					break;
				case Glyph.Group:
					Circle(p, at, 2.6f, Theme.TextSecondary, true);
					Circle(p, at, 6.5f, Theme.Success, false, 1.5f);
					break;
				case Glyph.Player:
					Circle(p, at, 3f, Theme.TextSecondary, true);
					break;
				case Glyph.Hostile:
					Circle(p, at, 3f, Theme.Danger, true);
					break;
				case Glyph.Station:
					Circle(p, at, 6.5f, Theme.EntityPlatform, false, 1.5f);
					Circle(p, at, 3f, Theme.EntityPlatform, false, 1.5f);
					break;
				case Glyph.Protection:
					Circle(p, at, 6.5f, new Color(1f, 1f, 1f, 0.3f), false);
					break;
				case Glyph.Portal:
					DashedCircle(p, at, 6f, Theme.ValuePremium, 1.5f);
					Circle(p, at, 1.5f, Theme.ValuePremium, true);
					break;
				case Glyph.Deposit:
					Circle(p, at, 6.5f, new Color(Theme.EntityResource.r, Theme.EntityResource.g,
						Theme.EntityResource.b, 0.5f), false);
					Diamond(p, at, 3f, Theme.ValueCargo, true);
					break;
				case Glyph.NpcZone:
					Circle(p, at, 6.5f, new Color(Theme.Danger.r, Theme.Danger.g, Theme.Danger.b, 0.12f), true);
					Circle(p, at, 6.5f, new Color(Theme.Danger.r, Theme.Danger.g, Theme.Danger.b, 0.5f), false);
					break;
				case Glyph.Hazard:
					Quad(p, at.x - 7f, at.y - 4f, at.x + 7f, at.y + 4f, new Color(Theme.Danger.r, Theme.Danger.g, Theme.Danger.b, 0.3f));
					break;
				case Glyph.Marker:
					Circle(p, at, 5f, Theme.ValuePremium, true);
					Circle(p, at, 5f, Theme.TextInverse, false);
					break;
				case Glyph.Shared:
					Circle(p, at, 5f, Theme.Success, true);
					Circle(p, at, 5f, Theme.TextInverse, false);
					Circle(p, at, 8.5f, new Color(Theme.Success.r, Theme.Success.g, Theme.Success.b, 0.5f), false);
					break;
				case Glyph.Quest:
					Circle(p, at, 7f, Theme.Accent, false, 2f);
					break;
				case Glyph.Waypoint:
					Circle(p, at, 8f, Theme.Accent, false, 2f);
					p.strokeColor = Theme.Accent;
					p.lineWidth = 2f;
					Line(p, at + new Vector2(-12f, 0f), at + new Vector2(-4f, 0f));
					Line(p, at + new Vector2(4f, 0f), at + new Vector2(12f, 0f));
					Line(p, at + new Vector2(0f, -12f), at + new Vector2(0f, -4f));
					Line(p, at + new Vector2(0f, 4f), at + new Vector2(0f, 12f));
					break;
				case Glyph.Structure:
					Quad(p, at.x - 3.5f, at.y - 3.5f, at.x + 3.5f, at.y + 3.5f, Theme.EntityPlatform);
					break;
				case Glyph.Territory:
					DashedRing(p, at, 7f, new Color(Theme.Info.r, Theme.Info.g, Theme.Info.b, 0.7f));
					break;
			}
		}


		/// <summary>
		/// A full 0–360° arc; filled circles ignore width, and strokes default to 1 px.
		/// </summary>
		static void Circle(Painter2D p, Vector2 at, float radius, Color color, bool filled, float width = 1f)
		{
			p.BeginPath();
			p.Arc(at, radius, Angle.Degrees(0f), Angle.Degrees(360f));
			
			if (filled)
			{
				p.fillColor = color;
				p.Fill();
			}
			else
			{
				p.strokeColor = color;
				p.lineWidth = width;
				p.Stroke();
			}
		}


		/// <summary>
		/// Eight dashes, each covering 26° of its 45° slot.
		/// </summary>
		static void DashedCircle(Painter2D p, Vector2 at, float radius, Color color, float width)
		{
			p.strokeColor = color;
			p.lineWidth = width;
			for (int dash = 0; dash < 8; dash++)
			{
				p.BeginPath();
				p.Arc(at, radius, Angle.Degrees(dash * 45f), Angle.Degrees(dash * 45f + 26f));
				p.Stroke();
			}
		}


		/// The dash count grows with the radius, so the dashes read at any zoom
		/// instead of stretching into a full ring.
		static void DashedRing(Painter2D p, Vector2 at, float radius, Color color)
		{
			// A 100 px radius gives round(35) = 35 dashes, each covering 55% of a 10.29° slot. A
			// 10 px radius gives 4, which is raised to the minimum of 8, and very large rings stop
			// at 72.
			int dashes = Mathf.Clamp(Mathf.RoundToInt(radius * 0.35f), 8, 72);
			float gap = 360f / dashes;
			p.strokeColor = color;
			p.lineWidth = 1f;
			for (int dash = 0; dash < dashes; dash++)
			{
				p.BeginPath();
				p.Arc(at, radius, Angle.Degrees(dash * gap), Angle.Degrees(dash * gap + gap * 0.55f));
				p.Stroke();
			}
		}


		static void Diamond(Painter2D p, Vector2 at, float r, Color color, bool filled)
		{
			p.BeginPath();
			p.MoveTo(at + new Vector2(0, -r));
			p.LineTo(at + new Vector2(r, 0));
			p.LineTo(at + new Vector2(0, r));
			p.LineTo(at + new Vector2(-r, 0));
			p.ClosePath();
			if (filled)
			{
				p.fillColor = color;
				p.Fill();
			}
			else
			{
				p.strokeColor = color;
				p.lineWidth = 1.5f;
				p.Stroke();
			}
		}


		static void Quad(Painter2D p, float x0, float y0, float x1, float y1, Color color)
		{
			p.fillColor = color;
			p.BeginPath();
			p.MoveTo(new Vector2(x0, y0));
			p.LineTo(new Vector2(x1, y0));
			p.LineTo(new Vector2(x1, y1));
			p.LineTo(new Vector2(x0, y1));
			p.ClosePath();
			p.Fill();
		}


		static void Line(Painter2D p, Vector2 from, Vector2 to)
		{
			p.BeginPath();
			p.MoveTo(from);
			p.LineTo(to);
			p.Stroke();
		}


		/// <summary>
		/// Lines shorter than 1 px draw nothing. Dash and gap are each max(5, length / 200): a 300
		/// px line gives 5 px dashes, about 30 in all, and a 2000 px line gives 10 px dashes, about
		/// 100. The last dash is cut at the end point.
		/// </summary>
		static void DashedLine(Painter2D p, Vector2 from, Vector2 to, Color color)
		{
			float length = (to - from).magnitude;
			if (length < 1f)
			{
				return;
			}
			Vector2 direction = (to - from) / length;
			p.strokeColor = color;
			p.lineWidth = 1f;
			float step = Mathf.Max(5f, length / 200f);
			for (float at = 0f; at < length; at += step * 2f)
			{
				Line(p, from + direction * at, from + direction * Mathf.Min(length, at + step));
			}
		}


		/// A triangle with its nose along the rotation; the side vector is the
		/// perpendicular -d.Y, d.X in screen space (y grows downwards).
		static void Wedge(Painter2D p, Vector2 at, float rotation, float size, Color color)
		{
			// The nose is size ahead of the centre; the two rear corners are 0.6 × size behind and
			// 0.62 × size to either side.
			Vector2 ahead = new Vector2(Mathf.Cos(rotation), Mathf.Sin(rotation));
			Vector2 side = new Vector2(-ahead.y, ahead.x);
			p.fillColor = color;
			p.BeginPath();
			p.MoveTo(at + ahead * size);
			p.LineTo(at - ahead * size * 0.6f + side * size * 0.62f);
			p.LineTo(at - ahead * size * 0.6f - side * size * 0.62f);
			p.ClosePath();
			p.Fill();
		}


		/// Ember's triangle, tide's hexagon, lumen's diamond; any other faction
		/// gets a plain dot.
		static void FactionMark(Painter2D p, Vector2 at, string colorToken, float radius)
		{
			Color color = Theme.Token(colorToken);
			// Shapes are written in a ±10 unit box scaled by radius / 10, so a radius of 5 gives a
			// unit of 0.5; the fallback dot uses 0.55 × radius.
			float unit = radius / 10f;
			p.fillColor = color;
			p.BeginPath();
			switch (colorToken)
			{
				case "--faction-ember":
					p.MoveTo(at + new Vector2(0f, -10f) * unit);
					p.LineTo(at + new Vector2(9.5f, 8f) * unit);
					p.LineTo(at + new Vector2(-9.5f, 8f) * unit);
					break;
				case "--faction-tide":
					p.MoveTo(at + new Vector2(0f, -10f) * unit);
					p.LineTo(at + new Vector2(8.5f, -5f) * unit);
					p.LineTo(at + new Vector2(8.5f, 5f) * unit);
					p.LineTo(at + new Vector2(0f, 10f) * unit);
					p.LineTo(at + new Vector2(-8.5f, 5f) * unit);
					p.LineTo(at + new Vector2(-8.5f, -5f) * unit);
					break;
				case "--faction-lumen":
					p.MoveTo(at + new Vector2(0f, -10f) * unit);
					p.LineTo(at + new Vector2(10f, 0f) * unit);
					p.LineTo(at + new Vector2(0f, 10f) * unit);
					p.LineTo(at + new Vector2(-10f, 0f) * unit);
					break;
				default:
					p.Arc(at, radius * 0.55f, Angle.Degrees(0f), Angle.Degrees(360f));
					break;
			}
			p.ClosePath();
			p.Fill();
		}
	}
}
