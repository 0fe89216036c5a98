/*
 * Gives keyboard and speech access to a 3D evidence-inspection screen: it follows the native
 * controller's cursor, announces the check point under it, and can jump the cursor to the previous
 * or next point. Hook postfixes call Ready, Committed and ModelChanged, which reset cached state
 * and queue a read through the runtime's presentation layer. Read then rebuilds the point list
 * lazily through EnsurePoints and speaks only when the focus has changed. Navigate moves the model
 * posture and cursor through candidate positions, asks the native hit test after each move, and
 * restores the original posture and cursor if no candidate reaches the wanted point. Point
 * geometry comes from an embedded XML table keyed by bundle, mesh name, vertex count and rounded
 * bounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Xml;
using UnityEngine;

namespace Soltaza.Accessibility.Ui
{
    internal sealed class ScientificInvestigationHandler : IDisposable
    {
        /// <summary>
        /// Private fields of the native controllers, read through reflection on each use so the
        /// values always reflect the game's current state.
        /// </summary>
        private static readonly FieldInfo Models = UiResources.Field(typeof(evidenceObjectManager), "evidences_");
        private static readonly FieldInfo Cursor = UiResources.Field(typeof(scienceInvestigationCtrl), "cursor_");
        private static readonly FieldInfo View = UiResources.Field(typeof(scienceInvestigationCtrl), "camera_");
        private static readonly FieldInfo Area = UiResources.Field(typeof(scienceInvestigationCtrl), "movable_area_");
        private static readonly FieldInfo Taboo = UiResources.Field(typeof(scienceInvestigationCtrl), "taboo_area_");
        private static readonly FieldInfo GuideLimit = UiResources.Field(typeof(scienceInvestigationCtrl), "guide_limit_");
        private static readonly FieldInfo RayAdjust = UiResources.Field(typeof(scienceInvestigationCtrl), "ray_adjust_x_");
        /// <summary>
        /// The three drag flags are checked by CanInspect, so this handler stays idle while the
        /// native code is handling a drag.
        /// </summary>
        private static readonly FieldInfo Drag = UiResources.Field(typeof(scienceInvestigationCtrl), "is_drag_");
        private static readonly FieldInfo CursorDrag = UiResources.Field(typeof(scienceInvestigationCtrl), "is_cursor_drag_");
        private static readonly FieldInfo CursorDown = UiResources.Field(typeof(scienceInvestigationCtrl), "is_cursor_down_");
        /// <summary>
        /// A stored surface point and its normal in mesh-local space; both are turned into world
        /// space through the collider's transform when used.
        /// </summary>
        private sealed class Sample { internal Vector3 Position; internal Vector3 Normal; }
        /// <summary>
        /// One collider that belongs to a check point, plus the samples found for its mesh. The
        /// list is empty when the geometry table has no matching entry.
        /// </summary>
        private sealed class Surface { internal MeshCollider Collider; internal List<Sample> Samples; }
        /// <summary>
        /// A check point index that gathers every collider mapping to that index, taken from both
        /// the display model and the hit model.
        /// </summary>
        private sealed class Point { internal int Index; internal readonly List<Surface> Surfaces = new List<Surface>(); }

        private readonly UiRuntime _runtime;
        private readonly ScientificPointLabels _labels;
        private readonly CursorFeedbackAudio _audio = new CursorFeedbackAudio();
        private readonly Dictionary<string, List<Sample>> _geometry = new Dictionary<string, List<Sample>>();
        private readonly List<Point> _points = new List<Point>();
        private readonly InvestigationFeedback _feedback = new InvestigationFeedback();
        private scienceInvestigationCtrl _owner;
        /// <summary>
        /// Stays -1 while no active model set has been found.
        /// </summary>
        private int _object = -1;
        private string _bundle;
        private string _model;
        private string _hitModel;
        private AssetBundleSprite _cursor;
        /// <summary>
        /// While true, the next EnsurePoints call rebuilds the point list and the model identity.
        /// </summary>
        private bool _dirty = true;
        /// <summary>
        /// Sentinel that makes the next Committed comparison report a change, so that call queues a
        /// fresh read.
        /// </summary>
        private int _nativeHit = int.MinValue;
        /// <summary>
        /// Set when a new controller is adopted, so the first read is prefixed with the screen
        /// title and always spoken.
        /// </summary>
        private bool _entryPending;
        private bool _installed;
        private bool _nativeExamined;
        private bool _nativeActive;
        /// <summary>
        /// Makes Committed ignore native callbacks while Navigate is probing cursor positions, so
        /// the probe moves are neither announced nor fed to the audio cue.
        /// </summary>
        private bool _navigating;
        private bool _disposed;

        /// <summary>
        /// CanInspect returns false until this has been called.
        /// </summary>
        internal void Installed() { _installed = true; }

        internal ScientificInvestigationHandler(UiRuntime runtime)
        {
            _runtime = runtime;
            _labels = new ScientificPointLabels(UiResources.EmbeddedXml("Soltaza.Accessibility.SciencePointLabels.xml"));
            XmlDocument geometry = UiResources.EmbeddedXml("Soltaza.Accessibility.ScienceGeometry.xml");
            foreach (XmlElement mesh in geometry.SelectNodes("/scienceGeometry/mesh"))
            {
                List<Sample> samples = new List<Sample>();
                foreach (XmlElement sample in mesh.SelectNodes("sample"))
                    samples.Add(new Sample { Position = Vector(sample.GetAttribute("p")), Normal = Vector(sample.GetAttribute("n")) });
                // Dictionary.Add throws on a repeated key, so each bundle/name/vertex-count/bounds
                // combination may appear only once in the table. A missing or malformed vertices
                // attribute makes int.Parse throw and stops construction.
                _geometry.Add(Key(mesh.GetAttribute("bundle"), mesh.GetAttribute("name"), int.Parse(mesh.GetAttribute("vertices"), CultureInfo.InvariantCulture), mesh.GetAttribute("bounds")), samples);
            }
        }

        /// <summary>
        /// Parses "x,y,z" with the invariant culture, so "1.5,0,-2" becomes (1.5, 0, -2). Text with
        /// fewer than three parts throws.
        /// </summary>
        private static Vector3 Vector(string text)
        {
            string[] parts = text.Split(',');
            return new Vector3(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// For bundle "b", mesh "m", 120 vertices and bounds text "0,0,0,10000,10000,10000", the
        /// key is "b|m|120|0,0,0,10000,10000,10000". AddSurfaces must build keys the same way for
        /// lookups to match.
        /// </summary>
        private static string Key(string bundle, string mesh, int vertices, string bounds)
        {
            return bundle + "|" + mesh + "|" + vertices.ToString(CultureInfo.InvariantCulture) + "|" + bounds;
        }

        /// <summary>
        /// Scales each center and size component by 10000 and rounds half up, so small float
        /// differences map to the same text. For example, 0.00004 gives floor(0.4 + 0.5) = 0 and
        /// -0.00006 gives floor(-0.6 + 0.5) = -1.
        /// </summary>
        private static string BoundsKey(Bounds bounds)
        {
            float[] values = { bounds.center.x, bounds.center.y, bounds.center.z, bounds.size.x, bounds.size.y, bounds.size.z };
            string[] text = new string[values.Length];
            for (int index = 0; index < values.Length; index++) text[index] = Math.Floor(values[index] * 10000.0 + .5).ToString(CultureInfo.InvariantCulture);
            return string.Join(",", text);
        }

        /// <summary>
        /// True only when the hooks are installed, the handler is live, the window has focus, the
        /// tracked controller is the current singleton in plain cursor mode, the evidence manager
        /// is idle, and no assistance, story, option, save, story-box or fade state holds input.
        /// The key guide must also be showing one of the four investigation guides, and no native
        /// drag may be in progress. Request callbacks check this again before reading.
        /// </summary>
        internal bool CanInspect()
        {
            scienceInvestigationCtrl ctrl = _owner;
            return _installed && !_disposed && Application.isFocused && ctrl != null && ctrl == scienceInvestigationCtrl.instance
                && ctrl.is_play && ctrl.is_play_ready && ctrl.active && ctrl.body != null && ctrl.body.activeInHierarchy && ctrl.active_cursor
                && !ctrl.active_message && !ctrl.called_check && !ctrl.called_back && !ctrl.called_present && !ctrl.is_ending_failed
                && ctrl.evidence_manager != null && !ctrl.evidence_manager.busy_request
                && (_runtime.Assistance == null || !_runtime.Assistance.BlocksInput)
                && (autoPlayCtrl.instance == null || !autoPlayCtrl.instance.isStoryMode())
                && (optionCtrl.instance == null || !optionCtrl.instance.is_open) && (SaveLoadUICtrl.instance == null || !SaveLoadUICtrl.instance.is_open)
                && (_runtime.StoryUi == null || !_runtime.StoryUi.BoxBlocks()) && fadeCtrl.instance != null && fadeCtrl.instance.status == fadeCtrl.Status.NONE
                && keyGuideCtrl.instance != null && keyGuideCtrl.instance.active && !keyGuideCtrl.instance.CheckOpen() && !keyGuideCtrl.instance.CheckClose()
                && (keyGuideCtrl.instance.current_guide == keyGuideBase.Type.investigate_cursor || keyGuideCtrl.instance.current_guide == keyGuideBase.Type.investigate_evidence
                    || keyGuideCtrl.instance.current_guide == keyGuideBase.Type.confirm || keyGuideCtrl.instance.current_guide == keyGuideBase.Type.pickup)
                && (bool)Drag.GetValue(ctrl) == false && (bool)CursorDrag.GetValue(ctrl) == false && (bool)CursorDown.GetValue(ctrl) == false;
        }

        /// <summary>
        /// Yields "science:" plus the object id while inspectable; before EnsurePoints finds a
        /// model this reads "science:-1".
        /// </summary>
        internal string Page { get { return CanInspect() ? "science:" + _object : null; } }

        /// <summary>
        /// Runs after the native main-input coroutine. If the controller is a different one,
        /// earlier state is closed first and the title is scheduled. The cached native values are
        /// reset, so the read queued at the end treats the focus as new.
        /// </summary>
        internal void Ready(scienceInvestigationCtrl owner)
        {
            if (_disposed || owner == null) return;
            if (_owner != owner) { Close(); _entryPending = true; }
            _owner = owner;
            _dirty = true;
            _nativeHit = int.MinValue;
            _nativeActive = false;
            // The cursor sprite is cached here for Committed and Read.
            _cursor = (AssetBundleSprite)Cursor.GetValue(owner);
            _nativeExamined = false;
            _feedback.Clear();
            Request();
        }

        /// <summary>
        /// Runs after the native code updates the guide icon. It derives whether the cursor is
        /// usable, which point is hit, and whether that point is examined. Examined is true when a
        /// point is hit and the cursor sprite number equals 3.
        /// </summary>
        internal void Committed(scienceInvestigationCtrl owner)
        {
            if (_disposed || _owner != owner || owner == null || _navigating) return;
            bool active = owner.active_cursor && !owner.active_message && !owner.called_check && !owner.called_back && !owner.called_present;
            int hit = owner.hit_point_index;
            bool examined = hit >= 0 && _cursor != null && _cursor.sprite_no_ == 3;
            bool changed = hit != _nativeHit || examined != _nativeExamined || active != _nativeActive;
            // The audio cue follows the cursor on each commit while inspection is possible and is
            // reset otherwise; a negative hit is passed as no point.
            if (active && CanInspect()) _audio.Commit(owner, _cursor.transform.localPosition, hit < 0 ? null : hit.ToString(), 0); else _audio.Reset();
            _nativeHit = hit;
            _nativeExamined = examined;
            _nativeActive = active;
            // A read is queued only when the hit, the examined state or the active state differs
            // from the last commit, so a cursor that stays still does not repeat speech.
            if (changed) Request();
        }

        /// <summary>
        /// Ignores managers that do not belong to the tracked controller. A model swap invalidates
        /// the points and the focus memory, so the next read announces the new model.
        /// </summary>
        internal void ModelChanged(evidenceObjectManager manager)
        {
            if (_owner == null || _owner.evidence_manager != manager) return;
            _dirty = true;
            _feedback.Clear();
            _audio.Reset();
            _points.Clear();
            _nativeHit = int.MinValue;
            Request();
        }

        /// <summary>
        /// Defers the read to the presentation layer. The callback checks that the same controller
        /// is still tracked and still inspectable, because either may change before it runs.
        /// </summary>
        private void Request()
        {
            scienceInvestigationCtrl owner = _owner;
            if (owner == null || _runtime.Presentation == null) return;
            _runtime.Presentation.ReadUi(owner, delegate { if (_owner == owner && CanInspect()) Read(); });
        }

        /// <summary>
        /// Does nothing unless the list is marked dirty. When no active model set has a model, it
        /// returns with _object at -1 and _dirty still true, so the next call tries again.
        /// </summary>
        private void EnsurePoints()
        {
            if (!_dirty) return;
            _points.Clear();
            _object = -1;
            _bundle = null;
            _model = null;
            _hitModel = null;
            var modelSets = (List<StModelSet>)Models.GetValue(_owner.evidence_manager);
            StModelSet? model = null;
            foreach (StModelSet candidate in modelSets)
                if (candidate.model_ != null && candidate.active) { model = candidate; break; }
            if (model == null) return;
            StModelSet current = model.Value;
            _object = current.obj_id;
            // The bundle name from the object table becomes the first part of every geometry key
            // and is also passed to the label lookup.
            _bundle = polyDataCtrl.instance.obj_table[_object].common_name;
            _model = current.model_.name;
            // An empty string, not null, stands for no hit model in the label lookup.
            _hitModel = current.hit_ == null ? string.Empty : current.hit_.name;
            // Colliders from the model and the hit model that share an index merge into one Point
            // here.
            Dictionary<int, Point> byIndex = new Dictionary<int, Point>();
            AddSurfaces(current.model_, byIndex);
            AddSurfaces(current.hit_, byIndex);
            _points.AddRange(byIndex.Values);
            Transform operate = _owner.evidence_manager.get_operate_trans;
            // Orders points top to bottom by their center in the operate transform's local space,
            // then left to right, then by index. A point centered at y 2 comes before one at y 1;
            // at equal y, the smaller x comes first.
            _points.Sort(delegate(Point a, Point b)
            {
                Vector3 aCenter = Center(a, operate), bCenter = Center(b, operate);
                int order = bCenter.y.CompareTo(aCenter.y);
                if (order == 0) order = aCenter.x.CompareTo(bCenter.x);
                return order == 0 ? a.Index.CompareTo(b.Index) : order;
            });
            _dirty = false;
            _runtime.Trace("science_points", "object=" + _object + " points=" + _points.Count);
        }

        /// <summary>
        /// Skips an inactive root, as well as colliders that are disabled, inactive, have no mesh,
        /// or whose name yields a negative index.
        /// </summary>
        private void AddSurfaces(GameObject root, Dictionary<int, Point> points)
        {
            if (root == null || !root.activeInHierarchy) return;
            foreach (MeshCollider collider in root.GetComponentsInChildren<MeshCollider>())
            {
                if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                int index = ScientificPointState.ColliderIndex(collider.transform.name);
                if (index < 0 || collider.sharedMesh == null) continue;
                Point point;
                if (!points.TryGetValue(index, out point)) { point = new Point { Index = index }; points.Add(index, point); }
                List<Sample> samples;
                // When the geometry table has no match, the surface gets an empty sample list, and
                // TryTarget can then only try its bounds center.
                if (!_geometry.TryGetValue(Key(_bundle, collider.sharedMesh.name, collider.sharedMesh.vertexCount, BoundsKey(collider.sharedMesh.bounds)), out samples)) samples = new List<Sample>();
                point.Surfaces.Add(new Surface { Collider = collider, Samples = samples });
            }
        }

        /// <summary>
        /// Averages each surface's mesh bounds center after mapping it into the operate transform's
        /// local space. Null colliders are skipped, and a point with no usable surface centers at
        /// zero.
        /// </summary>
        private static Vector3 Center(Point point, Transform operate)
        {
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (Surface surface in point.Surfaces)
            {
                if (surface.Collider == null) continue;
                sum += operate.InverseTransformPoint(surface.Collider.transform.TransformPoint(surface.Collider.sharedMesh.bounds.center));
                count++;
            }
            return count == 0 ? Vector3.zero : sum / count;
        }

        /// <summary>
        /// A negative hit gives the outside message. Otherwise the label comes from the label
        /// table; if the table has none, the text names the cursor's cell in a 3×3 screen grid. The
        /// examined format wraps the result when the point is examined.
        /// </summary>
        private string PointText(int hit, bool examined)
        {
            if (hit < 0) return _runtime.Messages.Get("science.outside");
            Vector3 p = ((AssetBundleSprite)Cursor.GetValue(_owner)).transform.localPosition;
            string[] positions = { "tl", "tc", "tr", "ml", "mc", "mr", "bl", "bc", "br" };
            // Treats cursor-local coordinates as a 1920×1080 area centered on zero. For example,
            // (500, -300) gives column int(1460/1920*3) = 2 and row int(840/1080*3) = 2, so the
            // cell is "br". Mathf.Min keeps the right or bottom edge exactly at 3 inside the grid.
            int column = Mathf.Min(2, (int)(Mathf.Clamp01((p.x + 960) / 1920f) * 3));
            int row = Mathf.Min(2, (int)(Mathf.Clamp01((540 - p.y) / 1080f) * 3));
            bool hasPoint = _points.Exists(candidate => candidate.Index == hit);
            // Labels are looked up only for indices in the current point list; any other index
            // falls back to the grid-cell text.
            string label = hasPoint ? _labels.Get(_object, _bundle, _model, _hitModel, hit, UiResources.Culture()) : null;
            if (string.IsNullOrEmpty(label))
                label = string.Format(_runtime.Messages.Get("science.point"), _runtime.Messages.Get("investigation.position." + positions[row * 3 + column]));
            return examined ? string.Format(_runtime.Messages.Get("science.examined"), label) : label;
        }

        private void Read()
        {
            EnsurePoints();
            _audio.Commit(_owner, _cursor.transform.localPosition, _owner.hit_point_index < 0 ? null : _owner.hit_point_index.ToString(), 0);
            string text = PointText(_owner.hit_point_index, _nativeExamined);
            // Focus is keyed by object and hit index, with the examined state as its level, so a
            // change to either one is spoken.
            bool focused = _feedback.Focus(_object + ":" + _owner.hit_point_index, _nativeExamined ? 1 : 0);
            // The first read after a new controller is spoken even if the focus has not changed,
            // and it starts with the screen title.
            if (_entryPending) { text = _runtime.Messages.Get("science.title") + "\n" + text; _entryPending = false; focused = true; }
            if (focused)
            {
                _runtime.Trace("science_focus", "object=" + _object + " hit=" + _owner.hit_point_index + " read=" + _nativeExamined);
                _runtime.Presentation.Ui(_owner, text, null);
            }
        }

        /// <summary>
        /// Clearing the focus memory makes the next read count as new, so the current point is
        /// spoken again.
        /// </summary>
        internal void Repeat()
        {
            if (CanInspect())
            {
                _feedback.Clear();
                Request();
            }
        }

        /// <summary>
        /// The direction must be 1 or -1, or ScientificPointState.Next throws. The current point
        /// comes from the native hit test, so it still works when the cursor sits on no listed
        /// point.
        /// </summary>
        internal void Navigate(int direction)
        {
            if (!CanInspect()) return;
            EnsurePoints();
            if (_points.Count == 0) { _runtime.Speech.Say(_runtime.Messages.Get("science.no-points"), false); return; }
            int actualHit = ScientificInvestigationHooks.SelectingIndex(_owner);
            int currentPoint = _points.FindIndex(candidate => candidate.Index == actualHit);
            Point selected = _points[ScientificPointState.Next(currentPoint, direction, _points.Count)];
            evidenceObjectManager manager = _owner.evidence_manager;
            AssetBundleSprite cursor = (AssetBundleSprite)Cursor.GetValue(_owner);
            Transform operate = manager.get_operate_trans;
            Vector3 position = operate.position, angles = operate.eulerAngles, originalCursor = cursor.transform.localPosition;
            float scale = manager.scale_ratio;
            Camera view = (Camera)View.GetValue(_owner);
            int queries = 0;
            bool accepted = false;
            long started = Stopwatch.GetTimestamp();
            // Set before any probe moves the cursor, and cleared in finally so Committed resumes
            // even if probing throws.
            _navigating = true;
            try
            {
                // Tries each point at most once, in the given direction. For example, with 3
                // points, current 0 and direction 1, the order is 1, 2, 0.
                for (int attempt = 0; attempt < _points.Count && !accepted; attempt++)
                {
                    selected = _points[ScientificPointState.Next(currentPoint, direction, _points.Count)];
                    accepted = TryTarget(selected, view, cursor, manager, position, angles, scale, ref queries);
                    // Moves the start to the point just tried, so the next attempt moves on to the
                    // one after it.
                    currentPoint = _points.IndexOf(selected);
                }
            }
            finally
            {
                // On failure, the original posture and cursor are restored and physics is synced,
                // so the native hit test sees the restored state. On success, the model and cursor
                // stay where the probe left them.
                if (!accepted)
                {
                    SetPosture(manager, position, angles, scale);
                    cursor.transform.localPosition = originalCursor;
                    Physics.SyncTransforms();
                }
                _navigating = false;
                double milliseconds = (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency;
                _runtime.Trace("science_navigation", "object=" + _object + " target=" + selected.Index + " accepted=" + accepted + " queries=" + queries + " milliseconds=" + milliseconds.ToString("0.###", CultureInfo.InvariantCulture));
            }
            if (!accepted) { _runtime.Speech.Say(_runtime.Messages.Get("science.point-unavailable"), false); return; }
            _feedback.Clear();
            // Forgetting the hit makes the next Committed report a change, so the newly reached
            // point is announced.
            _nativeHit = int.MinValue;
        }

        /// <summary>
        /// Works in two passes, each starting from the original posture. The first tries each valid
        /// surface's bounds center and then up to 48 samples. The second turns the model so that
        /// each sample's normal faces the camera, then tries that sample. It returns true on the
        /// first probe the native hit test reports as this point.
        /// </summary>
        private bool TryTarget(Point target, Camera view, AssetBundleSprite cursor, evidenceObjectManager manager, Vector3 position, Vector3 angles, float scale, ref int queries)
        {
            SetPosture(manager, position, angles, scale);
            foreach (Surface surface in target.Surfaces)
            {
                if (!Valid(surface)) continue;
                if (TryCursor(view, cursor, surface.Collider.transform.TransformPoint(surface.Collider.sharedMesh.bounds.center), target.Index, ref queries)) return true;
                int limit = Math.Min(48, surface.Samples.Count);
                for (int index = 0; index < limit; index++)
                    if (TryCursor(view, cursor, surface.Collider.transform.TransformPoint(surface.Samples[index].Position), target.Index, ref queries)) return true;
            }
            foreach (Surface surface in target.Surfaces)
            {
                if (!Valid(surface)) continue;
                int limit = Math.Min(48, surface.Samples.Count);
                for (int index = 0; index < limit; index++)
                {
                    // Resetting first means the normal is measured against the original posture,
                    // not the rotation left by the previous sample.
                    SetPosture(manager, position, angles, scale);
                    Vector3 preferred = manager.get_operate_trans.InverseTransformDirection(surface.Collider.transform.TransformDirection(surface.Samples[index].Normal)).normalized;
                    // Converts the local normal into pitch and yaw. A normal of (0, 0, -1) gives
                    // pitch 0 and yaw 0, so the model simply takes the camera's rotation; (0, -1,
                    // 0) gives pitch 90.
                    float pitch = Mathf.Atan2(-preferred.y, -preferred.z) * Mathf.Rad2Deg;
                    float yaw = Mathf.Atan2(preferred.x, Mathf.Sqrt(preferred.y * preferred.y + preferred.z * preferred.z)) * Mathf.Rad2Deg;
                    Quaternion rotation = view.transform.rotation * Quaternion.Euler(pitch, yaw, 0);
                    SetPosture(manager, position, rotation.eulerAngles, scale);
                    if (TryCursor(view, cursor, surface.Collider.transform.TransformPoint(surface.Samples[index].Position), target.Index, ref queries)) return true;
                }
            }
            return false;
        }

        private static bool Valid(Surface surface)
        {
            return surface.Collider != null && surface.Collider.enabled && surface.Collider.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Runs only the first step of the native RequestTo coroutine, with duration 0. It throws
        /// if the coroutine finishes without yielding, and it disposes the enumerator either way.
        /// </summary>
        private static void SetPosture(evidenceObjectManager manager, Vector3 position, Vector3 angles, float scale)
        {
            IEnumerator request = manager.RequestTo(position, angles, scale, 0);
            try { if (!request.MoveNext()) throw new InvalidOperationException("Native posture commit missing."); }
            finally { IDisposable disposable = request as IDisposable; if (disposable != null) disposable.Dispose(); }
        }

        /// <summary>
        /// Projects the world target to the screen, applies the controller's horizontal ray offset,
        /// and intersects the resulting ray with the cursor's plane to get the cursor-local
        /// position. It returns false for a target behind the camera or a ray parallel to the
        /// plane.
        /// </summary>
        private bool TryCursor(Camera view, AssetBundleSprite cursor, Vector3 target, int index, ref int queries)
        {
            Vector3 screen = view.WorldToScreenPoint(target);
            if (screen.z <= 0) return false;
            screen.x -= (float)RayAdjust.GetValue(_owner);
            Ray ray = view.ScreenPointToRay(screen);
            Plane plane = new Plane(cursor.transform.parent.TransformDirection(Vector3.forward), cursor.transform.position);
            float distance;
            if (!plane.Raycast(ray, out distance)) return false;
            Vector3 local = cursor.transform.parent.InverseTransformPoint(ray.GetPoint(distance));
            Rect movable = ((RectTransform)Area.GetValue(_owner)).rect;
            Rect taboo = (Rect)Taboo.GetValue(_owner);
            float guide = (float)GuideLimit.GetValue(_owner);
            // Rejects positions outside the movable rect: the left and bottom limits come from the
            // rect's x and y, the right and top limits from half its width and height.
            if (local.x < movable.x || local.x > movable.width / 2 || local.y < movable.y || local.y > movable.height / 2) return false;
            // Rejects positions inside the controller's taboo area, measured from the guide limit
            // on the left.
            if (local.y < taboo.y && local.y > taboo.y - taboo.height && local.x > guide && local.x < taboo.x + taboo.width) return false;
            // Keeps the cursor's own depth, so only x and y move.
            local.z = cursor.transform.localPosition.z;
            cursor.transform.localPosition = local;
            // Syncs transforms so the native hit test sees the moved cursor right away, without
            // waiting a frame.
            Physics.SyncTransforms();
            queries++;
            return ScientificInvestigationHooks.SelectingIndex(_owner) == index;
        }

        /// <summary>
        /// Clears the presentation UI for the tracked controller and resets all cached model,
        /// point, cursor and focus state, so the next Ready starts fresh. The installed and
        /// disposed flags are left unchanged.
        /// </summary>
        internal void Close()
        {
            _audio.Reset();
            if (_owner != null && _runtime.Presentation != null) _runtime.Presentation.ClearUi(_owner);
            _owner = null;
            _points.Clear();
            _object = -1;
            _bundle = null;
            _model = null;
            _hitModel = null;
            _dirty = true;
            _cursor = null;
            _nativeHit = int.MinValue;
            _nativeActive = false;
            _entryPending = false;
            _feedback.Clear();
        }

        /// <summary>
        /// After this, the disposed flag makes Ready, Committed and CanInspect refuse further work.
        /// </summary>
        public void Dispose() { Close(); _disposed = true; }
    }
}
