/*
 * Turns pointer, touch and wheel input into view changes, selection changes and points or picks
 * for the editor's active tool, and draws the drawing with its grid, grips, snap markers and tool
 * previews. UpdateCursor is the central step: each press, move and wheel event stores the screen
 * position and calls it to derive the raw world point, the snapped or constrained cursor, the
 * hovered entity and the hovered grip. The pointer handlers then act on that result and record the
 * gesture in _drag. Render reads _drag and the cursor state, so those fields must be current
 * before InvalidateVisual runs. Touch input follows its own path through TouchDown, TouchMove and
 * TouchUp, which tracks each finger by pointer id.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using VectorSlate.App.Render;
using VectorSlate.App.Tools;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;
using VectorSlate.Core.Ops;

namespace VectorSlate.App.Views;

/// <summary>Der CAD-Arbeitsbereich: Zeichnung, Fangpunkte, Auswahl und Rasteranzeige.</summary>
public sealed class CadCanvas : Control
{
    /// <summary>
    /// Editor that owns the document, selection, cursor and active tool; the canvas reads and
    /// writes its state directly.
    /// </summary>
    private readonly Editor _ed;
    /// <summary>
    /// World point shown at the middle of the control; pans and zooms change only this and _scale.
    /// </summary>
    private V2 _center;
    private double _scale = 3;   // Gerätepixel je Einheit
    private Point? _screen;            // Zeigerposition (Gerätepixel)
    /// <summary>
    /// World point under the pointer before any snap, grid, ortho or polar adjustment; hit tests
    /// and picks use this, not the cursor.
    /// </summary>
    private V2 _raw;
    /// <summary>
    /// Object snap found by the last UpdateCursor, or null; while it is set it overrides grid,
    /// ortho and polar.
    /// </summary>
    private SnapPoint? _snap;
    private string? _polarText;
    /// <summary>
    /// Start and end of the dashed polar tracking guide in world units; set only when a polar angle
    /// has taken effect.
    /// </summary>
    private (V2 from, V2 through)? _polarLine;
    public bool GridOn { get; set; } = true;
    public bool SnapOn { get; set; }
    public bool OrthoOn { get; set; }
    public bool PolarOn { get; set; } = true;
    public bool OsnapOn { get; set; } = true;
    public bool ShowLineweights { get; set; } = true;
    public SnapModes SnapModes { get; set; } = SnapModes.Default;
    public double PolarStep { get; set; } = 15;
    public bool TouchMode { get; set; }
    /// <summary>Berührungsmodus für Auswahl: Bereich aufziehen wählt ein.</summary>
    public bool TouchWindowSelect { get; set; }
    /// <summary>
    /// Touch points and touch grip drags act this many pixels above the finger so the finger does
    /// not hide the target.
    /// </summary>
    private const double TouchOffset = 84;
    /// <summary>
    /// Entity under the pointer, used for the hover colour and as the pick target; cleared while a
    /// point is expected.
    /// </summary>
    private Entity? _hover;
    /// <summary>
    /// Selected entity and grip index under the pointer; only computed when no tool is active.
    /// </summary>
    private (Entity e, int i)? _hoverGrip;
    private enum DragKind { None, Pan, Window, ZoomWindow, Grip, TouchPoint, TouchPan, Pinch }
    private DragKind _drag;
    private Point _dragStart, _dragNow;
    private V2 _panCenter;
    /// <summary>
    /// World position of the dragged grip at drag start; ortho and polar measure from here during a
    /// grip drag.
    /// </summary>
    private V2? _gripBase;
    private Entity? _gripEntity;
    /// <summary>
    /// Clone of the dragged entity with the grip moved to the cursor; it is only drawn, and the
    /// real entity changes once on release.
    /// </summary>
    private Entity? _gripPreview;
    private int _gripIndex;
    private bool _zoomWindowArmed;
    /// <summary>
    /// Entity and time of the last touch tap on an entity, used to recognise a double tap.
    /// </summary>
    private Entity? _lastTap;
    private DateTime _lastTapTime;
    /// <summary>
    /// Last known position per active touch pointer id; its count decides between single-finger
    /// gestures and pinch.
    /// </summary>
    private readonly Dictionary<long, Point> _touches = [];
    /// <summary>
    /// Finger distance, midpoint, scale and world point under the midpoint, captured when the
    /// second finger lands and used as the reference for the whole pinch.
    /// </summary>
    private double _pinchDist;
    private Point _pinchMid;
    private double _pinchScale;
    private V2 _pinchWorld;
    /// <summary>
    /// Set once a single finger has travelled more than 8 px from where it landed; until then a
    /// lift counts as a tap.
    /// </summary>
    private bool _touchMoved;

    /// <summary>
    /// Raised whenever centre or scale change, including pans, pinches and resizes, so listeners
    /// can refresh view-dependent displays.
    /// </summary>
    public event Action? ViewChanged;
    public event Action? CursorMoved;
    public event Action<Point>? MenuRequested;
    public event Action<Entity>? EntityDoubleClicked;

    public CadCanvas(Editor ed)
    {
        // Focusable lets the canvas take keyboard focus on press; clipping keeps the crosshair and
        // loupe inside the control.
        _ed = ed;
        Focusable = true;
        ClipToBounds = true;
        // Any document or tool change repaints; a tool change also refreshes the cursor so
        // snapping and hover match the new input kind.
        _ed.Changed += () => InvalidateVisual();
        _ed.ToolChanged += () => { UpdateCursor(); InvalidateVisual(); };
    }

    /// <summary>Anzeigemaßstab je Einheit.</summary>
    public double ZoomScale => _scale;
    public V2 Center => _center;
    public V2 CursorWorld => _ed.Cursor;
    /// <summary>Aktueller Objektfang unter dem Zeiger.</summary>
    public SnapPoint? CurrentSnap => _snap;
    /// <summary>
    /// Pick and snap radii in screen pixels, larger in touch mode; UpdateCursor divides them by
    /// _scale to get world units.
    /// </summary>
    private double PickPx => TouchMode ? 24 : 8;
    private double SnapPx => TouchMode ? 30 : 14;
    // ── Ansicht ─────────────────────────────────────────────

    private ViewXf Xf => ViewXf.Centered(_center, _scale, Bounds.Width, Bounds.Height);

    /// <summary>
    /// Conversions go through Xf, which is rebuilt from the current centre, scale and bounds on
    /// every call.
    /// </summary>
    public V2 ToWorld(Point p) => Xf.W(new V2(p.X, p.Y));
    public Point ToScreen(V2 w) { var d = Xf.D(w); return new Point(d.X, d.Y); }

    public void SetView(V2 center, double scale)
    {
        // The scale is clamped to 1e-6 through 1e7 pixels per unit, the same range ZoomBy and
        // pinch use.
        _center = center; _scale = Math.Clamp(scale, 1e-6, 1e7);
        ViewChanged?.Invoke();
        InvalidateVisual();
    }

    /// <summary>
    /// Fits the document extents into the control with a 14 % margin. Example: extents 297 by 210
    /// in a 1000 by 700 control give min(3.367, 3.333) times 0.86, a scale of about 2.87.
    /// </summary>
    public void ZoomExtents()
    {
        var ext = _ed.Doc.Extents(true);
        // Eine später nachgereichte Layout- oder Profilmessung wird nachgeholt.
        if (Bounds.Width < 10 || Bounds.Height < 10)
        { Dispatcher(() => ZoomExtents()); return; }
        // An empty document falls back to a 297 by 210 area at the origin.
        if (ext.IsEmpty) ext = new Box(0, 0, 297, 210);
        var w = Math.Max(ext.Width, 1e-6);
        var h = Math.Max(ext.Height, 1e-6);
        // Ein einzelner Punkt hat keine räumliche Ausdehnung. Bleibt die
        // Ausdehnung genau 0, überzoomt der Zoom auf die Maximalstufe und zeigt ein
        // leeres Blatt. Ein kleiner nicht-leerer Bereich bleibt demgegenüber gültig.
        var scale = Math.Min(Bounds.Width / w, Bounds.Height / h) * 0.86;
        // A single point or zero-size extents would hit the 1e-6 floor and then the scale clamp,
        // so a fixed scale of 10 is used instead.
        if (ext.Width < 1e-9 && ext.Height < 1e-9) scale = 10;
        SetView(ext.Center, scale);
    }

    /// <summary>
    /// Posts at Background priority, so a retried ZoomExtents runs after layout has given the
    /// control its real size.
    /// </summary>
    private static void Dispatcher(Action a)
        => Avalonia.Threading.Dispatcher.UIThread.Post(a, Avalonia.Threading.DispatcherPriority.Background);
    public void ZoomBy(double factor, Point? at = null)
    {
        // Without an anchor the zoom centres on the middle of the control.
        var p = at ?? new Point(Bounds.Width / 2, Bounds.Height / 2);
        var world = ToWorld(p);
        _scale = Math.Clamp(_scale * factor, 1e-6, 1e7);
        var after = ToWorld(p);
        // Moving the centre by the world drift of the anchor keeps the world point under the
        // anchor fixed on screen while the scale changes.
        _center += world - after;  // Zoom um den Cursor
        ViewChanged?.Invoke();
        InvalidateVisual();
    }

    /// <summary>Der nächste Zug zieht ein Zoomfenster auf (ZOOM-W).</summary>
    public void ArmZoomWindow()
    {
        // Consumed by the next left press, which starts a zoom window drag instead of a click;
        // EndDrag clears it.
        _zoomWindowArmed = true;
        _ed.Say("Zoom Fenster: Bereich aufziehen.", false);
    }


    /// <summary>
    /// The view transform depends on Bounds, so a resize counts as a view change for listeners.
    /// </summary>
    protected override void OnSizeChanged(SizeChangedEventArgs e) { base.OnSizeChanged(e); ViewChanged?.Invoke(); }
    // ── Cursor, Fang und Ableitungen ─────────────────────────────

    private bool WantsPoint => _drag == DragKind.Grip || _ed.Active?.Expect == InputKind.Point;

    /// <summary>Berechnet Fangpunkt, Polarführung, Hervorhebung und Griff unter dem Zeiger neu.</summary>
    public void UpdateCursor()
    {
        // Nothing is computed until the pointer has a screen position; OnPointerExited and TouchUp
        // clear it.
        if (_screen is not { } ptm) return;
        var pt = ptm;
        // During touch grip and touch point drags the working point sits TouchOffset pixels above
        // the finger.
        if (TouchMode && _drag is DragKind.Grip or DragKind.TouchPoint) pt = new(pt.X, pt.Y - TouchOffset);
        _raw = ToWorld(pt);
        // Converts the pixel pick radius to world units: 8 px at scale 3 gives about 2.67 units.
        _ed.PickTolerance = PickPx / _scale;
        _snap = null; _polarText = null; _polarLine = null;
        // Ortho und Polar von der Griffbasis aus. Sonst wirkt die Winkelausrichtung am Fangpunkt wie eine bewegliche
        // Verankerung. Die Endposition orthogonalisiert von demselben Bezugspunkt aus wie die Polarlinie.
        V2? bp = _drag == DragKind.Grip ? _gripBase : _ed.Active?.Base;

        // Point input runs the snap chain (object snap, else grid, then ortho or polar); otherwise
        // only hover and grips are found.
        if (WantsPoint)
        {
            V2 pos = _raw;
            if (OsnapOn)
                _snap = SnapEngine.Find(_ed.Doc, _raw, SnapPx / _scale, SnapModes, bp,
                    _drag == DragKind.Grip && _gripEntity != null ? [_gripEntity] : null);
            // An object snap wins outright; grid snap, ortho and polar only apply when no snap was
            // found.
            if (_snap is { } snap) pos = snap.P;
            else
            {
                // Grid snap runs before the ortho or polar constraint, so the constrained point
                // can leave the grid again.
                if (SnapOn) pos = SnapEngine.Grid(pos, _ed.Doc.SnapSpacing);
                if (bp is { } b)
                {
                    // Ortho takes precedence over polar; neither applies without a base point.
                    if (OrthoOn) pos = SnapEngine.Ortho(b, pos);
                    else if (PolarOn)
                    {
                        // The returned nullable point is the constrained position; the out value
                        // goes through Geo.Rad and is shown with a degree sign, so it is the
                        // matched angle in degrees. The capture tolerance is 5 in touch mode and 3
                        // otherwise.
                        if (SnapEngine.Polar(b, pos, PolarStep, TouchMode ? 5 : 3, out var p) is { } pp)
                        {
                            pos = pp;
                            var dir = V2.Polar(Geo.Rad(p), 1);
                            // The sum of width and height in world units exceeds the view's
                            // diagonal, so the guide reaches past the screen edge from any base on
                            // screen.
                            var len = (Bounds.Width + Bounds.Height) / _scale;
                            _polarLine = (b, b + dir * len);
                            _polarText = $"Polar {CoordInput.Fmt(pos.DistanceTo(b), 2)} < {CoordInput.Fmt(p, 0)}°";
                        }
                    }
                }
            }
            // The editor's cursor is what tools receive as the entered point and what the
            // crosshair is drawn at.
            _ed.Cursor = pos;
            _hover = null; _hoverGrip = null;
        }
        else
        {
            _ed.Cursor = _raw;
            var tool = _ed.Active;
            if (tool?.Expect == InputKind.Pick)
                _hover = _ed.HitTest(_raw, e => tool.CanPick(e));
            else if (tool == null || tool.Expect == InputKind.Select)
                _hover = _ed.HitTest(_raw);   // Hervorhebung zeigt sonst, worauf geklickt wird
            else _hover = null;
            // Grips are only hovered when no tool is active, matching the grip check in
            // OnPointerPressed.
            _hoverGrip = tool is null ? GripAt(pt) : null;
        }
        CursorMoved?.Invoke();
    }

    /// <summary>Griff unter dem Zeiger. Die Toleranz gilt in Bildschirmpixeln.</summary>
    private (Entity e, int i)? GripAt(Point sp)
    {
        // Grips are skipped for an empty selection or one above 200 entities, the same cap Render
        // uses for drawing them.
        if (_ed.Selection.Count == 0 || _ed.Selection.Count > 200) return null;
        // Hit area is a square of this half-width in pixels around each grip; the first match in
        // selection order wins.
        var tol = TouchMode ? 22.0 : 7;
        foreach (var e in _ed.Selection)
        {
            if (_ed.Doc.IsLocked(e) || !_ed.Doc.IsVisible(e)) continue;
            var grips = e.Grips();
            for (int i = 0; i < grips.Count; i++)
            {
                var s = ToScreen(grips[i]);
                if (Math.Abs(s.X - sp.X) <= tol && Math.Abs(s.Y - sp.Y) <= tol) return (e, i);
            }
        }
        return null;
    }
    // ── Zeigerhandling ──────────────────────────────────────

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Taking focus on press lets keyboard input reach the canvas after a click on it.
        Focus();
        var sp = e.GetPosition(this);
        var props = e.GetCurrentPoint(this).Properties;

        // Beim Berühren zeigt der Zeiger über den Finger; Griffe und Messpunkte greifen dort.
        if (e.Pointer.Type == PointerType.Touch)
        {
            // Touch input is handled entirely by the touch path and never reaches the mouse logic
            // below.
            TouchDown(e.Pointer.Id, sp);
            e.Handled = true;
            return;
        }
        // The cursor is refreshed first so _hover, _raw and the snapped cursor match this press
        // before any branch uses them.
        _screen = sp;
        UpdateCursor();
        if (props.IsMiddleButtonPressed)
        {
            // Middle double-click fits the drawing; a single middle press starts a pan.
            if (e.ClickCount == 2) ZoomExtents();
            else StartDrag(DragKind.Pan, sp, e);
            return;
        }
        // Right button only asks for a context menu at the press position and starts no drag.
        if (props.IsRightButtonPressed) { MenuRequested?.Invoke(sp); e.Handled = true; return; }
        if (!props.IsLeftButtonPressed) return;

        // An armed zoom window takes priority over tools and selection for this one press.
        if (_zoomWindowArmed)            // ZOOM-W: Fenster statt Klick
        { StartDrag(DragKind.ZoomWindow, sp, e); return; }

        var tool = _ed.Active;
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        // Mit aktivem Befehl geben Griffe und Auswahl den Klick frei.
        if (tool != null && tool.Expect != InputKind.Select)
        {
            switch (tool.Expect)
            {
                // Point input passes the snapped cursor, pick input passes the hovered entity and
                // the raw point; the cursor is refreshed after, since the tool may now expect
                // different input.
                case InputKind.Point: _ed.Point(_ed.Cursor); break;
                case InputKind.Pick: if (_hover != null) _ed.Pick(_hover, _raw); break;
            }
            UpdateCursor();
            InvalidateVisual();
            return;
        }

        // Im Auswahlmodus werden Griffe vor den Treffern geprüft.
        if (tool == null && GripAt(sp) is var (gripEnt, gripIdx))
        { StartGrip(gripEnt, gripIdx, sp, e); return; }

        // Selection hit testing uses the raw point, not the snapped cursor.
        var hit = _ed.HitTest(_raw);
        if (hit != null)
        {
            // Doppelklick auf ein Element öffnet seinen Editor; nur ohne Befehl.
            if (e.ClickCount == 2 && tool == null)
            { EntityDoubleClicked?.Invoke(hit); return; }
            // Shift+click removes the hit entity, a plain click adds it; an empty click starts a
            // window that may clear the selection in EndDrag.
            Toggle(hit, shift);
        }
        else StartDrag(DragKind.Window, sp, e);
    }

    private void Toggle(Entity hit, bool remove)
    {
        // Removal is allowed even for locked entities; only adding checks the lock.
        if (remove) _ed.Selection.Remove(hit);
        else
        {
            // Elemente auf gesperrten Layern werden nicht gewählt.
            if (_ed.Doc.IsLocked(hit)) { _ed.Say("Layer „" + hit.Layer + "“ ist gesperrt.", true); return; }
            _ed.Selection.Add(hit);
        }
        // Listeners are told about the change only after the selection was actually changed.
        _ed.NotifySelection();
        InvalidateVisual();
    }

    private void StartDrag(DragKind kind, Point pt, PointerEventArgs? e)
    {
        // Captures the start position and centre so pans can be computed from the total offset
        // rather than summed per move.
        _drag = kind; _dragStart = _dragNow = pt; _panCenter = _center;
        // Capture keeps move and release events coming while the pointer leaves the control; touch
        // grips pass null and rely on touch events.
        e?.Pointer.Capture(this);
    }

    private void StartGrip(Entity ent, int index, Point pt, PointerEventArgs? e)
    {
        // Index order must match Grips() at drag time, and MoveGrip later uses the same index.
        _gripEntity = ent; _gripIndex = index; _gripBase = ent.Grips()[index];
        // The preview is a clone, so the document entity stays untouched until the commit in
        // EndDrag.
        _gripPreview = ent.Clone();
        StartDrag(DragKind.Grip, pt, e);
        UpdateCursor();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var sp = e.GetPosition(this);
        if (e.Pointer.Type == PointerType.Touch) { TouchMove(e.Pointer.Id, sp); return; }
        // The screen position is stored before the pan and cursor updates so both use this move.
        _screen = sp; _dragNow = sp;
        if (_drag == DragKind.Pan)
        {
            var d = sp - _dragStart;
            // Screen Y grows downward while world Y grows upward, hence the opposite signs:
            // dragging 30 px right at scale 3 moves the centre 10 units left and the drawing
            // follows the pointer.
            _center = _panCenter + new V2(-d.X / _scale, d.Y / _scale);
            ViewChanged?.Invoke();
        }
        UpdateCursor();
        // The preview is re-cloned from the unchanged entity each move, so grip moves never
        // accumulate.
        if (_drag == DragKind.Grip && _gripPreview != null && _gripEntity != null)
        { _gripPreview = _gripEntity.Clone(); _gripPreview.MoveGrip(_gripIndex, _ed.Cursor); }
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        var sp = e.GetPosition(this);
        if (e.Pointer.Type == PointerType.Touch) { TouchUp(e.Pointer.Id, sp); return; }
        // EndDrag first: releasing the capture raises PointerCaptureLost, which clears a window drag.
        EndDrag(sp, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        e.Pointer.Capture(null);
    }

    private void EndDrag(Point pt, bool shift)
    {
        // The drag kind is reset before acting, so the UpdateCursor call at the end sees no drag.
        var kind = _drag; _drag = DragKind.None;
        switch (kind)
        {
            case DragKind.Window:
                // Under 4 px counts as a click on empty space: it clears the selection unless
                // Shift is held or a tool is active.
                if (Distance(pt, _dragStart) < 4)
                { if (!shift && _ed.Active == null) _ed.ClearSelection(); }
                else SelectWindow(_dragStart, pt, shift);
                break;
            case DragKind.ZoomWindow:
                _zoomWindowArmed = false;
                // A zoom window under 6 px is ignored but still disarms the mode.
                if (Distance(pt, _dragStart) >= 6)
                {
                    var a = ToWorld(_dragStart); var b = ToWorld(pt);
                    var box = Box.FromPoints(a, b);
                    // Fits the dragged box with a 5 % margin; the 1e-9 floor keeps a zero-height
                    // or zero-width box from dividing by zero.
                    SetView(box.Center, Math.Min(Bounds.Width / Math.Max(box.Width, 1e-9),
                        Bounds.Height / Math.Max(box.Height, 1e-9)) * 0.95);
                }
                break;
            case DragKind.Grip:
                // A grip release under 2 px from the start changes nothing, so a simple click on a
                // grip does not record an edit.
                if (_gripEntity != null && Distance(pt, _dragStart) >= 2)
                {
                    var ent = _gripEntity; var idx = _gripIndex; var to = _ed.Cursor;
                    // The move goes through Commit with the final cursor, so the edit is a single
                    // named step in the editor; index and target are copied to locals because the
                    // fields are cleared right after.
                    _ed.Commit("Griff", () => ent.MoveGrip(idx, to));
                    _ed.NotifySelection();
                }
                // Grip state is cleared whether or not anything was committed.
                _gripEntity = null; _gripPreview = null; _gripBase = null;
                break;
        }
        UpdateCursor();
        InvalidateVisual();
    }

    private static double Distance(Point a, Point b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private void SelectWindow(Point a, Point b, bool remove)
    {
        // The box is built from world points, so it stays correct however the corners were
        // dragged.
        var box = Box.FromPoints(ToWorld(a), ToWorld(b));
        bool fence = b.X < a.X;            // rechts→links: Kreuzfenster (AutoCAD-Konvention)
        int n = 0;
        foreach (var e in _ed.Doc.Entities)
        {
            if (!_ed.Doc.IsVisible(e)) continue;
            bool hit;
            // A crossing window also takes entities that touch the box; an entity whose test
            // throws is skipped instead of aborting the whole selection.
            try { hit = fence ? e.InsideBox(box) || e.TouchesBox(box) : e.InsideBox(box); }
            catch { continue; }
            if (!hit) continue;
            // With Shift, every hit is removed, locked or not; without it, locked entities are
            // passed over.
            if (remove) _ed.Selection.Remove(e);
            else if (!_ed.Doc.IsLocked(e)) { _ed.Selection.Add(e); n++; }
        }
        _ed.NotifySelection();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // Each wheel step scales by 1.18: Delta.Y of 1 zooms in by 18 %, -1 zooms out by the
        // inverse, anchored at the pointer.
        ZoomBy(Math.Pow(1.18, e.Delta.Y), e.GetPosition(this));
        _screen = e.GetPosition(this); UpdateCursor();
        e.Handled = true;
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        if (e.Pointer.Type == PointerType.Touch) return;   // der bestehenden Berührung gehört der Zeiger
        // During a drag the last position is kept so previews and the crosshair remain visible
        // until release.
        if (_drag == DragKind.None) _screen = null;
        InvalidateVisual();
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // A lost capture ends pans and windows without applying them; a grip drag is left for the
        // release handler.
        if (_drag is DragKind.Pan or DragKind.Window or DragKind.ZoomWindow) _drag = DragKind.None;
    }

    // ── Berührungsbedienung ────────────────────────────────────

    private void TouchDown(long id, Point pt)
    {
        // The finger is recorded first, so the count below includes it.
        _touches[id] = pt;
        if (_touches.Count == 2)                    // zweiter Finger: spreizen und ziehen
        {
            // A second finger cancels a grip drag without committing it; the preview disappears
            // with the grip state.
            if (_drag == DragKind.Grip) { _gripEntity = null; _gripPreview = null; _gripBase = null; }
            var pts = _touches.Values.ToArray();
            // Distance is floored at 1 px so the later ratio never divides by zero.
            _pinchDist = Math.Max(1, Distance(pts[0], pts[1]));
            _pinchMid = new((pts[0].X + pts[1].X) / 2, (pts[0].Y + pts[1].Y) / 2);
            // The world point under the midpoint is fixed here; TouchMove keeps that point under
            // the moving midpoint.
            _pinchScale = _scale; _pinchWorld = ToWorld(_pinchMid);
            _drag = DragKind.Pinch;
            InvalidateVisual();
            return;
        }
        // A third or later finger is tracked but starts nothing.
        if (_touches.Count > 2) return;
        _screen = pt; _touchMoved = false;
        _dragStart = _dragNow = pt; _panCenter = _center;
        var tool = _ed.Active;
        // With point input a touch aims a point; with no tool a touch on a grip drags it;
        // otherwise it pans, or draws a selection window when TouchWindowSelect is on.
        if (tool != null && tool.Expect == InputKind.Point) _drag = DragKind.TouchPoint;
        else if (tool == null && GripAt(pt) is var (tg, ti)) StartGrip(tg, ti, pt, null);
        else _drag = TouchWindowSelect ? DragKind.Window : DragKind.TouchPan;
        UpdateCursor(); InvalidateVisual();
    }

    private void TouchMove(long id, Point pt)
    {
        // Moves of fingers that never registered a down, such as a third finger lifted earlier,
        // are ignored.
        if (!_touches.ContainsKey(id)) return;
        _touches[id] = pt;
        if (_drag == DragKind.Pinch && _touches.Count >= 2)
        {
            // Only the first two fingers in the dictionary drive the pinch.
            var pts = _touches.Values.Take(2).ToArray();
            var dist = Math.Max(1, Distance(pts[0], pts[1]));
            var mid = new Point((pts[0].X + pts[1].X) / 2, (pts[0].Y + pts[1].Y) / 2);
            // Scale follows the finger spread ratio: fingers moving from 100 px to 150 px apart
            // turn a start scale of 3 into 4.5.
            _scale = Math.Clamp(_pinchScale * dist / _pinchDist, 1e-6, 1e7);
            _center = V2.Zero; // Weltlage des Mittelpunkts zuerst ohne Verschiebung bestimmen.
            var after = ToWorld(mid);
            _center = _pinchWorld - after;         // Weltpunkt haftet am Mittelpunkt.
            ViewChanged?.Invoke(); InvalidateVisual();
            return;
        }
        // After a pinch with fingers still down, a lone remaining finger does nothing until all
        // are lifted.
        if (_touches.Count != 1) return;
        _screen = pt; _dragNow = pt;
        // Small jitter under 8 px does not count as movement, so a shaky tap still selects.
        if (Distance(pt, _dragStart) > 8) _touchMoved = true;
        // A touch pan starts only after the 8 px threshold but is then measured from the original
        // landing point.
        if (_drag == DragKind.TouchPan && _touchMoved)
        {
            var d = pt - _dragStart;
            _center = _panCenter + new V2(-d.X / _scale, d.Y / _scale);
            ViewChanged?.Invoke();
        }
        UpdateCursor();
        // Same preview rebuild as the mouse path, using the offset cursor from UpdateCursor.
        if (_drag == DragKind.Grip && _gripEntity != null)
        { _gripPreview = _gripEntity.Clone(); _gripPreview.MoveGrip(_gripIndex, _ed.Cursor); }
        InvalidateVisual();
    }

    private void TouchUp(long id, Point pt)
    {
        // The finger is removed before counting, so the count is the number still down.
        _touches.Remove(id);
        // Nach dem Spreizen endet die Geste erst, wenn der letzte Finger angehoben ist.
        if (_drag == DragKind.Pinch) { if (_touches.Count == 0) _drag = DragKind.None; return; }
        // The gesture ends only with the last finger, and a pinch already returned above.
        if (_touches.Count > 0) return;          // erst der letzte Kontakt zählt
        var kind = _drag;
        _screen = pt;
        switch (kind)
        {
            // The drag kind is restored just for UpdateCursor so the 84 px offset applies, then
            // cleared before the point goes to the tool.
            case DragKind.TouchPoint:
                // Versatz über dem Finger beim Anheben noch einmal anwenden.
                _drag = DragKind.TouchPoint; UpdateCursor(); _drag = DragKind.None;
                if (_ed.Active?.Expect == InputKind.Point) _ed.Point(_ed.Cursor);
                break;
            case DragKind.Grip:
                // UpdateCursor first so the grip lands at the offset position from this last
                // finger position.
                UpdateCursor(); EndDrag(pt, false); break;   // ruft UpdateCursor selbst auf
            case DragKind.Window:
                // A moved window selects by box; an unmoved one behaves like a tap.
                if (_touchMoved)
                {
                    _drag = DragKind.None; SelectWindow(_dragStart, pt, false);
                }
                else { _drag = DragKind.None; Tap(pt); }     // Tipp wählt trotzdem ein
                break;
            default:
                _drag = DragKind.None;
                // Pans and other drags act as a tap only when the finger stayed within 8 px.
                if (!_touchMoved) Tap(pt);
                break;
        }
        // The crosshair and snap marker vanish once the finger is lifted.
        _screen = null; _snap = null;
        InvalidateVisual();
    }

    /// <summary>Berührtipp wählt an und ab.</summary>
    private void Tap(Point pt)
    {
        // The cursor is refreshed at the tap position so hover and the raw point are current.
        _screen = pt;
        UpdateCursor();
        var tool = _ed.Active;
        // Under a pick tool a tap picks the hovered entity and never changes the selection.
        if (tool?.Expect == InputKind.Pick) { if (_hover != null) _ed.Pick(_hover, _raw); return; }
        var hit = _ed.HitTest(_raw);
        if (hit != null)
        {
            // Doppeltipp auf einen gewählten Text oder ein Maß öffnet den Editor.
            if (_ed.Selection.Contains(hit) && tool == null && hit is TextEnt or DimEnt
                && ReferenceEquals(_lastTap, hit)
                && (DateTime.Now - _lastTapTime).TotalMilliseconds < 450)
                EntityDoubleClicked?.Invoke(hit);
            else
                Toggle(hit, _ed.Selection.Contains(hit));
            // The tap is recorded for each hit, so a third tap on the same entity within 450 ms
            // opens the editor again.
            _lastTap = hit; _lastTapTime = DateTime.Now;
        }
        else if (tool == null) _ed.ClearSelection();
    }

    // ── Darstellung ──────────────────────────────────────────

    private static uint Argb(Color c) => c.ToUInt32();

    public override void Render(DrawingContext dc)
    {
        // Layers are painted in order: background, grid, axes, drawing, tool ghosts, guides,
        // grips, selection frame, polar guide, crosshair and snap, tips, loupe and the axis
        // symbol.
        var pal = Neo.Ui.Palette.Current;
        double w = Bounds.Width, h = Bounds.Height;

        // Die Zeichenfläche setzt im Nachtmodus absichtlich keinen reinen Dunkelwert.
        var bg = Neo.Ui.Palette.IsDark ? Color.Parse("#1C1C20") : Color.Parse("#060B15");
        // Filling the whole control clears the previous frame under the grid and drawing.
        dc.FillRectangle(new SolidColorBrush(bg), new Rect(0, 0, w, h));

        var xf = Xf;
        var painter = new AvaloniaPainter(dc);
        // The visible world box is what the grid and scene walker clip against.
        var view = xf.WorldBox(w, h);

        // The document's dimension style is put into the static field on DimEnt before anything is
        // drawn, so dimensions render with it.
        DimEnt.CurrentStyle = _ed.Doc.Dim;
        if (GridOn) DrawGrid(dc, xf, view, w, h);
        DrawAxes(dc, xf, w, h);

        // ── Zeichnung ────────────────────────────────────────
        var opts = new SceneOptions
        {
            ShowLineweights = ShowLineweights,
            ForeColor = Argb(pal.Text),     // DWG-Linienfarbe unter Nachtmodus
            Selected = _ed.Selection,
            Hover = _hover,
            SelectColor = Argb(Neo.Ui.Palette.Current.Accent),
            HoverColor = Argb(pal.Accent2),
            WeightPerMm = 3.2,
        };
        // The view box is widened by one pixel's worth of world units so entities on the edge are
        // not clipped away.
        SceneWalker.Draw(_ed.Doc, painter, xf, view.Inflate(1 / _scale), opts);

        // ── Geisterdarstellung des laufenden Befehls ────────────────
        var preview = new Preview();
        // Only while the pointer is over the canvas does the active tool build its ghost at the
        // cursor.
        if (_ed.Active is { } tool && _screen != null)
        {
            try { tool.BuildPreview(preview, _ed.Cursor); }
            catch { preview.Clear(); }   // Eine Fehlberechnung der Geisterdarstellung bleibt ohne Folge.
        }
        // The grip preview joins the tool ghosts so it is drawn in the same colour and width.
        if (_gripPreview != null && _drag == DragKind.Grip)
            preview.Entities.Add(_gripPreview);

        // Keeps the accent's RGB and replaces its alpha with 0xE0, about 88 % opacity.
        uint ghostColor = Argb(Neo.Ui.Palette.Current.Accent) & 0xFFFFFF | 0xE0000000;
        var ghostOpts = new SceneOptions
        { ShowLineweights = false, ForeColor = ghostColor };
        foreach (var e in preview.Entities)
        {
            try
            {
                SceneWalker.DrawEntity(_ed.Doc, e, painter, xf, ghostOpts, ghostColor, 0.5, false);
            }
            catch { }
        }
        // ── Ghost dash guides, dim colors ───────────────
        foreach (var (from, through) in preview.Guides)
            painter.Stroke(new[] { xf.D(new SegP(from, through)) },
                Argb(pal.TextDim) & 0xFFFFFF | 0xB0000000, 1, new double[] { 5, 4 });

        // ── Griffe an der Auswahl ──────────────────────────────
        // Bei aktivem Befehl fehlen sie, damit sie nicht mit Wähl- und Fangpunkt verwechselt werden.
        if ((_ed.Active == null || _drag == DragKind.Grip)
            && _ed.Selection.Count > 0 && _ed.Selection.Count <= 200)
        {
            // Grip squares have this half-size in pixels; hot grips under the pointer or being
            // dragged use the danger colour.
            double gs = TouchMode ? 7 : 4.5;
            foreach (var e in _ed.Selection)
            {
                if (!_ed.Doc.IsVisible(e)) continue;
                var grips = e.Grips();
                for (int i = 0; i < grips.Count; i++)
                {
                    var p = xf.D(grips[i]);
                    // A grip counts as hot when hovered or when it is the grip currently dragged.
                    bool hot = _hoverGrip is { } hg && ReferenceEquals(hg.e, e) && hg.i == i ||
                               _drag == DragKind.Grip && ReferenceEquals(_gripEntity, e) && _gripIndex == i;
                    var c = hot ? Neo.Ui.Palette.Current.Danger : Neo.Ui.Palette.Current.Accent2;
                    dc.FillRectangle(new SolidColorBrush(c), new Rect(p.X - gs, p.Y - gs, 2 * gs, 2 * gs));
                    dc.DrawRectangle(null, new Pen(new SolidColorBrush(Colors.White, 0.85)),
                                     new Rect(p.X - gs, p.Y - gs, 2 * gs, 2 * gs));
                }
            }
        }

        // ── Auswahlrahmen ────────────────────────────────────────
        if ((_drag is DragKind.Window or DragKind.ZoomWindow) && Distance(_dragNow, _dragStart) >= 3)
        {
            // Normalize allows dragging in any direction.
            var r = new Rect(_dragStart, _dragNow).Normalize();
            // Right-to-left windows are crossing windows, drawn dashed and in the success colour,
            // matching the rule in SelectWindow.
            bool fence = _drag == DragKind.Window && _dragNow.X < _dragStart.X;
            var col = _drag == DragKind.ZoomWindow ? Neo.Ui.Palette.Current.Warning :
                      fence ? Neo.Ui.Palette.Current.Success : Neo.Ui.Palette.Current.Accent;
            dc.FillRectangle(new SolidColorBrush(col, 0.10), r);
            dc.DrawRectangle(null, new Pen(new SolidColorBrush(col, 0.9), 1,
                fence ? new DashStyle(new double[] { 4, 3 }, 0) : null), r);
        }

        // ── Fangsignalgeber (Polar-Ablesung und Kreuz) ───────────────────────
        if (_polarLine != null && _drag != DragKind.Pinch)
        {
            // The polar guide is drawn dashed at alpha 0x90 and hidden during pinch.
            var (a, b) = _polarLine.Value;
            painter.Stroke([xf.D(new SegP(a, b))],
                Argb(pal.Success) & 0xFFFFFF | 0x90000000, 1, new double[] { 3, 4 });
        }
        if (_screen is { } smp && _drag != DragKind.Pinch && _drag != DragKind.TouchPan
            && !(TouchMode && _drag == DragKind.None))
        {
        // The crosshair sits at the snapped cursor, not at the finger or raw pointer position.
        var curDev = xf.D(_ed.Cursor);
        DrawCrosshair(dc, curDev, w, h, pal);
        if (_snap is { } s)
        {
            var sp = xf.D(s.P);
            SceneWalker.SnapMarker(painter, sp, s.Kind, Argb(pal.Warning), TouchMode ? 9 : 7);
            Tip(dc, new Point(sp.X + 14, sp.Y + 12), SnapEngine.Title(s.Kind), pal.Warning);
        }
        // ── Dynamische Eingabe und Lupe ────────────────────────
        var dyn = _drag == DragKind.Grip ? null : _ed.Active?.Dynamic(_ed.Cursor);
        // The polar reading is shown only when no object snap took over; otherwise the tool's
        // dynamic text, which is suppressed during grip drags.
        var tip = _polarText != null && _snap == null ? _polarText : dyn;
        if (tip != null) Tip(dc, new Point(curDev.X + 16, curDev.Y - 30), tip, pal.Accent);

        // Berührungsmodus: Lupe in der freien oberen Ecke zeigt den Zeicheninhalt unter dem Finger.
        if (TouchMode && (_drag is DragKind.Grip or DragKind.TouchPoint))
            DrawLoupe(dc, xf, _screen.Value, curDev, opts, pal);
        }

        // ── Weltsymbol unten links ───────────────────────────────
        DrawUcs(dc, h, pal);
    }

    private void DrawGrid(DrawingContext dc, ViewXf xf, Box view, double w, double h)
    {
        // Spacing starts from the document grid, or 10 when unset or not positive.
        double s = _ed.Doc.GridSpacing is > 0 ? _ed.Doc.GridSpacing : 10;
        // Multipliers 2, 2.5, 2 step the spacing through a 1-2-5 series while lines are closer
        // than 9 px: at scale 0.3 a spacing of 10 becomes 20 and then 50, giving 15 px; spacings
        // over 90 px are divided by 5.
        double[] steps = [2, 2.5, 2];
        int k = 0;
        while (s * _scale < 9) s *= steps[k++ % 3];
        while (s * _scale > 90) s /= 5;
        // Every fifth line is a major line.
        double major = s * 5;

        var minor = new Pen(new SolidColorBrush(Colors.White, 0.045), 1);
        var majorP = new Pen(new SolidColorBrush(Colors.White, 0.095), 1);
        // Index ranges cover the visible box in whole grid steps.
        long x0 = (long)Math.Floor(view.MinX / s), x1 = (long)Math.Ceiling(view.MaxX / s);
        long y0 = (long)Math.Floor(view.MinY / s), y1 = (long)Math.Ceiling(view.MaxY / s);
        if (x1 - x0 > 400 || y1 - y0 > 400) return;   // zu fein: nichts zeichnen statt zu frieren
        for (long ix = x0; ix <= x1; ix++)
        {
            double x = xf.D(new V2(ix * s, 0)).X;
            // A line is major when its coordinate is a multiple of the major spacing, within 1 %
            // of a step to absorb rounding.
            bool isMajor = Math.Abs(Math.IEEERemainder(ix * s, major)) < s * 0.01;
            // Rounding and adding 0.5 puts the 1 px line on a pixel centre so it draws sharp.
            dc.DrawLine(isMajor ? majorP : minor, new Point(Math.Round(x) + 0.5, 0), new Point(Math.Round(x) + 0.5, h));
        }
        for (long iy = y0; iy <= y1; iy++)
        {
            double y = xf.D(new V2(0, iy * s)).Y;
            bool isMajor = Math.Abs(Math.IEEERemainder(iy * s, major)) < s * 0.01;
            dc.DrawLine(isMajor ? majorP : minor, new Point(0, Math.Round(y) + 0.5), new Point(w, Math.Round(y) + 0.5));
        }
    }

    private void DrawAxes(DrawingContext dc, ViewXf xf, double w, double h)
    {
        var o = xf.D(V2.Zero);
        // Horizontal line through world Y=0 in red and vertical through X=0 in green, the same
        // colours as the axis symbol.
        dc.DrawLine(new Pen(new SolidColorBrush(Color.Parse("#FF4D6D"), 0.35)), new Point(0, o.Y), new Point(w, o.Y));
        dc.DrawLine(new Pen(new SolidColorBrush(Color.Parse("#2BFFA3"), 0.30)), new Point(o.X, 0), new Point(o.X, h));
    }

    /// <summary>AutoCAD-Fadenkreuz in der Textfarbe der Palette.</summary>
    private void DrawCrosshair(DrawingContext dc, V2 c, double w, double h, Neo.Ui.Palette pal)
    {
        var pen = new Pen(new SolidColorBrush(pal.Text, TouchMode ? 0.75 : 0.55));
        // In touch mode the crosshair is a short 26 px cross; otherwise its arms span the control.
        double reach = TouchMode ? 26 : Math.Max(w, h);
        double x = Math.Round(c.X) + .5, y = Math.Round(c.Y) + .5;
        dc.DrawLine(pen, new(x - reach, y), new(x + reach, y));
        dc.DrawLine(pen, new(x, y - reach), new(x, y + reach));
        // The pick box is drawn only when selecting or picking, not when a point or number is
        // expected.
        if (!WantsPoint && _ed.Active?.Expect != InputKind.Number)   // Pickbox nur beim Wählen
        {
            double bx = TouchMode ? 10 : 5;
            dc.DrawRectangle(null, new Pen(new SolidColorBrush(pal.Text, 0.9)),
                new Rect(x - bx, y - bx, 2 * bx, 2 * bx));
        }
    }

    private static void Tip(DrawingContext dc, Point at, string text, Color accent)
    {
        var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Inter"), 12, new SolidColorBrush(Color.Parse("#E6EDF7")));
        var r = new Rect(at.X, at.Y, ft.Width + 14, ft.Height + 6);
        dc.DrawRectangle(new SolidColorBrush(Color.Parse("#0A111F"), 0.92),
            new Pen(new SolidColorBrush(accent, 0.8)), r, 4, 4);
        dc.DrawText(ft, new Point(at.X + 7, at.Y + 3));
    }

    /// <summary>Zeigt um den Finger den Zeicheninhalt vergrößert und verdeckt ihn nicht.</summary>
    private void DrawLoupe(DrawingContext dc, ViewXf xf, Point finger, V2 cursorDev,
        SceneOptions opts, Neo.Ui.Palette pal)
    {
        const double r = 72;
        // The loupe sits in the top corner opposite the finger's half of the control, so the
        // finger does not cover it.
        var center = new Point(finger.X < Bounds.Width / 2 ? Bounds.Width - r - 14 : r + 14, r + 14);
        var c = new Rect(center.X - r, center.Y - r, 2 * r, 2 * r);
        // dreifache Vergrößerung um den Cursor
        const double zoom = 3;
        // The offsets subtract the cursor's magnified coordinates, Y with the opposite sign
        // because screen Y runs down, so the cursor appears at the lens centre.
        var lens = new ViewXf(_scale * zoom, center.X - _ed.Cursor.X * _scale * zoom,
                              center.Y + _ed.Cursor.Y * _scale * zoom);
        // Clipping to the circle keeps the magnified drawing inside the lens.
        using (dc.PushGeometryClip(new EllipseGeometry(c)))
        {
            dc.FillRectangle(new SolidColorBrush(Neo.Ui.Palette.IsDark
                ? Color.Parse("#1C1C20") : Color.Parse("#060B15")), c);
            var painter = new AvaloniaPainter(dc);
            SceneWalker.Draw(_ed.Doc, painter, lens,
                Box.FromPoints(lens.W(new V2(c.Left, c.Top)), lens.W(new V2(c.Right, c.Bottom))), opts);
            if (_gripPreview != null && _drag == DragKind.Grip)
                SceneWalker.DrawEntity(_ed.Doc, _gripPreview, painter, lens, opts,
                    Argb(pal.Accent), 0.5);
            // ── Crosshair inside the magnifier ───────────────────────────
            var xp = new Pen(new SolidColorBrush(pal.Danger), 1.5);
            // A red cross marks the cursor at the lens centre.
            dc.DrawLine(xp, new Point(center.X - 12, center.Y), new Point(center.X + 12, center.Y));
            dc.DrawLine(xp, new Point(center.X, center.Y - 12), new Point(center.X, center.Y + 12));
            if (_snap is { } sm)
                SceneWalker.SnapMarker(painter, lens.D(sm.P), sm.Kind, Argb(pal.Warning), 9);
        }
        // The ring and the dashed line tie the lens to the finger position.
        dc.DrawEllipse(null, new Pen(new SolidColorBrush(pal.Accent), 2.5), c.Center, r, r);
        dc.DrawLine(new Pen(new SolidColorBrush(pal.Accent, 0.6), 1, new DashStyle(new double[] { 3, 3 }, 0)),
            finger, new Point(cursorDev.X, cursorDev.Y));
        // Fingermarkierung
        dc.DrawEllipse(null, new Pen(new SolidColorBrush(pal.Accent, 0.6), 1.5), finger, 16, 16);
    }

    private static void DrawUcs(DrawingContext dc, double h, Neo.Ui.Palette pal)
    {
        // The symbol is anchored 22 px in from the bottom-left corner, with 34 px arms pointing
        // right for X and up for Y.
        var o = new Point(22, h - 22);
        var red = new Pen(new SolidColorBrush(Color.Parse("#FF4D6D")), 2);
        var grn = new Pen(new SolidColorBrush(Color.Parse("#2BFFA3")), 2);
        dc.DrawLine(red, o, new Point(o.X + 34, o.Y));
        dc.DrawLine(grn, o, new Point(o.X, o.Y - 34));
        var fx = new FormattedText("X", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Inter"), 10, new SolidColorBrush(Color.Parse("#FF4D6D")));
        var fy = new FormattedText("Y", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Inter"), 10, new SolidColorBrush(Color.Parse("#2BFFA3")));
        dc.DrawText(fx, new Point(o.X + 37, o.Y - 7));
        dc.DrawText(fy, new Point(o.X - 3, o.Y - 48));
        dc.DrawRectangle(new SolidColorBrush(pal.Text, 0.8), null, new Rect(o.X - 2, o.Y - 2, 4, 4));
    }
}
