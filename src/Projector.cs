/*
 * Builds and drives one persistent rig of Unity objects: a textured panel showing a region of a
 * live window texture, a metal frame, a fan of light shafts from a glow disk on the wrist, and a
 * line ray with a dot where it meets the panel. The constructor creates every mesh, material and
 * child object once and destroys them again if any step throws. Each frame, Position runs first:
 * it places the panel, rebuilds the panel mesh only when the window region, scale or texture
 * changes, moves the shaft ends and smooths the aim. Intersect, ShowRay and HandInReach then read
 * that state. Hide and ResetTracking clear per-session state, and Dispose destroys what the
 * constructor made.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using Shader = UnityEngine.Shader;

namespace WristUiF
{
    internal sealed class Projector : IDisposable
    {
        /// <summary>
        /// The rig starts on this layer, and SetRecordingVisibility returns every child to it when
        /// the projection should show in recordings.
        /// </summary>
        private const int PublicLayer = 2;
        internal const float PinnedDistance = 0.7f;
        /// <summary>
        /// Each shaft owns seven consecutive entries in fanPoints: index 0 is the apex at the lamp,
        /// 1–3 lie 52% of the way toward the window, and 4–6 sit on the window's lower edge.
        /// </summary>
        private const int Shafts = 9;
        private readonly GameObject rig;
        internal readonly Transform SurfacePose;
        internal readonly Transform Plane;
        private readonly Mesh panel, fan, disk;
        private readonly Transform lamp, halo, dot;
        private readonly GameObject shafts;
        private readonly LineRenderer ray;
        private readonly Material light, rayMaterial, panelMaterial, frameMaterial;
        private readonly Texture2D rayFalloff;
        /// <summary>
        /// NameToLayer returns -1 when no layer has that name. SetRecordingVisibility rejects that
        /// value only when hiding is requested.
        /// </summary>
        private readonly int headsetLayer = LayerMask.NameToLayer("ScreenFade");
        internal readonly PanelFrame Frame = new();
        /// <summary>
        /// Shared buffer: Position writes the window-edge points, AlignLightFan writes the apex and
        /// midpoints, then pushes the whole array to the fan mesh.
        /// </summary>
        private readonly Vector3[] fanPoints = new Vector3[7 * Shafts];
        /// <summary>
        /// Values from the last panel rebuild. Position compares against them so it rebuilds the
        /// mesh only when one of them changes.
        /// </summary>
        private Rect lastBounds;
        private Vector2 lastWindowCenter;
        private float lastMeters;
        private Texture lastTexture;
        private Transform space;
        private int watchDeviceId;
        /// <summary>
        /// Stored relative to the tracking-space rotation, so rotating that space does not get
        /// smoothed as if it were hand motion.
        /// </summary>
        private Quaternion localAim;
        /// <summary>
        /// Both are false after ResetTracking. That makes the next Position snap the facing choice
        /// and the aim instead of easing them.
        /// </summary>
        private bool watchReady, aimReady;

        internal int RenderLayer => rig.layer;
        internal bool BackFacing { get; private set; }
        internal bool HasHit { get; private set; }
        internal bool HasPinnedAnchor => Frame.Placed;
        /// <summary>
        /// Unity's bool conversion is false for null or destroyed objects, so this also catches
        /// assets destroyed elsewhere.
        /// </summary>
        internal bool HasRenderAssets =>
            rig && panelMaterial && frameMaterial && Frame.Mesh && light && rayMaterial && rayFalloff &&
            panel && fan && disk;
        internal Transform Emitter => lamp;
        internal float MetersPerPixel { get; private set; }
        internal Ray Aim { get; private set; }

        internal Projector()
        {
            rig = new GameObject("Wrist UiF projector") { layer = PublicLayer };
            // Kept inactive until the first Position call has placed everything.
            rig.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(rig);
            try
            {
                var shader = Shader.Find("Universal Render Pipeline/Unlit");
                if (!shader) throw new InvalidOperationException("RUMBLE's URP unlit shader is unavailable.");
                panelMaterial = new Material(shader)
                {
                    name = "Wrist UiF projected overlay", hideFlags = HideFlags.DontUnloadUnusedAsset
                };
                // Source One with destination OneMinusSrcAlpha is premultiplied-alpha blending.
                // Depth writes are off, so the panel does not hide what is drawn behind it in the
                // transparent queue.
                panelMaterial.SetFloat("_Surface", 1);
                panelMaterial.SetFloat("_SrcBlend", (float)BlendMode.One);
                panelMaterial.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                panelMaterial.SetFloat("_SrcBlendAlpha", (float)BlendMode.One);
                panelMaterial.SetFloat("_DstBlendAlpha", (float)BlendMode.OneMinusSrcAlpha);
                panelMaterial.SetFloat("_ZWrite", 0);
                panelMaterial.SetColor("_BaseColor", Color.white);
                panelMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                panelMaterial.renderQueue = 3000;
                // Queue 3001 draws after the panel's 3000, so the shafts, emitter and dot layer on
                // top of the window.
                light = new Material(Shader.Find("UI/Default"))
                {
                    name = "Wrist UiF projection light", renderQueue = 3001,
                    hideFlags = HideFlags.DontUnloadUnusedAsset
                };
                // SurfacePose carries the stabilized pose. Plane is its child and is turned 180°
                // when viewed from behind; the frame, shafts and dot hang under Plane, while the
                // live panel stays on SurfacePose.
                SurfacePose = Child("Wrist UiF stabilized panel", rig.transform).transform;
                Plane = Child("Wrist UiF reading face", SurfacePose).transform;
                frameMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"))
                {
                    name = "UiF brushed frame", hideFlags = HideFlags.DontUnloadUnusedAsset
                };
                frameMaterial.SetColor("_BaseColor", new Color(.34f, .39f, .45f));
                frameMaterial.SetFloat("_Metallic", .4f);
                frameMaterial.SetFloat("_Smoothness", .45f);
                frameMaterial.EnableKeyword("_EMISSION");
                frameMaterial.SetColor("_EmissionColor", new Color(.045f, .055f, .065f));
                Surface("Wrist UiF frame", Plane, Frame.Mesh, frameMaterial);
                panel = new Mesh { name = "Wrist UiF live surface" };
                panel.MarkDynamic();
                // Back-face culling works with the mirrored second quad built in Position, so each
                // side shows exactly one copy that reads unmirrored.
                panelMaterial.SetFloat("_Cull", (float)CullMode.Back);
                Surface("Wrist UiF live window", SurfacePose, panel, panelMaterial);

                fan = new Mesh { name = "Watch projector shafts" };
                fan.MarkDynamic();
                // The all-zero vertices are assigned before the triangles because triangle indices
                // must refer to existing vertices.
                fan.vertices = fanPoints;
                var colors = new Color[fanPoints.Length];
                int[] shape = { 0, 2, 1, 0, 3, 2, 1, 2, 4, 4, 2, 5, 2, 3, 5, 5, 3, 6 };
                var triangles = new int[Shafts * shape.Length];
                for (int shaft = 0; shaft < Shafts; shaft++)
                {
                    int first = shaft * 7;
                    for (int i = 0; i < 7; i++)
                        colors[first + i] = new Color(1, .97f, .89f, i switch { 0 => .38f, 2 => .17f, 5 => .045f, _ => 0 });
                    // The shared 18-index shape is shifted by first so every shaft indexes its own
                    // seven vertices.
                    for (int i = 0; i < shape.Length; i++) triangles[shaft * shape.Length + i] = first + shape[i];
                }
                fan.colors = colors;
                fan.triangles = triangles;
                shafts = Surface("Wrist UiF light fan", Plane, fan, light);
                disk = GlowDisk();
                lamp = Surface("Wrist UiF emitter", rig.transform, disk, light).transform;
                // The disk's outer radius is 1, so these scales are radii in metres: 9 mm for the
                // lamp, 5.5 mm for the halo, 3.6 mm for the dot.
                lamp.localScale = Vector3.one * .009f;
                halo = Surface("Wrist UiF emitter glow", rig.transform, disk, light).transform;
                halo.localScale = Vector3.one * .0055f;
                dot = Surface("Wrist UiF pointer dot", Plane, disk, light).transform;
                dot.localScale = Vector3.one * .0036f;
                ray = Child("Wrist UiF right aim ray", rig.transform).AddComponent<LineRenderer>();
                // Rows run across the line's width. Alpha peaks at row 8 and falls to 0 at rows 0
                // and 16, for example row 4 gives SmoothStep(0,1,0.5) = 0.5, which feathers the
                // ray's edges.
                rayFalloff = new Texture2D(2, 17, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                for (int i = 0; i < 17; i++)
                {
                    float distance = 1 - Mathf.Abs(i - 8) / 8f;
                    var color = new Color(1, 1, 1, Mathf.SmoothStep(0, 1, distance));
                    rayFalloff.SetPixel(0, i, color);
                    rayFalloff.SetPixel(1, i, color);
                }
                // No mipmaps are built, and the CPU copy is released once uploaded.
                rayFalloff.Apply(false, true);
                // Copies the light material's shader and settings, then adds the falloff texture.
                rayMaterial = new Material(light)
                {
                    name = "Wrist UiF feathered aim ray", mainTexture = rayFalloff,
                    hideFlags = HideFlags.DontUnloadUnusedAsset
                };
                ray.sharedMaterial = rayMaterial;
                ray.useWorldSpace = true; ray.positionCount = 2;
                ray.startWidth = .0018f; ray.endWidth = .00105f;
                ray.startColor = new Color(.77f, .88f, 1, .28f); ray.endColor = new Color(.87f, .95f, 1, .65f);
                ray.shadowCastingMode = ShadowCastingMode.Off; ray.receiveShadows = false;
            }
            catch
            {
                // Every step in Dispose checks for null, so it can release a partly built rig
                // before the exception is rethrown.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// A new child takes its parent's layer, so objects added later match the current recording
        /// visibility.
        /// </summary>
        internal static GameObject Child(string name, Transform parent)
        {
            var child = new GameObject(name) { layer = parent.gameObject.layer };
            child.transform.SetParent(parent, false);
            return child;
        }

        private static GameObject Surface(string name, Transform parent, Mesh mesh, Material material)
        {
            var child = Child(name, parent);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return child;
        }

        /// <summary>
        /// Shares the panel material, but the property block overrides _BaseMap for this renderer
        /// only, so the live window texture is left untouched.
        /// </summary>
        internal void AddKeyboardSurface(Transform board, Mesh mesh, Texture2D atlas)
        {
            var face = Surface("Wrist UiF key faces", board, mesh, panelMaterial);
            var block = new MaterialPropertyBlock();
            block.SetTexture("_BaseMap", atlas);
            face.GetComponent<MeshRenderer>().SetPropertyBlock(block);
        }

        /// <summary>
        /// Builds 24 segments around a white centre vertex: an inner ring at radius 0.4 stays
        /// white, and an outer ring at radius 1 fades to alpha 0. Each segment has one centre
        /// triangle and two that form the fading ring quad.
        /// </summary>
        private static Mesh GlowDisk()
        {
            const int rim = 24;
            var vertices = new Vector3[1 + rim * 2];
            var colors = new Color[vertices.Length];
            var triangles = new int[rim * 9];
            colors[0] = Color.white;
            for (int i = 0; i < rim; i++)
            {
                float angle = Mathf.PI * 2 * i / rim;
                var local = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0);
                // The modulo wraps the last segment back to vertex 1. For i = 23, next is 1.
                int inner = 1 + i, outer = inner + rim, next = 1 + (i + 1) % rim;
                vertices[inner] = local * .4f; vertices[outer] = local;
                colors[inner] = Color.white; colors[outer] = new Color(.9f, .94f, 1, 0);
                int t = i * 9;
                triangles[t] = 0; triangles[t + 1] = inner; triangles[t + 2] = next;
                triangles[t + 3] = inner; triangles[t + 4] = outer; triangles[t + 5] = next + rim;
                triangles[t + 6] = inner; triangles[t + 7] = next + rim; triangles[t + 8] = next;
            }
            var mesh = new Mesh { name = "Watch light and reticle" };
            mesh.vertices = vertices;
            mesh.colors = colors;
            mesh.triangles = triangles;
            return mesh;
        }

        internal void SetRecordingVisibility(bool show)
        {
            int target = show ? PublicLayer : headsetLayer;
            if (target < 0)
                throw new InvalidOperationException("RUMBLE's headset-only ScreenFade layer is unavailable.");
            // The early return assumes all children share the rig's layer. The loop keeps that
            // true, and it includes inactive children.
            if (rig.layer == target) return;
            foreach (var transform in rig.GetComponentsInChildren<Transform>(true))
                transform.gameObject.layer = target;
        }

        internal void Position(
            WristFrame frame, LiveWindow view, PanelPlacement placement, float rayMs)
        {
            // Mirrors x and drops z to make the back copy of the panel.
            static Vector3 Reverse(Vector3 point) => new(-point.x, point.y, 0);

            // True on the first call after ResetTracking or Hide, or when the tracking space or
            // watch device changes. It bypasses both the facing hysteresis and the aim smoothing.
            bool firstWatch = !watchReady || frame.TrackingSpace != space ||
                              frame.WatchDeviceId != watchDeviceId;
            space = frame.TrackingSpace;
            watchDeviceId = frame.WatchDeviceId;
            Frame.Position(frame, placement);
            // For example, a frame 0.415 m wide gives 0.0005 m per pixel.
            MetersPerPixel = Frame.Width / 830f;
            SurfacePose.SetPositionAndRotation(Frame.Pose.position, Frame.Pose.rotation);
            if (frame.Head)
            {
                // The head view sets BackFacing with ±12 mm of hysteresis.
                float side = Vector3.Dot(frame.Head.position - SurfacePose.position, SurfacePose.forward);
                // The sign is positive when the head is on the panel's +forward side. A 5 mm
                // offset keeps the previous value; 20 mm decides it afresh.
                if (firstWatch || Mathf.Abs(side) > .012f) BackFacing = side > 0;
            }
            Plane.localRotation = BackFacing ? Quaternion.AngleAxis(180, Vector3.up) : Quaternion.identity;
            watchReady = true;
            // Toggled only on change to avoid redundant activation calls every frame.
            if (lamp.gameObject.activeSelf != frame.WatchTracked)
            {
                lamp.gameObject.SetActive(frame.WatchTracked);
                halo.gameObject.SetActive(frame.WatchTracked);
                shafts.SetActive(frame.WatchTracked);
            }
            Vector3 direction;
            if (frame.WatchTracked)
            {
                // Project from the live +Y lamp face so its nine shallow shafts intersect the window.
                direction = frame.Watch.rotation * Vector3.up;
                Vector3 emitter = frame.Watch.position + direction * .003f;
                lamp.SetPositionAndRotation(
                    emitter, Quaternion.LookRotation(direction, frame.Watch.rotation * Vector3.right));
                // Set 0.5 mm further out than the lamp and turned like the reading face.
                halo.SetPositionAndRotation(emitter + direction * .0005f, Plane.rotation);
            }

            var bounds = view.Bounds;
            // The window centre is included because Local measures from it, so moving the window
            // shifts every vertex even when the bounds are unchanged.
            bool boundsChanged = bounds != lastBounds || view.WindowRect.center != lastWindowCenter ||
                                 MetersPerPixel != lastMeters || view.Texture != lastTexture;
            if (boundsChanged)
            {
                // For example, with the centre at (400,300) and 0.0005 m/px, bounds.min (200,100)
                // maps to (-0.1,-0.1,0).
                var min = Local(bounds.min, view); var max = Local(bounds.max, view);
                Frame.Fit(min, max);
                var br = new Vector3(max.x, min.y, 0); var tl = new Vector3(min.x, max.y, 0);
                panel.vertices = new[] { min, br, max, tl, Reverse(min), Reverse(br), Reverse(max), Reverse(tl) };
                // Pixel bounds become UV coordinates by dividing by the texture size. For example,
                // x from 0 to 800 on a 1024-wide texture gives u from 0 to 0.78.
                float w = view.Texture.width, h = view.Texture.height;
                var uv0 = new Vector2(bounds.xMin / w, bounds.yMin / h);
                var uv1 = new Vector2(bounds.xMax / w, bounds.yMax / h);
                var uvRight = new Vector2(uv1.x, uv0.y); var uvTop = new Vector2(uv0.x, uv1.y);
                panel.uv = new[] { uv0, uvRight, uv1, uvTop, uv0, uvRight, uv1, uvTop };
                panel.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 6, 5, 4, 7, 6 };
                panel.RecalculateBounds();
                panelMaterial.SetTexture("_BaseMap", view.Texture);
                lastBounds = bounds; lastWindowCenter = view.WindowRect.center;
                lastMeters = MetersPerPixel; lastTexture = view.Texture;
            }
            for (int shaft = 0; shaft < Shafts; shaft++)
            {
                int first = shaft * 7;
                // Shaft columns run from 18% to 82% of the window width (0.18 + 8 × 0.08), one
                // pixel above its bottom edge.
                Vector2 column = new(view.WindowRect.xMin + view.WindowRect.width * (.18f + shaft * .08f),
                    view.WindowRect.yMin + 1);
                for (int i = -1; i <= 1; i++)
                    fanPoints[first + i + 5] = Local(
                            column + Vector2.right * (i * view.WindowRect.width * .039f), view) +
                        Vector3.forward * .001f;
            }
            // Without the watch the edge points are still stored, but the hidden fan mesh is not
            // updated.
            if (frame.WatchTracked) AlignLightFan();
            if (frame.AimTracked)
            {
                var target = Quaternion.Inverse(space.rotation) * frame.Aim.rotation;
                // Slerp only while tracking continues uninterrupted; otherwise it snaps to the new
                // direction.
                localAim = aimReady && !firstWatch && !frame.RightChanged
                    ? Quaternion.Slerp(localAim, target, Gain(rayMs, Time.unscaledDeltaTime))
                    : target;
                // Only the direction is smoothed; the origin follows the tracked position
                // directly.
                Aim = new Ray(frame.Aim.position, space.rotation * localAim * Vector3.forward);
            }
            aimReady = frame.AimTracked;
            // Activated last, after every child has been placed.
            rig.SetActive(true);
        }

        private void AlignLightFan()
        {
            // The apex is taken in Plane space because the fan mesh hangs under Plane.
            var apex = Plane.InverseTransformPoint(lamp.position);
            for (int i = 0; i < fanPoints.Length; i += 7)
            {
                fanPoints[i] = apex;
                for (int j = 1; j <= 3; j++) fanPoints[i + j] = Vector3.Lerp(apex, fanPoints[i + j + 3], .52f);
            }
            fan.vertices = fanPoints;
            fan.RecalculateBounds();
        }

        /// <summary>
        /// Frame-rate independent exponential easing. With ms = 50 and dt = 0.0111 s, the gain is 1
        /// − e^-0.222 ≈ 0.20. Zero or negative ms disables smoothing.
        /// </summary>
        private static float Gain(float ms, float dt) => ms <= 0 ? 1 : 1 - Mathf.Exp(-dt * 1000 / ms);
        internal Vector3 Local(Vector2 pixel, LiveWindow view) =>
            (pixel - view.WindowRect.center) * MetersPerPixel;

        internal bool HandInReach(WristFrame frame, FrameHands side, out bool usePlayerHand)
        {
            var hand = side == FrameHands.Left ? frame.LeftPlayerHand : frame.RightPlayerHand;
            var pose = side == FrameHands.Left ? frame.LeftHand : frame.RightHand;
            var bounds = Frame.Mesh.bounds;
            // The frame renderer sits at Plane's identity, so its mesh bounds live in Plane space.
            // A point counts as touching within 5 cm of them.
            bool Touches(Vector3 position) =>
                bounds.SqrDistance(Plane.InverseTransformPoint(position)) < .05f * .05f;
            // The player hand is used only when it lies within 12 cm (0.12² = 0.0144) of the
            // tracked pose and is itself touching.
            usePlayerHand = hand && (hand.position - pose.position).sqrMagnitude <= .0144f &&
                            Touches(hand.position);
            return usePlayerHand || Touches(pose.position);
        }

        internal bool Intersect(LiveWindow view, out Vector2 pixel, out Vector3 point)
        {
            pixel = default; point = default;
            var normal = Vector3.Dot(Aim.direction, Plane.forward);
            // A dot product near zero means the ray runs parallel to the panel.
            if (!aimReady || Mathf.Abs(normal) < .0001f) return false;
            float t = Vector3.Dot(Plane.position - Aim.origin, Plane.forward) / normal;
            // Unity's Ray normalizes its direction, so t is in metres and hits beyond 3 m or
            // behind the origin are rejected.
            if (t < 0 || t > 3) return false;
            point = Aim.GetPoint(t);
            var local = Plane.InverseTransformPoint(point);
            // This inverts Local. For example, local (0.05,-0.02) at 0.0005 m/px lies (100,-40)
            // pixels from the window centre.
            pixel = view.WindowRect.center + (Vector2)local / MetersPerPixel;
            return true;
        }

        internal void ShowRay(bool hit, Vector3 point = default)
        {
            HasHit = aimReady && hit;
            ray.enabled = aimReady;
            dot.gameObject.SetActive(aimReady && hit);
            if (!aimReady) return;
            // A miss draws a fixed 0.85 m ray.
            if (!hit) point = Aim.GetPoint(.85f);
            ray.SetPosition(0, Aim.origin); ray.SetPosition(1, point);
            // The dot moves 1 mm back toward the origin so it sits in front of the panel surface.
            if (hit) dot.SetPositionAndRotation(point - Aim.direction * .001f, Plane.rotation);
        }

        internal void ResetTracking() => watchReady = aimReady = false;

        internal void Hide()
        {
            HasHit = false;
            if (rig) rig.SetActive(false);
            ResetTracking();
            Frame.Close();
            // Clearing lastTexture forces a full panel rebuild on the next Position.
            lastTexture = null;
            if (panelMaterial) panelMaterial.SetTexture("_BaseMap", null);
        }

        public void Dispose()
        {
            // Deactivated first because Destroy takes effect later. Destroying the rig removes its
            // children and components, but meshes, materials and the texture are separate assets
            // and are destroyed one by one below, including the mesh exposed by Frame.
            if (rig) { rig.SetActive(false); UnityEngine.Object.Destroy(rig); }
            if (panel) UnityEngine.Object.Destroy(panel);
            if (fan) UnityEngine.Object.Destroy(fan);
            if (disk) UnityEngine.Object.Destroy(disk);
            if (light) UnityEngine.Object.Destroy(light);
            if (panelMaterial) UnityEngine.Object.Destroy(panelMaterial);
            if (frameMaterial) UnityEngine.Object.Destroy(frameMaterial);
            if (Frame.Mesh) UnityEngine.Object.Destroy(Frame.Mesh);
            if (rayMaterial) UnityEngine.Object.Destroy(rayMaterial);
            if (rayFalloff) UnityEngine.Object.Destroy(rayFalloff);
        }
    }
}
