using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using FensaRia.Core.Characters;
using FensaRia.Core.Geometry;
using FensaRia.Core.Settings;
using FensaRia.ThreeD;
using Quaternion = System.Numerics.Quaternion;

namespace FensaRia.App.Character;

/// <summary>
/// Drives a textured model made of animated bones. Each frame the active clip
/// is chosen from the manifest, translated into a pose, blended with ambient
/// motion and pointing for the current state, posed over those bones, warped
/// into a mesh and lit. Everything happens on the UI thread when the screen is
/// composited, so no second thread or dispatcher marshalling is involved.
/// </summary>
public sealed class ModelCharacterAnimator : ICharacterAnimator, IOrientableCharacter
{
    /// <summary>
    /// Advance the pose at most 30 times a second; the refresh handler skips calls that arrive
    /// sooner.
    /// </summary>
    private const double FrameSeconds = 1.0 / 30.0;   // most frames change nothing visible; 60 Hz only burns CPU
    private const float BlendSeconds = 0.3f;          // melt from the previous pose instead of snapping
    private const float FacingDegPerSecond = 300f;    // how fast the model turns to a new facing

    private readonly SkinnedModel _model;
    private readonly CharacterManifest _manifest;
    private readonly FrameworkElement _host;
    private readonly MeshGeometry3D _mesh;
    private readonly AxisAngleRotation3D _yaw = new(new Vector3D(0, 1, 0), 0);
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    private readonly Pose _pose;              // what the bones currently hold
    private readonly Pose _blendFrom;         // where those bones were when the clip last changed
    private readonly Pose _sampled;           // the clip (and blend) alone, before the procedural layers
    private readonly Matrix4x4[] _world;
    private readonly Matrix4x4[] _skin;
    private readonly Vector3[] _positions;
    private readonly Vector3[] _normals;

    private AnimationClip? _clip;
    private AnimationClip? _previousClip;
    private double _clipStart;
    /// <summary>
    /// Starts well in the past, so no blend is in progress before the first clip change.
    /// </summary>
    private double _blendStart = -10;
    private double _stateStart;         // when the current state began, for gestures that ease in
    private Vector2? _pointDir;
    private float _pointWeight;
    /// <summary>
    /// Always reset to 1 or 2 by SwitchClip; PlayOnce forces it back to 1.
    /// </summary>
    private int _loopsLeft = 1;         // full playthroughs of the current clip before it may change
    private Vector2? _lookDir;   // where you are, so the head turns toward you
    private Vector2 _gaze;       // the same, but eased so the glance never snaps
    private bool _listening;
    private readonly int _spine;
    private readonly int _lKnee, _rKnee;   // knees, so the hind legs can fold
    private readonly float _height;
    private readonly float _pawRest;   // where the paw bone sits flat, measured from the rest pose
    private bool _upright;
    private double _lastFrame = -1;
    private readonly BehaviorPicker _picker = new(null, 2);
    private readonly Quaternion _headRest = Quaternion.Identity;
    private float _yawDeg = 10;             // a little angle by default
    private float _targetYawDeg = 10;

    /// <summary>
    /// Starts as a value no state has, so the first SetState call always counts as a change, even
    /// for Idle.
    /// </summary>
    public CharacterState State { get; private set; } = (CharacterState)(-1);
    /// <summary>
    /// Negative while no gesture is scheduled; otherwise it holds the clock time at which the
    /// gesture ends.
    /// </summary>
    private double _oneShotUntil = -1;   // a scheduled gesture takes over, then the state's own clip resumes
    private float _side = 1;            // which way the chest last turned

    /// <summary>Graphics quality. Set before the animator is created, as the profile is read once.</summary>
    public static GraphicsQuality Quality { get; set; }
    /// <summary>
    /// The render tier sits in the high word of RenderCapability.Tier; zero there means WPF is
    /// drawing in software.
    /// </summary>
    private static bool SoftwareRendering => (RenderCapability.Tier >> 16) == 0;
    private static GraphicsProfile Profile => GraphicsProfile.For(Quality, SoftwareRendering);

    public ModelCharacterAnimator(SkinnedModel model, CharacterManifest manifest, out FrameworkElement visual)
    {
        // A coarser copy keeps the look, the outline and the UVs. What the target machine
        // won't spare goes before the first frame is built, never off a running animation.
        var profile = Profile;
        // A budget of zero or less keeps the model at full detail. The named head bones are passed
        // to the simplifier along with the budget.
        if (profile.VertexBudget > 0)
            model = MeshSimplifier.Simplify(model, profile.VertexBudget, "Head", "headfront", "head_end");

        _model = model;
        _manifest = manifest;

        var nodes = model.Nodes.Length;
        _pose = new Pose(nodes);
        _blendFrom = new Pose(nodes);
        _sampled = new Pose(nodes);
        _world = new Matrix4x4[nodes];
        _skin = new Matrix4x4[model.SkinJoints.Length];
        _positions = new Vector3[model.Positions.Length];
        _normals = new Vector3[model.Positions.Length];

        _hips = model.FindNode("Hips");
        _head = model.FindNode("Head");
        _rArm = model.FindNode("RightArm");
        _rHand = model.FindNode("RightHand");
        _lArm = model.FindNode("LeftArm");
        _lHand = model.FindNode("LeftHand");
        _lUpLeg = model.FindNode("LeftUpLeg");
        _lFoot = model.FindNode("LeftFoot");
        _rUpLeg = model.FindNode("RightUpLeg");
        _rFoot = model.FindNode("RightFoot");
        var upper = model.FindNode("Spine02");
        // Prefers the upper spine bone and falls back to the plain spine. The result stays -1 when
        // neither exists, which turns breathing off.
        _spine = upper >= 0 ? upper : model.FindNode("Spine");
        _height = model.BoundsMax.Y - model.BoundsMin.Y;

        // Pose the skeleton at rest once here, so the paw height and head orientation below are
        // measured from the bind pose and not from any clip.
        _pose.SetRest(model);
        Animator.ComputeWorld(model, _pose, _world);
        // Without a left foot bone the bottom of the bounds serves as the ground height for the
        // all-fours correction.
        _pawRest = _lFoot >= 0 ? _world[_lFoot].Translation.Y : model.BoundsMin.Y;
        _lKnee = model.FindNode("LeftLeg");
        _rKnee = model.FindNode("RightLeg");

        // keep the head's rest orientation free of whichever bone drives it,
        // so tilting the head always lifts the nose in every working pose
        if (_head >= 0)
            Matrix4x4.Decompose(_world[_head], out _, out _headRest, out _);

        _mesh = BuildMesh(model);
        visual = _host = BuildViewport(model, _mesh, _yaw, (double)manifest.Width / manifest.Height, profile);

        // Forcing the frame skips the frame-rate gate, so the mesh gets positions and normals
        // before it is first shown.
        UpdateFrame(force: true);        // lit correctly the moment it appears

        // The pose advances each time the screen is composited rather than from a timer
        // on a second thread. While the visual is unloaded the handler is detached.
        _host.Loaded += (_, _) => CompositionTarget.Rendering += OnRendering;
        // Detaching on unload keeps the static Rendering event from holding this animator alive.
        _host.Unloaded += (_, _) => CompositionTarget.Rendering -= OnRendering;
    }

    public void SetState(CharacterState state)
    {
        if (state == State)
            return;

        State = state;
        // The state clock restarts only on a real state change, so gestures that ease in, such as
        // the answering arms, begin from zero.
        _stateStart = Now;
        // A new state cancels any gesture that was still scheduled.
        _oneShotUntil = -1;
        SwitchClip(ChooseClip(state));
    }

    private AnimationClip? ChooseClip(CharacterState state)
    {
        // Only manifest entries that the model actually contains are offered to the picker.
        var available = _manifest.AnimationsFor(state).Where(_model.Clips.ContainsKey).ToList();
        var name = _picker.Pick(state.ToString(), available);
        // When the state offers nothing usable, fall back to any clip the model has, or to null
        // when it has none.
        if (name == null)
            return _model.Clips.Values.FirstOrDefault();
        return _model.Clips[name];
    }

    private void SwitchClip(AnimationClip? clip)
    {
        // The loop count is redrawn even when the same clip is picked again, so a repeated pick
        // still plays another one or two loops, counted from its current playthrough.
        _loopsLeft = Random.Shared.Next(1, 3);
        if (clip == _clip)
        {
            if (clip?.Duration > 0) _clipStart = Now - (Now - _clipStart) % clip.Duration;
            return;
        }

        _previousClip = _clip;
        // Snapshot the current pose before the clip changes; the next 0.3 s melt from this
        // snapshot rather than from the old clip. The procedural layers are left out of it, since
        // every frame adds them again on top of the blend.
        _blendFrom.CopyFrom(_sampled);
        _blendStart = Now;
        _clip = clip;
        _clipStart = Now;
    }

    private double Now => _clock.Elapsed.TotalSeconds;

    /// <summary>
    /// Renders one settled frame for the snapshot harness: the state and its clip moved to
    /// <paramref name="secondsIntoState"/>, the blend finished, and the eased facing and
    /// all-fours stance stepped until they have arrived.
    /// </summary>
    internal void RenderSettled(double secondsIntoState = 1)
    {
        _stateStart = _clipStart = Now - secondsIntoState;
        _blendStart = double.NegativeInfinity;
        for (int i = 0; i < 40; i++)
        {
            _lastFrame = Now - 0.1;
            UpdateFrame(force: true);
        }
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        if (!_host.IsVisible)
            return;

        if (DevTrace.File == null)
        {
            UpdateFrame(force: false);
            return;
        }

        // Frame statistics are only gathered while a trace log is being written.
        _statCallbacks++;
        // Only frames that were actually drawn count toward the cost; calls skipped by the frame
        // gate are left out. That is why _lastFrame is compared.
        var before = Now;
        var mark = _lastFrame;
        UpdateFrame(force: false);
        if (_lastFrame != mark)
        {
            _statFrames++;
            _statCost += Now - before;
        }

        // Report every two seconds, averaged over the real span since the last report.
        if (Now - _statSince >= 2)
        {
            var span = Now - _statSince;
            DevTrace.Write(
                $"animation: state={State} screen refreshes/s={_statCallbacks / span:F0} drawn frames/s={_statFrames / span:F0} " +
                $"cost per frame={(_statFrames == 0 ? 0 : _statCost / _statFrames * 1000):F1} ms vertices={_model.Positions.Length} " +
                $"render tier={RenderCapability.Tier >> 16} gc0={GC.CollectionCount(0)} gc2={GC.CollectionCount(2)}");
            _statCallbacks = _statFrames = 0;
            _statCost = 0;
            _statSince = Now;
        }
    }

    private void UpdateFrame(bool force)
    {
        var now = Now;
        // Slow states need fewer frames; there is no point re-posing the mesh
        // more often than the motion can show.
        var frame = State == CharacterState.Idle || State == CharacterState.Thinking
            ? 0.05   // these states are a slow loop; every third refresh is enough
            : State == CharacterState.Sleeping ? 0.1 : FrameSeconds;
        // The 8 ms slack stops a refresh that arrives a little early from being skipped. For
        // example, at 60 Hz the 33 ms gate is met on every second refresh, not every third.
        if (!force && now - _lastFrame < frame - 0.008)
            return;

        // The first frame gets no time step. The step is capped at 0.1 s, so facing and the
        // all-fours ease don't jump after a stall or while hidden.
        var delta = _lastFrame < 0 ? 0 : Math.Min(0.1, now - _lastFrame);
        _lastFrame = now;

        // Start every frame from the rest pose. Clips only carry the joints they animate,
        // so anything left out would otherwise stay twisted from the frame before.
        _pose.SetRest(_model);

        if (_clip != null)
            Animator.Sample(_clip, (float)(now - _clipStart), _pose, _model, _hips);

        // Melt from where the skeleton was when this animation was chosen, so a state
        // change is a transition rather than a snap. Blending is done in pose space -
        // interpolating world matrices directly collapses the skeleton part way through.
        var progress = (float)((now - _blendStart) / BlendSeconds);
        // Blend only when a previous clip existed. On the very first clip there is nothing to melt
        // from.
        if (progress < 1f && _previousClip != null)
        {
            // Copy the freshly sampled pose aside, restore the snapshot, then move toward the
            // sample by the blend progress.
            var current = new Pose(_model.Nodes.Length);
            current.CopyFrom(_pose);
            _pose.CopyFrom(_blendFrom);
            _pose.BlendTowards(current, Math.Clamp(progress, 0f, 1f));
        }
        _sampled.CopyFrom(_pose);

        // A one-off clip occupies just long enough to read, then the state's own
        // animation carries on or a fresh pick is made.
        if (_oneShotUntil > 0 && now >= _oneShotUntil)
        {
            _oneShotUntil = -1;
            SwitchClip(ChooseClip(State));
        }
        else if (_oneShotUntil < 0 && _clip != null && _clip.Duration > 0 && now - _clipStart >= _clip.Duration * _loopsLeft)
        {
            // Each clip plays one or two full loops before a new one is picked,
            // but only where the state offers more than one to choose from.
            if (_manifest.AnimationsFor(State).Count(_model.Clips.ContainsKey) > 1)
                SwitchClip(ChooseClip(State));
        }

        // The order matters here: procedural motion first, then all fours, then gaze, then
        // breathing. Each layer adds to the pose left by the one before.
        ApplyProcedural((float)(now - _stateStart), (float)now);

        // Ease onto or off all fours depending on what the character is doing.
        _allFours += (WantsAllFours ? 1 : -1) * (float)delta * 2.6f;
        _allFours = Math.Clamp(_allFours, 0f, 1f);
        ApplyAllFours((float)now);

        ApplyGaze();        // after the procedural pose, so the head turns over a nod and not the reverse

        Breathe((float)now);

        // Once mostly on all fours, the model turns side-on: 76° while walking and 58° at rest,
        // toward the last chest side. Otherwise it follows the requested facing.
        var target = _allFours > 0.5f ? _side * (State == CharacterState.Walking ? 76f : 58f) : _targetYawDeg;
        // The turn is limited to 300°/s. For example, a 33 ms frame turns at most 10°.
        var step = (float)(FacingDegPerSecond * delta);
        _yawDeg += Math.Clamp(target - _yawDeg, -step, step);
        _yaw.Angle = _yawDeg;

        Animator.ComputeWorld(_model, _pose, _world);
        Animator.ComputeSkin(_model, _world, _skin);
        Skinning.Apply(_model, _skin, _positions, _normals);
        PushMesh();
    }

    private void PushMesh()
    {
        // Two buffers, written alternately, so the mesh is always handed a collection
        // other than the one it currently holds.
        if (_pointBuffers == null || _pointBuffers[0].Count != _positions.Length)
        {
            _pointBuffers = [Filled<Point3DCollection, Point3D>(_positions.Length), Filled<Point3DCollection, Point3D>(_positions.Length)];
            _normalBuffers = [Filled<Vector3DCollection, Vector3D>(_normals.Length), Filled<Vector3DCollection, Vector3D>(_normals.Length)];
        }

        // Flip between the two buffers, so the mesh is always assigned a collection other than the
        // one it holds now.
        _buffer ^= 1;
        var points = _pointBuffers[_buffer];
        var normals = _normalBuffers![_buffer];
        for (var i = 0; i < _positions.Length; i++)
        {
            var p = _positions[i];
            points[i] = new Point3D(p.X, p.Y, p.Z);
            var n = _normals[i];
            normals[i] = new Vector3D(n.X, n.Y, n.Z);
        }

        _mesh.Positions = points;
        _mesh.Normals = normals;
    }

    private static TCollection Filled<TCollection, T>(int count)
        where TCollection : ICollection<T>, new()
        where T : struct
    {
        var collection = new TCollection();
        for (var i = 0; i < count; i++)
            collection.Add(default);
        return collection;
    }

    internal static MeshGeometry3D BuildMesh(SkinnedModel model)
    {
        var uvs = new PointCollection(model.TexCoords.Length);
        foreach (var t in model.TexCoords)
            uvs.Add(new Point(t.X, t.Y));
        uvs.Freeze();

        var indices = new Int32Collection(model.Indices);
        indices.Freeze();

        // Positions and normals are written by every frame.
        return new MeshGeometry3D { TextureCoordinates = uvs, TriangleIndices = indices };
    }

    private Point3DCollection[]? _pointBuffers;
    private Vector3DCollection[]? _normalBuffers;
    private int _buffer;

    private int _statCallbacks, _statFrames;
    private double _statCost, _statSince;

    private bool _running;
    private float _allFours;
    private float _lean;

    private static FrameworkElement BuildViewport(SkinnedModel model, MeshGeometry3D mesh, AxisAngleRotation3D yaw, double aspect, GraphicsProfile profile)
    {
        // A plain colour stands in when the model ships without a texture.
        Brush atlas = new SolidColorBrush(Color.FromRgb(200, 150, 120));
        var image = model.BaseColorImage;
        if (image != null)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // Decoding at the profile's width bounds texture memory. The height scales to keep the
            // aspect ratio.
            bitmap.DecodePixelWidth = profile.TextureWidth;   // decoded at the profile's texture size
            bitmap.StreamSource = new MemoryStream(image);
            bitmap.EndInit();
            bitmap.Freeze();
            // The absolute 0..1 viewport keeps UV coordinates in texture space and not in brush
            // bounds.
            atlas = new ImageBrush(bitmap) { ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, 0, 1, 1), TileMode = TileMode.None };
        }
        atlas.Freeze();

        var body = new MaterialGroup();
        body.Children.Add(new DiffuseMaterial(atlas));
        if (profile.Shine) body.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(40, 255, 240, 225)), 25));

        var model3D = new GeometryModel3D(mesh, body);
        // Back faces reuse the body material only when the profile allows it.
        if (profile.BackFaces) model3D.BackMaterial = body;
        var center = (model.BoundsMin + model.BoundsMax) / 2f;
        var transform = new Transform3DGroup();
        // centred on x and z only; the camera frames the height
        transform.Children.Add(new TranslateTransform3D(-center.X, 0, -center.Z));
        transform.Children.Add(new RotateTransform3D(yaw));
        model3D.Transform = transform;

        var scene = new Model3DGroup();
        if (!profile.FillLight)
        {
            scene.Children.Add(new AmbientLight(Color.FromRgb(135, 128, 124)));
            scene.Children.Add(new DirectionalLight(Color.FromRgb(235, 228, 218), new Vector3D(-0.5, -0.6, -1)));
        }
        else
        {
            scene.Children.Add(new AmbientLight(Color.FromRgb(105, 100, 98)));
            scene.Children.Add(new DirectionalLight(Color.FromRgb(235, 228, 218), new Vector3D(-0.5, -0.6, -1)));
            scene.Children.Add(new DirectionalLight(Color.FromRgb(120, 105, 95), new Vector3D(0.8, -0.2, 0.6)));
        }
        scene.Children.Add(model3D);

        var height = model.BoundsMax.Y - model.BoundsMin.Y;
        var framedHeight = height * 1.3;      // body fills the window
        // The camera distance fits the framed height into a 24° field of view, scaled by the
        // window's aspect ratio.
        var distance = framedHeight * aspect / 2 / Math.Tan(24 * Math.PI / 180 / 2);

        // Camera looks straight ahead from a little below the middle of the frame.
        var camera = new PerspectiveCamera(
            new Point3D(0, model.BoundsMin.Y + framedHeight / 2 - height * 0.07, distance),
            new Vector3D(0, 0, -1), new Vector3D(0, 1, 0), 24)
        {
            NearPlaneDistance = 0.05,
            FarPlaneDistance = 50
        };

        var viewport = new Viewport3D
        {
            Camera = camera,
            ClipToBounds = false,
            IsHitTestVisible = true,
        };
        viewport.Children.Add(new ModelVisual3D { Content = scene });

        // subtle ground contact shadow so the model doesn't look floating in space
        var soles = (framedHeight / 2 - (framedHeight / 2 - height * 0.07)) / framedHeight;  // feet fraction of height
        var shadow = new RadialGradientBrush();
        shadow.GradientStops.Add(new GradientStop(Color.FromArgb(70, 0, 0, 0), 0));
        shadow.GradientStops.Add(new GradientStop(Color.FromArgb(38, 0, 0, 0), 0.55));
        shadow.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 1));
        shadow.Freeze();
        var shadowEllipse = new Ellipse { Fill = shadow, IsHitTestVisible = false };
        var host = new Grid();
        host.Children.Add(shadowEllipse);
        host.Children.Add(viewport);
        host.SizeChanged += (_, e) =>
        {
            // placed with a Margin computed from the actual viewport height
            var w = e.NewSize.Width * 0.5;
            var h = e.NewSize.Height * 0.075;
            shadowEllipse.Width = w;
            shadowEllipse.Height = h;
            shadowEllipse.HorizontalAlignment = HorizontalAlignment.Center;
            shadowEllipse.VerticalAlignment = VerticalAlignment.Bottom;
            // Lifts the ellipse so its centre sits near the soles. It is clamped at zero so a
            // small window never gets a negative margin.
            shadowEllipse.Margin = new Thickness(0, 0, 0, Math.Max(0, e.NewSize.Height * (soles + 0.012) - h * 0.5));
        };
        return host;
    }

    private readonly int _hips, _head, _rArm, _rHand, _lArm, _lHand;
    private readonly int _lUpLeg, _lFoot, _rUpLeg, _rFoot;

    public void Face(Facing facing)
    {
        // Also records the side for the all-fours facing.
        _targetYawDeg = facing == Facing.Right ? 55 : -55;
        _side = facing == Facing.Right ? 1 : -1;
    }

    public void SetUpright(bool upright) => _upright = upright;

    public void SetRunning(bool running) => _running = running;

    /// <summary>Idle or walking on all fours, unless held upright, listening, pointing or playing a gesture.</summary>
    private bool WantsAllFours => (State == CharacterState.Idle || State == CharacterState.Walking)
                                  && !_upright && !_listening && _pointDir == null && _oneShotUntil <= 0;

    /// <summary>Bends the body onto all fours by the eased share of the transition.</summary>
    private void ApplyAllFours(float t)
    {
        // Smoothstep of the transition share. For example, _allFours = 0.5 gives 0.5, and _allFours = 0.25
        // gives about 0.16.
        var amount = _allFours * _allFours * (3f - 2f * _allFours);
        if (amount <= 0.001f || _hips < 0)
            return;

        var walking = State == CharacterState.Walking;
        var pace = _running ? 15f : 9f;
        var swing = !walking ? 0f : _running ? 0.75f : 0.42f;
        var phase = MathF.Sin(t * pace);
        var left = phase;
        // At a run both front legs share the same phase; at a walk they alternate.
        var right = _running ? phase : -phase;

        // At a walk the legs move in diagonal pairs; at a run the front pair
        // and the hind pair each move together.
        var leftHind = -phase;
        var rightHind = _running ? -phase : phase;

        // Tip the body forward onto the front legs, rocking a little at a run.
        var pitch = 1.22f + _lean + (walking && _running ? 0.1f * MathF.Cos(t * pace) : 0);
        BoneAim.RotateWorld(_model, _pose, _world, _hips,
            Quaternion.CreateFromAxisAngle(Vector3.UnitX, pitch * amount), 1f);

        // Front legs reach down, hind legs fold under the body.
        Aim(_lArm, _lHand, new Vector3(0.05f, -1, 0.12f + swing * left), amount);
        Aim(_rArm, _rHand, new Vector3(-0.05f, -1, 0.12f + swing * right), amount);
        Aim(_lUpLeg, _lKnee, new Vector3(0, -0.8f, 0.6f + swing * 0.6f * leftHind), amount);
        Aim(_rUpLeg, _rKnee, new Vector3(0, -0.8f, 0.6f + swing * 0.6f * rightHind), amount);
        Aim(_lKnee, _lFoot, new Vector3(0, -1, -0.5f + swing * 0.5f * leftHind), amount);
        Aim(_rKnee, _rFoot, new Vector3(0, -1, -0.5f + swing * 0.5f * rightHind), amount);

        // Keeps the nose level instead of following the tipped chest.
        if (_head >= 0)
        {
            Animator.ComputeWorld(_model, _pose, _world);
            var parent = _model.Nodes[_head].Parent;
            var inherited = Quaternion.Identity;
            if (parent >= 0)
                Matrix4x4.Decompose(_world[parent], out _, out inherited, out _);
            // Rest orientation with a slight upward nose, expressed in the parent bone's space by
            // removing the inherited rotation.
            var levelled = Quaternion.Concatenate(Quaternion.Concatenate(_headRest,
                    Quaternion.CreateFromAxisAngle(Vector3.UnitX, -0.12f)),
                Quaternion.Inverse(inherited));
            _pose.R[_head] = Quaternion.Slerp(_pose.R[_head], Quaternion.Normalize(levelled), 0.85f * amount);
        }

        // Bring the lowest paw back to where the paws rest on the ground.
        Animator.ComputeWorld(_model, _pose, _world);
        var sole = float.MaxValue;
        foreach (var b in new[] { _lHand, _rHand, _lFoot, _rFoot })
            if (b >= 0)
                sole = MathF.Min(sole, _world[b].Translation.Y);
        // No paw bones were found, so there is no ground to settle onto.
        if (sole == float.MaxValue)
            return;

        // Lean with the difference in height between front and hind paws.
        if (_lHand >= 0 && _rHand >= 0 && _lFoot >= 0 && _rFoot >= 0)
        {
            var front = (_world[_lHand].Translation.Y + _world[_rHand].Translation.Y) / 2f;
            var feet = (_world[_lFoot].Translation.Y + _world[_rFoot].Translation.Y) / 2f;
            // The lean accumulates across frames and stays within -0.3..0.5 radians, so it cannot
            // run away.
            _lean = Math.Clamp(_lean + ((front - feet) / _height) * 0.8f, -0.3f, 0.5f);
        }

        // While walking the hips bob a little with the stride; the body also moves back slightly.
        var lift = walking ? MathF.Abs(MathF.Cos(t * pace)) * (_running ? 0.06f : 0.015f) * _height : 0;
        var raise = new Vector3(0, _pawRest - sole + lift, -0.2f * _height * amount);
        var hipsParent = _model.Nodes[_hips].Parent;
        // The lift is worked out in world space and carried into the hips' parent space before it
        // is added. When the matrix cannot be inverted, the world-space value is used.
        if (hipsParent >= 0 && Matrix4x4.Invert(_world[hipsParent], out var unparent))
            raise = Vector3.TransformNormal(raise, unparent);
        _pose.T[_hips] += raise;
    }

    /// <summary>Extends an arm to point at the given screen direction (+x right, +y up). Null = relaxed.</summary>
    public void PointToward(Vector2? screenDirection)
    {
        // Directions of length 1 or less count as no direction at all, so a tiny offset never
        // raises an arm.
        _pointDir = screenDirection is { } d && d.LengthSquared() > 1f
            ? Vector2.Normalize(d)
            : null;

        // turn toward the side pointed at, and keep a little angle at rest
        if (_pointDir is { } p)
            _targetYawDeg = p.X >= 0 ? 25f : -25f;
        else
            _targetYawDeg = 10f;
    }

    /// <summary>Transient animations that play once over whatever the state is doing.</summary>
    public bool PlayOnce(string clip)
    {
        // Fails for an unknown clip, or for one that is already playing.
        if (!_model.Clips.TryGetValue(clip, out var one) || _clip == one)
            return false;

        SwitchClip(one);
        _loopsLeft = 1;
        // The gesture lasts exactly one playthrough, then UpdateFrame picks the state's clip
        // again.
        _oneShotUntil = Now + one.Duration;
        return true;
    }

    /// <summary>Faces forward while listening and turns back to the resting angle
    /// afterwards, unless an arm is pointing.</summary>
    public void SetListening(bool listening)
    {
        _listening = listening;
        if (listening && _pointDir == null) _targetYawDeg = 0f;
        else if (!listening && _pointDir == null) _targetYawDeg = 10f;
    }

    public void LookToward(Vector2? screenDirection) => _lookDir = screenDirection;

    private void ApplyProcedural(float tState, float t)
    {
        // A clip counts as authored for this state when it is not one of the idle clips. Authored
        // clips suppress the synthetic motion below.
        bool authored = _clip != null && State != CharacterState.Idle
            && !_manifest.AnimationsFor(CharacterState.Idle).Contains(_clip.Name, StringComparer.OrdinalIgnoreCase);

        switch (State)
        {
            case CharacterState.Walking:
                if (!authored)
                {
                    // pacing paws: legs swing in alternation, hips bob with each step
                    var phase = MathF.Sin(t * 9);
                    Aim(_lUpLeg, _lFoot, new Vector3(0, -1, 0.45f * phase), 0.9f);
                    Aim(_rUpLeg, _rFoot, new Vector3(0, -1, -0.45f * phase), 0.9f);
                    Aim(_lArm, _lHand, new Vector3(0.15f, -1, -0.4f * phase), 0.8f);
                    Aim(_rArm, _rHand, new Vector3(-0.15f, -1, 0.4f * phase), 0.8f);
                    if (_hips >= 0) _pose.T[_hips] += new Vector3(0f, MathF.Abs(phase) * 0.03f, 0f);
                }
                break;

            case CharacterState.Checking:
                if (!authored)
                    Nod(MathF.Sin(t * 7) * 0.05f);
                break;

            case CharacterState.Thinking:
                Nod(-0.12f, 0.12f);
                break;

            case CharacterState.Sleeping:
                Nod(0.35f);
                break;

            case CharacterState.Talking:
                if (!authored)
                {
                    var a = Math.Min(1f, tState * 4f);
                    Aim(_lArm, _lHand, new Vector3(0.30f, -0.25f, 0.9f), a);
                    Aim(_rArm, _rHand, new Vector3(-0.30f, -0.25f, 0.9f), a);
                    // light bounce reads like speaking even with still arms
                    if (_hips >= 0) _pose.T[_hips] += new Vector3(0f, MathF.Max(0f, MathF.Sin(tState * 10)) * 0.08f, 0f);
                }
                break;
        }

        // The point weight changes by at most 0.12 per drawn frame, so raising or lowering an arm
        // takes about 8 frames.
        _pointWeight += Math.Clamp((State is CharacterState.Checking or CharacterState.Pointing && _pointDir != null ? 1f : 0f) - _pointWeight, -0.12f, 0.12f);
        if (_pointWeight > 0.01f && _pointDir is { } p)
        {
            // screen → toward the reader in front of the model
            var tip = new Vector3(p.X, Math.Clamp(-p.Y, -0.9f, 0.12f), 0.35f);

            // compensate for the model yawing, or the gesture points the wrong way
            // because the mesh rotation is applied afterwards
            tip = Vector3.Transform(tip, Quaternion.CreateFromAxisAngle(Vector3.UnitY, -_yawDeg * MathF.PI / 180f));

            // Uses the arm on the side of the target: the right arm for targets to the left, the
            // left arm otherwise.
            if (p.X < 0) Aim(_rArm, _rHand, tip, _pointWeight);
            else Aim(_lArm, _lHand, tip, _pointWeight);
        }
    }

    private void Breathe(float t)
    {
        if (_spine < 0)
            return;

        // The spine both opens and tips with each breath: quicker while walking or
        // answering, slow and deep while asleep.
        var (rate, amount) = State switch
        {
            CharacterState.Walking or CharacterState.Talking => (3.2f, 0.012f),
            CharacterState.Sleeping => (1.1f, 0.022f),
            _ => (1.9f, 0.014f),
        };
        var phase = MathF.Sin(t * rate);
        // Sideways and front-back scaling in step; the front-back share is 1.4 times larger.
        _pose.S[_spine] *= new Vector3(1f + amount * phase, 1f, 1f + amount * 1.4f * phase);
        var rise = Quaternion.CreateFromYawPitchRoll(0f, -amount * 0.6f * phase, 0f);
        _pose.R[_spine] = Quaternion.Normalize(Quaternion.Concatenate(rise, _pose.R[_spine]));
    }

    private void Aim(int bone, int tip, Vector3 dir, float weight)
        => BoneAim.Aim(_model, _pose, _world, bone, tip, dir, weight);

    /// <summary>Turns chest and head towards where the point of interest is.</summary>
    private void ApplyGaze()
    {
        // The head is left alone while walking or asleep, so the gait and the sleeping nod stay
        // intact.
        if (_head < 0 || State is CharacterState.Walking or CharacterState.Sleeping)
            return;

        // A pointing direction wins over where you are.
        var direction = _pointDir ?? (_lookDir is { } d && d.LengthSquared() > 1f
            ? Vector2.Normalize(d)
            : Vector2.Zero);

        // Eased so the glance carries over and winds back rather than tracking a
        // cursor at refresh rate, which would read as nervousness.
        _gaze = Vector2.Lerp(_gaze, direction, 0.2f);
        // While listening the gaze runs even with no target, so the listening nod still applies.
        if (_gaze.LengthSquared() < 1e-4f && !_listening)
            return;

        var look = Vector3.Transform(new Vector3(_gaze.X, -_gaze.Y * 0.8f, 1.1f),
            Quaternion.CreateFromAxisAngle(Vector3.UnitY, -_yawDeg * MathF.PI / 180f));
        var facing = BoneAim.LookRotation(look, 0.9f, 0.45f);
        // The chest takes a quarter of the turn and the head 70%, so the glance starts at the
        // shoulders.
        BoneAim.RotateWorld(_model, _pose, _world, _spine, facing, 0.25f);
        BoneAim.RotateWorld(_model, _pose, _world, _head, facing, 0.7f);

        if (_listening)
            Nod(0.04f, 0.16f);
    }

    // Composed with the sampled rotation so it layers on top of whatever the clip did.
    private void Nod(float pitch, float tilt = 0f)
    {
        if (_head < 0)
            return;

        var nod = Quaternion.CreateFromYawPitchRoll(0f, pitch, tilt);
        _pose.R[_head] = Quaternion.Normalize(Quaternion.Concatenate(nod, _pose.R[_head]));
    }

    private static Point3DCollection ToPoints(Vector3[] v)
    {
        var c = new Point3DCollection(v.Length);
        foreach (var p in v) c.Add(new Point3D(p.X, p.Y, p.Z));
        c.Freeze();
        return c;
    }

    private static Vector3DCollection ToVectors(Vector3[] v)
    {
        var c = new Vector3DCollection(v.Length);
        foreach (var n in v) c.Add(new Vector3D(n.X, n.Y, n.Z));
        c.Freeze();
        return c;
    }
}
