/*
 * Tests the speech of an accessibility layer on two screens: pointing at regions of a story
 * picture, and examining points on a 3D evidence model. Each scene builder registers controllers
 * on the Game fixture, sets private fields through Game.Set and returns the controller whose
 * coroutine the test then starts. Game advances frames and taps keys. Said(ref seen) returns only
 * the lines spoken since seen was last moved on, so each assertion sees only the new speech. The
 * geometry, cycling and label-table helpers are also tested directly, without a scene. Several
 * tests end by checking that the keys go silent once the game leaves the mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Ui = Soltaza.Accessibility.Ui;
using Area = Soltaza.Accessibility.Ui.PicturePointingArea;
using Geometry = Soltaza.Accessibility.Ui.PicturePointingGeometry;

namespace Soltaza.Accessibility.Tests
{
    public class PictureScienceTests
    {
        // The stand-in camera draws one world unit as one screen pixel at this distance (60 degrees vertical).
        private static readonly float Focal = (float)(Screen.height / 2.0 / Math.Tan(Math.PI / 6));

        /// <summary>
        /// The story screen, a stage background showing the picture "bg_photo" (background 5, 1920x1080 at one pixel
        /// a unit, so the resource's 0-1000 scale is x*1.92, y*1.08 on the cursor), the cursor over it and the
        /// pointing mini game waiting to run.
        /// </summary>
        private static PointMiniGame PictureScene(float x, float y)
        {
            // The game's controllers are registered first, so the instance lookups the tests also
            // use, such as padCtrl.instance and bgCtrl.instance, find them.
            Game.Add<padCtrl>(); Game.Add<soundCtrl>(); Game.Add<fadeCtrl>(); Game.Add<keyGuideCtrl>();
            var camera = new GameObject("camera").AddComponent<Camera>();
            // The camera sits Focal in front of the origin, so world (x, y) on the background
            // lands on screen (x + 960, y + 540), as the pin comment below shows.
            camera.transform.position = new Vector3(0, 0, -Focal);
            Game.Add<systemCtrl>().system_camera = camera;
            var adv = Game.Add<advCtrl>();
            adv.body = new GameObject("body");
            adv.active = true;
            adv.sub_window_ = new SubWindow();
            // Routine 14 is the one the pointing speech follows; the second test sets no_0 to 13,
            // and the keys go silent.
            adv.sub_window_.routine_.r = new RoutineNo { no_0 = 14, no_1 = 1 };
            var bg = Game.Add<bgCtrl>();
            bg.bg_no = 5;
            ((SpriteRenderer)Game.Get(bg, "sprite_renderer_")).sprite = NamedSprite("bg_photo", 1920, 1080);
            var cursor = Game.Add<MiniGameCursor>();
            cursor.canvas = new GameObject("canvas", typeof(Canvas)).GetComponent<Canvas>();
            var parent = (RectTransform)new GameObject("cursor parent", typeof(RectTransform)).transform;
            // The cursor parent sits at y 1080, so cursor y counts down from the top: screen y 840
            // becomes cursor y 1080 - 840 = 240.
            parent.position = new Vector3(0, 1080, 0);
            Game.Set(cursor, "cursor_parent_", parent);
            cursor.cursor_position = new Vector3(x, y, 0);
            GSStatic.expl_char_work_ = new ExplCharWork();
            // The pointing game is added last, once everything it reads is in place; the caller
            // still has to start MainCoroutine.
            return Game.Add<PointMiniGame>();
        }

        private static Sprite NamedSprite(string name, float width, float height)
        {
            // The sprite has no texture; the scenes use its rect size, centred pivot, one pixel
            // per unit and name.
            Sprite sprite = Sprite.Create(null, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), 1f);
            sprite.name = name;
            return sprite;
        }

        [Fact]
        public void PicturePointingIntroducesThePictureFollowsTheCursorAndJumpsBetweenRegions()
        {
            using (var game = new Game())
            {
                // Cursor (850, 700) is inside the parked car, whose right edge is at cursor x 864,
                // so the introduction names the car.
                PointMiniGame point = PictureScene(850, 700);
                var pin = new GameObject("pin").AddComponent<SpriteRenderer>();
                pin.sprite = NamedSprite("icon_pin", 100, 100);
                pin.transform.position = new Vector3(700, 300, 0);   // screen (1660, 840) = cursor (1660, 240)
                Game.Set(Game.Add<GSMapIcon>(), "icons_", new[] { pin });
                GSStatic.expl_char_work_.expl_char_data_ = new[] { new ExplCharData { id = 1 } };
                point.StartCoroutine(point.MainCoroutine());
                // Four frames let the coroutine start and the introduction be spoken once.
                game.Frames(4);
                int seen = 0;
                // The introduction joins the title, the description, the markers with their screen
                // positions, the region under the cursor and the key help. Each spoken line starts
                // with "0" and a tab.
                Assert.Equal(new[] { "0\tPoint to the picture A photo of a street corner with a parked car, a lamp post and a shop. "
                    + "Markers: Red pin (top right) Parked car Press F1 for accessibility help, F2 to repeat the text, F4 to hear your health." },
                    game.Said(ref seen));

                // Holding the stick right carries the cursor from x 850 past 864 within two
                // frames. Releasing it and waiting two more frames lets the change be spoken once.
                padCtrl.instance.axis_pos_L = new Vector2(1, 0);         // two frames right: off the car's right edge (864)
                game.Frames(2);
                padCtrl.instance.axis_pos_L = Vector2.zero;
                game.Frames(2);
                Assert.Equal(new[] { "0\tNothing here" }, game.Said(ref seen));
                Assert.Contains("play:se156+loop", StandInPlayer.Sounds);
                Assert.Contains("oneshot:se51", StandInPlayer.Sounds);

                game.Tap(KeyCode.RightBracket);                          // from outside, forward starts at the first region
                game.Frames(2);
                Assert.Equal(new[] { "0\tParked car" }, game.Said(ref seen));
                game.Tap(KeyCode.RightBracket);
                game.Frames(2);
                Assert.Equal(new[] { "0\tLamp post" }, game.Said(ref seen));
                // The jump also moves the cursor onto the lamp post: 1152 / 1.92 = 600 and 513 /
                // 1.08 = 475 on the resource's 0-1000 scale.
                Assert.Equal(new Vector3(1152, 513, 0), MiniGameCursor.instance.cursor_position);
                Assert.Contains("oneshot:se363", StandInPlayer.Sounds);
                game.Tap(KeyCode.LeftBracket);
                game.Tap(KeyCode.LeftBracket);                           // backward wraps to the pin
                game.Frames(2);
                // Both taps are spoken in order: back from the lamp post to the car, then from the
                // car, the first region, round to the pin. This shows that markers come after the
                // picture regions.
                Assert.Equal(new[] { "0\tParked car", "0\tRed pin" }, game.Said(ref seen));

                // F2 repeats the introduction with the current region, but without the key help.
                game.Tap(KeyCode.F2);
                game.Frames(2);
                Assert.Equal(new[] { "0\tPoint to the picture A photo of a street corner with a parked car, a lamp post and a shop. "
                    + "Markers: Red pin (top right) Red pin" }, game.Said(ref seen));

                point.ResetCursorKeyType();                              // the game closes the pointing
                game.Frames(2);
                game.Tap(KeyCode.RightBracket);
                game.Frames(2);
                // After the game closes the pointing, the bracket keys no longer speak.
                Assert.Empty(game.Said(ref seen));
                Assert.DoesNotContain("UI feature isolated", game.Log());
            }
        }

        [Fact]
        public void PictureSealReplacesTheDescriptionAnUnknownPictureHasNoSpotsAndOtherRoutinesStaySilent()
        {
            using (var game = new Game())
            {
                // Cursor (300, 700) is over the car and is also the centre of the seal set up
                // below, so the same point changes from the car to the tape once the seal shows.
                PointMiniGame point = PictureScene(300, 700);
                var tape = new GameObject("tape").AddComponent<SpriteRenderer>();
                tape.sprite = NamedSprite("seal_tape", 400, 400);
                // World (-660, -160) is screen (300, 380), which is cursor (300, 700); the
                // 400-unit sprite reaches 200 each way from there.
                tape.transform.position = new Vector3(-660, -160, 0);      // cursor (100..500, 500..900), over the car
                // Because the renderer is disabled, the seal starts hidden and the car is
                // announced first.
                tape.enabled = false;
                Game.Set(bgCtrl.instance, "seal_list_", new List<bgCtrl.SealData> { new bgCtrl.SealData { id_ = 1, sprite_ = tape } });
                point.StartCoroutine(point.MainCoroutine());
                game.Frames(4);
                int seen = 0;
                // Single() requires the introduction to be one line; only the car's name inside it
                // is checked.
                Assert.Contains("Parked car", game.Said(ref seen).Single());

                // Showing seal 1 makes the tape the spot under the cursor. As a marker it wins
                // over the car beneath it, and only that change is spoken.
                bgCtrl.instance.SetSeal(1, true);
                game.Frames(2);
                Assert.Equal(new[] { "0\tPolice tape" }, game.Said(ref seen));
                game.Tap(KeyCode.F2);
                game.Frames(2);
                // With the seal shown, the description and the marker list both change. The tape
                // at cursor (300, 700) reads as middle left, just as the pin at (1660, 240) read
                // as top right.
                Assert.Equal(new[] { "0\tPoint to the picture The same photo, with police tape around the car. Markers: Police tape (middle left) Police tape" },
                    game.Said(ref seen));
                game.Tap(KeyCode.RightBracket);                              // the car is hidden: lamp, shop, tape remain
                game.Tap(KeyCode.RightBracket);
                game.Frames(2);
                // Forward from the tape wraps to the lamp post and then to the shop door. The
                // hidden car is no longer a region, and the tape, a marker, comes last.
                Assert.Equal(new[] { "0\tLamp post", "0\tShop door" }, game.Said(ref seen));

                bgCtrl.instance.SetSprite(6, false);                         // a background the resource does not describe
                game.Frames(2);
                game.Tap(KeyCode.RightBracket);
                // The new background is announced with no description and nothing under the
                // cursor. The forward key then reaches no spot, even though the tape is still
                // shown.
                Assert.Equal(new[] { "0\tPoint to the picture Picture without a description Nothing here", "0\tNo reachable spot" },
                    game.Said(ref seen));

                advCtrl.instance.sub_window_.routine_.r.no_0 = 13;           // the sub window left the pointing routine
                game.Tap(KeyCode.F2);
                game.Tap(KeyCode.LeftBracket);
                game.Frames(2);
                // Outside routine 14, both the repeat key and the jump keys stay silent.
                Assert.Empty(game.Said(ref seen));
            }
        }

        [Fact]
        public void PictureGeometryPrefersMarkersAndSmallAreasAndFindsAReachableAnchor()
        {
            // Each area's point is the centre of its box; Dynamic marks a marker, which the hit
            // rules below favour.
            Func<float, float, float, float, bool, Area> area = (l, t, r, b, dynamic) =>
                new Area { Left = l, Top = t, Right = r, Bottom = b, X = (l + r) / 2, Y = (t + b) / 2, Dynamic = dynamic };
            // Area 0 covers 0..100 on both axes. Areas 1 and 2 are the same 20-unit square at its
            // centre. Area 3 is a larger marker that overlaps area 0 from x 80.
            var areas = new List<Area> {
                area(0, 0, 100, 100, false), area(40, 40, 60, 60, false), area(40, 40, 60, 60, false), area(80, 0, 200, 100, true) };
            Assert.Equal(1, Geometry.Hit(areas, 50, 50));   // smaller wins, a tie keeps the first
            Assert.Equal(3, Geometry.Hit(areas, 90, 50));   // a marker beats a smaller picture area
            Assert.Equal(0, Geometry.Hit(areas, 60, 59));   // right edges are outside
            // Bottom edges are outside too: y 100 misses area 0, and x 50 is left of area 3.
            Assert.Equal(-1, Geometry.Hit(areas, 50, 100));

            float x, y;
            // The first area's own anchor (50, 50) belongs to the small one: the first grid cell it owns is used.
            Assert.True(Geometry.FindAnchor(areas, 0, (px, py) => true, out x, out y));
            // Cell centres at 10 and 30 show a 20-unit grid here, scanned along x first. (10, 10)
            // lies in area 0 alone.
            Assert.Equal(new[] { 10f, 10f }, new[] { x, y });
            // The reach test rejects x ≤ 20, so the scan moves on to the next cell in the row,
            // (30, 10).
            Assert.True(Geometry.FindAnchor(areas, 0, (px, py) => px > 20, out x, out y));
            Assert.Equal(new[] { 30f, 10f }, new[] { x, y });
            // Area 2 owns no point, because area 1 has the same size and wins every tie, so no
            // anchor exists.
            Assert.False(Geometry.FindAnchor(areas, 2, (px, py) => true, out x, out y));

            // The key guide box: points right of and below the exclusion corner are out of reach; the limits are inclusive.
            Assert.True(Geometry.Within(1920, 500, 0, 0, 1920, 1080, 1500, 900));
            // (1600, 950) is past the corner on both axes, so it falls in the box. (1920, 500)
            // passed above because the right limit is inclusive and y 500 is above the box.
            Assert.False(Geometry.Within(1600, 950, 0, 0, 1920, 1080, 1500, 900));
            // A corner of (0, 0) leaves no box, so the same point is within reach.
            Assert.True(Geometry.Within(1600, 950, 0, 0, 1920, 1080, 0, 0));
            // x -1 is left of the inclusive left limit of 0.
            Assert.False(Geometry.Within(-1, 500, 0, 0, 1920, 1080, 0, 0));

            // This Next takes the current index, the count and the direction. From no selection,
            // forward gives 0 and backward gives the last index; both ends wrap, and a count of 0
            // gives -1.
            Assert.Equal(new[] { 0, 2, 0, 1, -1 }, new[] {
                Geometry.Next(-1, 3, 1), Geometry.Next(-1, 3, -1),
                Geometry.Next(2, 3, 1), Geometry.Next(2, 3, -1),
                Geometry.Next(0, 0, 1) });
        }

        /// <summary>
        /// The lock box of the science resources, one unit wide, 5 units in front of the camera: under its hit model
        /// the keyhole (hit1) on the front, the lid (hit2) on top and the scratch (hit3) on the right side, with the
        /// meshes ScienceGeometry.xml describes. The cursor plane is 1 unit in front of the camera, one cursor unit a
        /// screen pixel; the cursor may move within a square of the given half size around the centre.
        /// </summary>
        private static scienceInvestigationCtrl ScienceScene(float reach)
        {
            Game.Add<padCtrl>(); Game.Add<soundCtrl>(); Game.Add<fadeCtrl>();
            var guide = Game.Add<keyGuideCtrl>();
            guide.active = true;
            guide.current_guide = keyGuideBase.Type.investigate_cursor;
            Game.Add<polyDataCtrl>().obj_table = new[] { new polyDataCtrl.ObjData { common_name = "ev_lockbox" } };
            var ctrl = Game.Add<scienceInvestigationCtrl>();
            ctrl.body = new GameObject("science body");
            var camera = new GameObject("science camera").AddComponent<Camera>();
            camera.transform.position = new Vector3(0, 0, -5);
            var plane = new GameObject("cursor plane").transform;
            plane.position = new Vector3(0, 0, -4);
            // A local unit on the plane is one pixel at distance 1. On a 1080-pixel screen, 85
            // units is a slope of 0.0909, so the ray meets the box front at z -0.5, 4.5 away, at y
            // ≈ 0.41: inside the lid's 0.4..0.5 and above the keyhole's 0.1.
            plane.localScale = Vector3.one / Focal;
            var cursor = new AssetBundleSprite { sprite_renderer_ = new GameObject("science cursor").AddComponent<SpriteRenderer>() };
            for (int frame = 0; frame < 4; frame++) cursor.sprite_data_.Add(NamedSprite("cursor" + frame, 64, 64));
            cursor.transform.SetParent(plane, false);
            var area = (RectTransform)new GameObject("movable area", typeof(RectTransform)).transform;
            // With reach 60 the scratch is out of reach as placed: its face at x 0.5, at best 4.7
            // units away, shows about 0.5 / 4.7 × 935 ≈ 99 pixels from the centre.
            area.sizeDelta = new Vector2(reach * 2, reach * 2);
            Game.Set(ctrl, "camera_", camera);
            Game.Set(ctrl, "cursor_", cursor);
            Game.Set(ctrl, "movable_area_", area);
            var manager = Game.Add<evidenceObjectManager>();
            manager.get_operate_trans = new GameObject("operate").transform;
            var model = new GameObject("lockbox_model");
            var hit = new GameObject("lockbox_hit");
            model.transform.SetParent(manager.get_operate_trans, false);
            hit.transform.SetParent(manager.get_operate_trans, false);
            // The keyhole box sits on the front face at z -0.5, toward the camera at z -5.
            Collider(hit, "hit1", "lockbox_keyhole", new Vector3(0, 0, -0.5f), new Vector3(0.2f, 0.2f, 0.05f));
            // The lid slab spans y 0.4..0.5 over the whole top.
            Collider(hit, "hit2", "lockbox_lid", new Vector3(0, 0.45f, 0), new Vector3(1, 0.1f, 1));
            // The thin scratch strip lies on the +x face and is seen edge on until the box turns.
            Collider(hit, "hit3", "lockbox_scratch", new Vector3(0.5f, 0, 0), new Vector3(0.02f, 0.4f, 0.6f));
            // Only the first set has a hit model. The first science test switches to plain_model
            // to get a model without points.
            Game.Set(manager, "evidences_", new List<StModelSet> {
                new StModelSet { model_ = model, hit_ = hit, active = true, obj_id = 0 },
                new StModelSet { model_ = new GameObject("plain_model"), obj_id = 0 } });
            // One MoveNext steps the RequestTo enumerator once, outside any frame loop.
            manager.RequestTo(Vector3.zero, Vector3.zero, 1, 0).MoveNext();
            ctrl.evidence_manager = manager;
            return ctrl;
        }

        private static void Collider(GameObject owner, string name, string mesh, Vector3 center, Vector3 size)
        {
            var part = new GameObject(name);
            part.transform.SetParent(owner.transform, false);
            var collider = part.AddComponent<MeshCollider>();
            // The mesh has no triangles; it carries only a name, a vertex count of 24 and bounds
            // centred on the point.
            collider.sharedMesh = new Mesh { name = mesh, vertexCount = 24, bounds = new Bounds(center, size) };
        }

        private static void PointAt(scienceInvestigationCtrl ctrl, float x, float y)
        {
            ((AssetBundleSprite)Game.Get(ctrl, "cursor_")).transform.localPosition = new Vector3(x, y, 0);
        }

        [Fact]
        public void ScienceNamesThePointUnderTheCursorAndPlacesTheCursorOnTheNextPoint()
        {
            using (var game = new Game())
            {
                scienceInvestigationCtrl ctrl = ScienceScene(960);
                ctrl.StartCoroutine(ctrl.StateMainInputCoroutine());       // the cursor rests on the keyhole
                game.Frames(3);
                int seen = 0;
                // The first line joins the mode title and the point under the cursor.
                Assert.Equal(new[] { "0\tScientific investigation Keyhole" },
                    game.Said(ref seen));
                PointAt(ctrl, 0, 85);                                        // the lid's front edge
                game.Frames(3);
                PointAt(ctrl, 300, 300);
                game.Frames(3);
                // Each move is spoken once after its frames. At (300, 300) the slope is about
                // 0.32, so the ray passes well above the box.
                Assert.Equal(new[] { "0\tLid", "0\tNothing here" }, game.Said(ref seen));
                Assert.Contains("oneshot:se363", StandInPlayer.Sounds);
                Assert.Contains("oneshot:se51", StandInPlayer.Sounds);

                // Index 2 is the scratch, so marking it checked adds ", examined" when it is
                // named.
                ctrl.checked_list.Add(2);
                game.Tap(KeyCode.LeftBracket);                               // from nothing, backward: the last point, the scratch
                game.Frames(2);
                Assert.Equal(new[] { "0\tScratch on the side, examined" }, game.Said(ref seen));
                // The jump selects the point in the controller as well as in speech.
                Assert.Equal(2, ctrl.GetSelectingCheckIndex());
                // F2 repeats only the point, without the mode title.
                game.Tap(KeyCode.F2);
                game.Frames(2);
                Assert.Equal(new[] { "0\tScratch on the side, examined" }, game.Said(ref seen));

                ctrl.evidence_manager.ChangeModel("plain_model");            // a model without points
                game.Frames(2);
                game.Tap(KeyCode.RightBracket);
                // The model change is spoken as nothing under the cursor, and forward then finds
                // no point.
                Assert.Equal(new[] { "0\tNothing here", "0\tNo points to examine" }, game.Said(ref seen));

                // After Close, the speech stops following the controller even when is_play and
                // active_cursor are set again. Moving onto the keyhole and tapping stay silent.
                ctrl.Close(false);
                ctrl.is_play = ctrl.active_cursor = true;                    // still live, but the plug-in let go of it
                PointAt(ctrl, 0, 0);
                game.Frames(3);
                game.Tap(KeyCode.RightBracket);
                Assert.Empty(game.Said(ref seen));
                Assert.DoesNotContain("UI feature isolated", game.Log());
            }
        }

        [Fact]
        public void ScienceTurnsTheModelToReachAPointAndSaysWhenTheCursorCannotReachAny()
        {
            using (var game = new Game())
            {
                scienceInvestigationCtrl ctrl = ScienceScene(60);           // the cursor keeps within 60 units of the centre
                // The cursor is placed before the coroutine starts, so the lid is the first point
                // named.
                PointAt(ctrl, 0, 85);
                ctrl.StartCoroutine(ctrl.StateMainInputCoroutine());
                game.Frames(3);
                int seen = 0;
                Assert.Equal(new[] { "0\tScientific investigation Lid" }, game.Said(ref seen));

                Game.Set(ctrl, "taboo_area_", new Rect(960, 540, 0, 1080));   // the key guide box grows over the whole screen
                Game.Set(ctrl, "guide_limit_", -960f);
                game.Tap(KeyCode.RightBracket);
                // With the whole screen forbidden, no turn brings the point into reach.
                Assert.Equal(new[] { "0\tThat point cannot be reached" }, game.Said(ref seen));
                Transform operate = ctrl.evidence_manager.get_operate_trans;
                // The box's up axis still points up, which shows every trial rotation was rolled
                // back. The selection stays on the lid, index 1.
                Assert.True(operate.TransformDirection(new Vector3(0, 1, 0)).y > 0.99f);   // the trial turns are undone
                Assert.Equal(1, ctrl.GetSelectingCheckIndex());

                Game.Set(ctrl, "taboo_area_", new Rect());
                game.Tap(KeyCode.LeftBracket);                               // lid, keyhole, scratch: backward from the lid, the scratch, out of reach as placed
                game.Frames(2);
                Assert.Equal(new[] { "0\tScratch on the side" }, game.Said(ref seen));
                // The box's local x axis now points along -z, toward the camera, so the scratch on
                // the +x face shows within 60 units.
                Assert.True(operate.TransformDirection(new Vector3(1, 0, 0)).z < -0.99f);  // its side now faces the camera
                Assert.Equal(2, ctrl.GetSelectingCheckIndex());
            }
        }

        [Fact]
        public void ScienceColliderNamesPointOrderAndLabelTables()
        {
            // "hit3" gives 2 and "hit0" gives -1; "col12" and "body" give 0, and "hit2_nuki" gives
            // -1.
            Assert.Equal(new[] { 2, 0, -1, 0, -1 }, new[] { "hit3", "col12", "hit0", "body", "hit2_nuki" }.Select(Ui.ScientificPointState.ColliderIndex));
            // This Next takes the current index, the direction and then the count. From no
            // selection, forward gives 0 and backward gives 4, and both ends wrap.
            Assert.Equal(new[] { 0, 4, 0, 3 }, new[] { Ui.ScientificPointState.Next(-1, 1, 5), Ui.ScientificPointState.Next(-1, -1, 5),
                Ui.ScientificPointState.Next(4, 1, 5), Ui.ScientificPointState.Next(4, -1, 5) });
            // Unlike the picture helper, this one throws on a zero direction or a zero count
            // instead of returning -1.
            Assert.Throws<ArgumentOutOfRangeException>(() => Ui.ScientificPointState.Next(0, 0, 5));
            Assert.Throws<ArgumentOutOfRangeException>(() => Ui.ScientificPointState.Next(0, 1, 0));

            // A point is matched by object, index, bundle and, when given, hit. It lists every
            // model it applies to and one text per culture.
            var labels = new Ui.ScientificPointLabels(Xml("<sciencePointLabels><point object='3' index='0' bundle='b' hit='h'>"
                + "<model name='m1'/><model name='m2'/><text culture='en'>Seal</text><text culture='fr'>Sceau</text></point>"
                + "<point object='3' index='1' bundle='b'><model name='m1'/><text culture='en'>Handle</text></point></sciencePointLabels>"));
            // Either listed model finds the first point, with its text in the requested culture.
            Assert.Equal("Seal", labels.Get(3, "b", "m2", "h", 0, "en"));
            Assert.Equal("Sceau", labels.Get(3, "b", "m1", "h", 0, "fr"));
            Assert.Equal("Handle", labels.Get(3, "b", "m1", "", 1, "en"));      // no hit attribute: a model without a hit model
            // A point without a hit attribute does not match a non-empty hit, and no point has
            // index 1 with hit "h".
            Assert.Null(labels.Get(3, "b", "m1", "h", 1, "en"));
            // A missing culture gives null rather than another language's text.
            Assert.Null(labels.Get(3, "b", "m1", "h", 0, "de"));
            // A null model matches no point.
            Assert.Null(labels.Get(3, "b", null, "h", 0, "en"));
            // Each bad entry is rejected on load: a negative object, blank text, two texts in one
            // culture, or the same model listed twice.
            foreach (string bad in new[] {
                "<point object='-1' index='0'><model name='m'/><text culture='en'>A</text></point>",
                "<point object='0' index='0'><model name='m'/><text culture='en'> </text></point>",
                "<point object='0' index='0'><model name='m'/><text culture='en'>A</text><text culture='en'>B</text></point>",
                "<point object='0' index='0'><model name='m'/><model name='m'/><text culture='en'>A</text></point>" })
                Assert.Throws<System.IO.InvalidDataException>(() => new Ui.ScientificPointLabels(Xml("<sciencePointLabels>" + bad + "</sciencePointLabels>")));
        }

        private static System.Xml.XmlDocument Xml(string text)
        {
            var document = new System.Xml.XmlDocument();
            // LoadXml throws on malformed text, so every snippet here is well-formed XML and only
            // the label table's own InvalidDataException is tested.
            document.LoadXml(text);
            return document;
        }
    }
}
