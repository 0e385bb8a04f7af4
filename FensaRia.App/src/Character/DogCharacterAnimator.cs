using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Windows;
using Quaternion = System.Numerics.Quaternion;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using FensaRia.Core.Characters;
using FensaRia.Core.Geometry;
using FensaRia.Core.Settings;
using FensaRia.ThreeD;

namespace FensaRia.App.Character;

/// <summary>
/// The dog character: a skinned model posed in code every frame. Each state is a looping
/// activity that plays for as long as the state holds. The tail wags on its own so the dog
/// never goes still, the ears answer the run, and the body is lowered until the paws meet
/// the floor.
/// </summary>
public sealed partial class DogCharacterAnimator : ICharacterAnimator, IOrientableCharacter
{
	private const float JumpSeconds = 0.95f;
	private const float WaveSeconds = 1.6f;

	/// <summary>
	/// Starts at a value no state uses, so the first SetState always takes effect.
	/// </summary>
	public CharacterState State { get; private set; } = (CharacterState)(-1);

	private readonly SkinnedModel _model;
	private readonly FrameworkElement _host;
	private readonly MeshGeometry3D _mesh;
	private readonly AxisAngleRotation3D _yaw = new(new Vector3D(0, 1, 0), 0);
	private readonly Stopwatch _clock = Stopwatch.StartNew();
	private readonly Pose _pose;
	private readonly Matrix4x4[] _world;
	private readonly Matrix4x4[] _skin;
	private readonly Vector3[] _positions;
	private readonly Vector3[] _normals;
	private readonly float _length;
	private readonly float _height;
	private readonly int _root, _hips, _spine, _chest, _neck, _head;
	private readonly int _earL, _earR, _tail1, _tail2, _tail3;
	private readonly int[] _f1 = new int[2], _f2 = new int[2], _f3 = new int[2];
	private readonly int[] _h1 = new int[2], _h2 = new int[2], _h3 = new int[2];
	private readonly Vector3[] _frontPaw = new Vector3[2], _hindPaw = new Vector3[2];

	private const float Deg = MathF.PI / 180f;
	private float _side = 1;

	private double _lastFrame = -1, _jumpStart = -10, _waveStart = -10;
	private bool _upright, _running, _listening;
	private float _yawDeg = 55;
	private Vector2? _pointDir, _lookDir;
	private double _stateStart;
	private double _nextSit = 6;

	// Eased envelopes.
	private float _up, _sit, _lie, _move, _gallop, _pointWeight, _jumpHeight, _tailUp;
	private Vector2 _gaze;
	private double _stride;
	private bool _sitting;
	private bool _freezeYaw;
	private readonly float _hindPawZ;

	private int _statCallbacks, _statFrames;
	private double _statCost, _statSince;
	private Point3DCollection[]? _pointBuffers;
	private Vector3DCollection[]? _normalBuffers;
	private int _buffer;

	public DogCharacterAnimator(SkinnedModel model, CharacterManifest manifest, out FrameworkElement visual)
	{
		var profile = GraphicsProfile.For(ModelCharacterAnimator.Quality,
			RenderCapability.Tier >> 16 == 0);
		if (profile.VertexBudget > 0)
			model = MeshSimplifier.Simplify(
				model, profile.VertexBudget, "Head", "EarL", "EarR");

		_model = model;
		var n = model.Nodes.Length;
		_pose = new Pose(n);
		_world = new Matrix4x4[n];
		_skin = new Matrix4x4[model.SkinJoints.Length];
		_positions = new Vector3[model.Positions.Length];
		_normals = new Vector3[model.Positions.Length];
		_length = model.BoundsMax.Z - model.BoundsMin.Z;
		_height = model.BoundsMax.Y - model.BoundsMin.Y;

		_root = model.FindNode("Root"); _hips = model.FindNode("Hips");
		_spine = model.FindNode("Spine"); _chest = model.FindNode("Chest");
		_neck = model.FindNode("Neck"); _head = model.FindNode("Head");
		_earL = model.FindNode("EarL"); _earR = model.FindNode("EarR");
		_tail1 = model.FindNode("Tail1");
		_tail2 = model.FindNode("Tail2");
		_tail3 = model.FindNode("Tail3");

		_pose.SetRest(model);
		Animator.ComputeWorld(model, _pose, _world);

		for (int k = 0; k < 2; k++)
		{
			bool left = k == 0;
			_f1[k] = model.FindNode(DogRig.Leg(true, left, 1));
			_f2[k] = model.FindNode(DogRig.Leg(true, left, 2));
			_f3[k] = model.FindNode(DogRig.Leg(true, left, 3));
			_h1[k] = model.FindNode(DogRig.Leg(false, left, 1));
			_h2[k] = model.FindNode(DogRig.Leg(false, left, 2));
			_h3[k] = model.FindNode(DogRig.Leg(false, left, 3));

			// The paw sits just past the ankle along the foot bone, a pad depth along the
			// forward axis, so the dog rests on its soles rather than on the bone points.
			_frontPaw[k] = new(0, -_world[_f3[k]].Translation.Y, 0.03f * _length);
			// The paw offset cancels the ankle's rest height, so at rest the paw point sits at
			// floor level.
			_hindPaw[k] = new(0, -_world[_h3[k]].Translation.Y, 0.03f * _length);
		}

		// The hind paws' forward position at rest; when upright the body shifts by the
		// difference so the haunches stay under it.
		_hindPawZ = _world[_h3[0]].Translation.Z + _hindPaw[0].Z;

		_mesh = ModelCharacterAnimator.BuildMesh(model);
		visual = _host = BuildViewport(model, _mesh, _yaw,
			(double)manifest.Width / manifest.Height, profile);

		UpdateFrame(true);
		_host.Loaded += (_, _) => CompositionTarget.Rendering += OnRendering;
		_host.Unloaded += (_, _) => CompositionTarget.Rendering -= OnRendering;
	}

	public void SetState(CharacterState state)
	{
		if (state == State) return;
		State = state;
		_stateStart = Now;
		if (state == CharacterState.Jumping) _jumpStart = Now;
		if (state != CharacterState.Idle) _sitting = false;
		// Each state change reschedules the next idle sit for 5 to 13 seconds later.
		_nextSit = Now + 5 + Random.Shared.NextDouble() * 8;
	}

	public void Face(Facing facing) => _side = facing == Facing.Right ? 1 : -1;
	public void SetUpright(bool upright) => _upright = upright;
	internal void ForceSit() => _sitting = true;
	public void SetRunning(bool running) => _running = running;
	public void SetListening(bool listening) => _listening = listening;
	public void LookToward(Vector2? screenDirection) => _lookDir = screenDirection;

	public void PointToward(Vector2? screenDirection)
	{
		// A direction must be longer than one unit to count; shorter or null input clears
		// pointing.
		_pointDir = screenDirection is { } direction && direction.LengthSquared() > 1f
			? Vector2.Normalize(direction) : null;
		// A nearly vertical direction leaves the facing side as it was, so pointing up or down
		// does not flip the dog.
		if (_pointDir is { } p && MathF.Abs(p.X) > 0.15f)
			_side = p.X > 0 ? 1 : -1;
	}

	public bool PlayOnce(string clip)
	{
		if (clip.Equals("Jump", StringComparison.OrdinalIgnoreCase)) { _jumpStart = Now; return true; }
		if (clip.Equals("Wave", StringComparison.OrdinalIgnoreCase)) { _waveStart = Now; return true; }
		return false;
	}

	private double Now => _clock.Elapsed.TotalSeconds;

	/// <summary>
	/// Renders one settled frame: the screenshot harness's way of showing a pose that only
	/// exists after the envelopes have eased in. Time is moved to where the motion has
	/// largely played out, and the clock to where the clip's opening slice has cooled.
	/// </summary>
	internal void RenderSettled(double secondsIntoState = 1.0)
	{
		_stateStart = Now - secondsIntoState;
		bool sitting = _sitting;
		for (int i = 0; i < 40; i++)
		{
			_sitting = sitting;
			// The sit timer is pushed far ahead on every step so no random sit begins while
			// settling.
			_nextSit = Now + 100;
			Advance(0.1f);
		}
		// A jump started within the last 0.2 s is moved to mid-flight, so the settled frame shows
		// the dog in the air rather than crouched.
		if (Now - _jumpStart < 0.2) _jumpStart = Now - JumpSeconds * 0.5;
		_yawDeg = float.TryParse(
			Environment.GetEnvironmentVariable("FENSARIA_DOGYAW"), out var y) ? y : WantedYaw();
		_yaw.Angle = _yawDeg;
		_freezeYaw = true;
		UpdateFrame(true);
	}

	private void OnRendering(object? sender, EventArgs e)
	{
		if (!_host.IsVisible)
			return;
		// Frame statistics are gathered only while development tracing is on.
		if (DevTrace.File is null)
		{
			UpdateFrame();
			return;
		}

		_statCallbacks++;
		var before = Now;
		var last = _lastFrame;
		UpdateFrame();
		if (_lastFrame != last)
		{
			_statFrames++;
			_statCost += Now - before;
		}
		if (Now - _statSince >= 2)
		{
			var span = Now - _statSince;
			DevTrace.Write(
				$"animation: state={State} screen refreshes/s={_statCallbacks / span:F0} " +
				$"drawn frames/s={_statFrames / span:F0} " +
				$"cost per frame={(_statFrames == 0 ? 0 : _statCost / _statFrames * 1000):F1} ms " +
				$"vertices={_model.Positions.Length} " +
				$"render tier={RenderCapability.Tier >> 16}");
			_statCallbacks = _statFrames = 0;
			_statCost = 0;
			_statSince = Now;
		}
	}

	private void UpdateFrame(bool force = false)
	{
		var t = Now;
		var minimum = State == CharacterState.Sleeping ? 1.0 / 12.0 : 1.0 / 30.0;
		// Frames are rate limited to 30 per second, or 12 while sleeping; the 8 ms slack keeps a
		// 60 Hz refresh from skipping every other eligible tick. At 30 fps the threshold is 0.0333
		// - 0.008 = 0.0253 s.
		if (!force && t - _lastFrame < minimum - 0.008)
			return;
		// The first frame after start gets a zero step, and any later gap is capped at 0.1 s, so a
		// stall of a second or more advances the envelopes and stride by one tenth of a second
		// instead of jumping.
		var dt = _lastFrame < 0 ? 0f : (float)Math.Min(0.1, t - _lastFrame);
		_lastFrame = t;
		Advance(dt);
		BuildPose((float)t);
		Animator.ComputeWorld(_model, _pose, _world);
		Animator.ComputeSkin(_model, _world, _skin);
		Skinning.Apply(_model, _skin, _positions, _normals);
		PushMesh();
	}

	private static void Ease(ref float value, float target, float step)
		=> value += Math.Clamp(target - value, -step, step);

	private float WantedYaw()
	{
		if (WantsUpright && State != CharacterState.Sleeping)
			return _side * (State == CharacterState.Walking ? 62 : 40);
		return _side * (State == CharacterState.Walking ? 74
			: State == CharacterState.Sleeping ? 48 : 56);
	}

	// ----- pose layers -----

	/// <summary>Rolls a bone forward about the lateral axis, leaving the rest of it alone.</summary>
	private void Tilt(int bone, float degrees)
	{
		if (bone < 0 || degrees == 0)
			return;
		_pose.R[bone] = Quaternion.Normalize(Quaternion.Concatenate(
			_pose.R[bone], Quaternion.CreateFromAxisAngle(Vector3.UnitX, -degrees * Deg)));
	}

	private void Turn(int bone, float yawDegrees, float rollDegrees = 0)
	{
		if (bone < 0) return;
		var q = Quaternion.CreateFromYawPitchRoll(
			yawDegrees * Deg, 0, rollDegrees * Deg);
		_pose.R[bone] = Quaternion.Normalize(Quaternion.Concatenate(_pose.R[bone], q));
	}

	private void BuildPose(float t)
	{
		// Every frame starts from the rest pose, and each layer concatenates onto it; the order of
		// the layers below matters because the rotations compose.
		_pose.SetRest(_model);
		var tState = (float)(Now - _stateStart);
		var up = Smooth(_up);
		// Sitting fades out as the dog rises upright, so the two stances never stack on the hips.
		var sit = Smooth(_sit) * (1 - up);
		var lie = Smooth(_lie);
		var low = 1 - up;

		// ---- the stances the clips blend toward ----

		// Upright: up on the haunches, hind legs folded under, forelegs drawn in.
		Tilt(_hips, 60 * up);
		Tilt(_tail1, -84 * up);
		Tilt(_neck, -20 * up);
		Tilt(_head, -36 * up);
		for (int k = 0; k < 2; k++)
		{
			Tilt(_h1[k], -18 * up);
			Tilt(_h2[k], -88 * up);
			Tilt(_h3[k], 46 * up);
			Tilt(_f1[k], 8 * up);
			Tilt(_f2[k], -74 * up);
			Tilt(_f3[k], -30 * up);
		}

		// Sitting: behind folds, the back straightens over it, the tail tucks flat.
		Tilt(_hips, 38 * sit);
		Tilt(_neck, -12 * sit);
		Tilt(_head, -20 * sit);
		Tilt(_tail1, -74 * sit);
		Tilt(_tail2, -30 * sit);
		Tilt(_tail3, -14 * sit);
		for (int k = 0; k < 2; k++)
			Tilt(_f1[k], -38 * sit);

		// Lying: forelegs stretched forward, head and tail lowered.
		for (int k = 0; k < 2; k++)
		{
			Tilt(_f1[k], -38 * lie);
			Tilt(_f2[k], 128 * lie);
			Tilt(_f3[k], -50 * lie);
		}
		Tilt(_neck, -16 * lie);
		Tilt(_head, -4 * lie);
		Tilt(_tail1, -52 * lie);
		Tilt(_tail2, -30 * lie);

		// ---- walking and running: the gait, with the torso reading the attitude ----
		if (_move > 0.001f)
		{
			var amp = _move;
			var race = _gallop;
			var reach = (24 + 18 * race) * amp;
			var thigh = (38 + 22 * race) * amp;

			for (int k = 0; k < 2; k++)
			{
				// A runner makes its stride as a bound — both hind then both front — where a
				// walk trots the diagonals. The opposite pairs of the two gaits are half a
				// cycle apart, so blending between them by _gallop keeps the stride continuous
				// as the dog speeds up, with no pop at the walk/run boundary.
				var walkFront = _stride + k * Math.PI;
				var walkHind = _stride + (1 - k) * Math.PI;
				var gallopFront = _stride + k * 0.5;
				var gallopHind = _stride + Math.PI + k * 0.5;
				float frontLeg = (float)(walkFront + (gallopFront - walkFront) * race);
				float hindLeg = (float)(walkHind + (gallopHind - walkHind) * race);

				// Forelegs take no gait while the dog is upright, since they are drawn in.
				if (low > 0.01f)
				{
					// Only the forward half of the cosine cycle lifts the leg; the backward half
					// stays flat, giving a planted phase.
					float stepF = MathF.Max(0, MathF.Cos(frontLeg));
					Tilt(_f1[k], (reach * MathF.Sin(frontLeg) + thigh * 0.35f * stepF) * low);
					Tilt(_f2[k], -thigh * stepF * low);
					Tilt(_f3[k], -18 * stepF * amp * low);
				}
				float stepH = MathF.Max(0, MathF.Cos(hindLeg));
				// At full uprightness low is 0, so the hind legs still swing at 55 percent reach.
				float standing = low + 0.55f * up;        // the haunches still drive, less, when upright
				Tilt(_h1[k], reach * standing * MathF.Sin(hindLeg) + thigh * 0.3f * stepH);
				Tilt(_h2[k], -thigh * 0.9f * stepH);
				Tilt(_h3[k], thigh * 0.7f * stepH);
			}

			// The body rolls with the gait: back flexing and countering on the bound, twisting
			// through the spine on every step.
			var flex = MathF.Sin((float)_stride) * 9f * race * amp * low;
			Tilt(_spine, flex);
			Tilt(_hips, -flex * 0.6f);
			Tilt(_neck, -flex * 0.5f - 4 * amp * low);
			Turn(_spine, MathF.Sin((float)_stride) * 3f * amp * (1 - race), 0);
		}

		ApplyJump(t);
		ApplyAttention(t, tState, up);
		ApplyLife(t, tState, up, lie);

		if (MathF.Max(sit, lie) > 0.01f)
			FoldHindLegs();

		Ground(t, up);
	}

	/// <summary>
	/// Folds the hind legs under the body while sitting or lying, just deep enough that the
	/// hind paws come no lower than the front ones.
	/// </summary>
	private void FoldHindLegs()
	{
		// A bisection: the first pass tries no fold at all; the rest search the shallowest
		// fold at which the hind paws come no lower than the front ones.
		Span<Quaternion> saved = stackalloc Quaternion[6];
		for (int k = 0; k < 2; k++)
		{
			saved[k * 3] = _pose.R[_h1[k]];
			saved[k * 3 + 1] = _pose.R[_h2[k]];
			saved[k * 3 + 2] = _pose.R[_h3[k]];
		}

		float lo = 0, hi = 1.5f;
		// The first pass tests no fold and returns if the hind paws already sit no lower than the
		// front ones; the remaining six halve the range 0 to 1.5, ending within about 0.023 of the
		// shallowest sufficient fold.
		for (int i = 0; i < 7; i++)
		{
			float bound = i == 0 ? 0 : (lo + hi) / 2;
			for (int k = 0; k < 2; k++)
			{
				// Each pass restores the gait and stance rotations saved above before folding, so
				// folds from earlier passes never accumulate.
				_pose.R[_h1[k]] = saved[k * 3];
				_pose.R[_h2[k]] = saved[k * 3 + 1];
				_pose.R[_h3[k]] = saved[k * 3 + 2];
				Tilt(_h1[k], 52 * bound);
				Tilt(_h2[k], -112 * bound);
				Tilt(_h3[k], 60 * bound);
			}

			// World matrices must be recomputed before measuring, because the paw heights depend
			// on the rotations just written.
			Animator.ComputeWorld(_model, _pose, _world);
			float front = MathF.Min(
				Vector3.Transform(_frontPaw[0], _world[_f3[0]]).Y,
				Vector3.Transform(_frontPaw[1], _world[_f3[1]]).Y);
			float hind = MathF.Min(
				Vector3.Transform(_hindPaw[0], _world[_h3[0]]).Y,
				Vector3.Transform(_hindPaw[1], _world[_h3[1]]).Y);
			if (i == 0)
			{
				if (hind >= front) return;
			}
			else if (hind < front) lo = bound;
			else hi = bound;
		}
	}

	private static float Smooth(float x) => x * x * (3 - 2 * x);

	// ----- one-shot clips -----

	private void ApplyJump(float t)
	{
		// Before the first jump, _jumpStart is -10, so the phase is far past 1 and the clip does
		// nothing.
		var phase = (float)((Now - _jumpStart) / JumpSeconds);
		if (phase < 0 || phase >= 1) { _jumpHeight = 0; return; }

		// Crouch, push off, fly, then land crouched. The forelegs' and hips' part fades out
		// while the dog is upright.
		float crouch = phase < 0.24f ? MathF.Sin(phase / 0.24f * MathF.PI / 2)
			: phase > 0.84f ? MathF.Sin((1 - phase) / (1 - 0.84f) * MathF.PI / 2) * 0.7f
			: MathF.Max(0, 1 - (phase - 0.24f) * 9f);
		float air = phase <= 0.24f || phase >= 0.84f ? 0
			: (phase - 0.24f) / (0.84f - 0.24f);
		// A parabola peaking at 1 mid-flight; lift at air 0.5 is 4 × 0.5 × 0.5 = 1, so the peak
		// height is 0.36 of the model's height.
		float lift = 4f * air * (1 - air);
		_jumpHeight = lift * 0.36f * _height;

		var amp = 1 - Smooth(_up);
		for (int k = 0; k < 2; k++)
		{
			Tilt(_f1[k], (-22 * crouch + 46 * lift) * amp);
			Tilt(_f2[k], (-44 * crouch - 70 * lift) * amp);
			Tilt(_h1[k], 30 * crouch - 34 * lift);
			Tilt(_h2[k], -62 * crouch + 22 * lift);
			Tilt(_h3[k], 34 * crouch + 26 * lift);
		}
		Tilt(_hips, (air > 0 ? 16 * MathF.Cos(air * MathF.PI) : 0) * amp);
		Tilt(_tail1, -46 * lift);
	}

	/// <summary>
	/// Upright acting: the head while thinking, speaking and listening, the wave, and a
	/// foreleg pointing where the character is asked to point.
	/// </summary>
	private void ApplyAttention(float t, float tState, float up)
	{
		if (up > 0.05f)
		{
			switch (State)
			{
				case CharacterState.Thinking:
					Tilt(_head, MathF.Sin(t * 7f) * 4 * up);
					Tilt(_f2[0], MathF.Sin(t * 3.1f) * 14 * up);
					Tilt(_f2[1], MathF.Sin(t * 3.1f + 2f) * 14 * up);
					break;
				case CharacterState.Talking:
					Turn(_head, 0, 16 * up * MathF.Min(1, tState * 3));
					Tilt(_head, 6 * up);
					break;
			}

			if (_listening)
				Turn(_head, 0, -14 * up);

			float h = (float)((Now - _waveStart) / WaveSeconds);
			if (h >= 0f && h < 1f)
			{
				float w = MathF.Sin(h * MathF.PI);
				int paw = _side > 0 ? 0 : 1;
				Tilt(_f1[paw], 70 * w * up);
				Tilt(_f2[paw], (46 + MathF.Sin(h * 26) * 22) * w * up);
			}
		}

		if (_pointWeight > 0.01f && _pointDir is { } d)
		{
			// The direction arrives in screen space; the aim works in model space.
			var modelDir = new Vector3(d.X,
				Math.Clamp(-d.Y, -0.8f, 0.9f), 0.45f);
			modelDir = Vector3.Transform(modelDir,
				Quaternion.CreateFromAxisAngle(Vector3.UnitY, -_yawDeg * Deg));
			// Points with the paw on the side of the target.
			int paw = d.X >= 0 ? 0 : 1;
			BoneAim.Aim(_model, _pose, _world, _f1[paw], _f3[paw], modelDir,
				_pointWeight * up * 0.6f);
			// Straightens the middle joint in step with the aim so the foreleg extends toward the
			// target.
			if (_f2[paw] >= 0)
				_pose.R[_f2[paw]] = Quaternion.Slerp(
					_pose.R[_f2[paw]], Quaternion.Identity, _pointWeight * up);
		}
	}

	/// <summary>
	/// The life that never stops: breathing, the tail's wag, ears that answer the stride and
	/// flick now and then, and the head following the gaze or wandering at rest.
	/// </summary>
	private void ApplyLife(float t, float tState, float up, float lie)
	{
		// Breathing: slow and deep asleep, light at rest, quicker and shallower on the move.
		float breathSpeed, breathDepth;
		if (State == CharacterState.Sleeping) { breathSpeed = 1.2f; breathDepth = 0.03f; }
		else if (_move <= 0.5f) { breathSpeed = 2.1f; breathDepth = 0.018f; }
		else { breathSpeed = 5f; breathDepth = 0.012f; }
		var breath = MathF.Sin(t * breathSpeed);
		if (_chest >= 0) _pose.S[_chest] *= new Vector3(1 + breathDepth * breath, 1 + breathDepth * breath, 1);
		if (_spine >= 0) _pose.S[_spine] *= new Vector3(1 + breathDepth * 0.6f * breath, 1 + breathDepth * 0.5f * breath, 1);

		// Tail: still in sleep, a slow swish at rest, a carried wag on the move, and a fast,
		// lifted wag when upright or jumping.
		bool excited = up > 0.5f || State == CharacterState.Jumping
			|| Now - _jumpStart < JumpSeconds + 0.6;
		float tailSpeed = State == CharacterState.Sleeping ? 0f
			: excited ? 13f : _move > 0.5f ? 6f : 2.6f;
		float tailAmp = State == CharacterState.Sleeping ? 0f : excited ? 24 : _move > 0.5f ? 10 : 7;
		var wag = MathF.Sin(t * tailSpeed);
		Ease(ref _tailUp, excited ? 1 : _move > 0.5f ? 0.55f : 0, 0.12f);
		Tilt(_tail1, -34 * _tailUp * (1 - up));
		Tilt(_tail2, -12 * _tailUp);
		Tilt(_tail3, -10 * _tailUp);
		Turn(_tail1, 0, wag * tailAmp);
		Turn(_tail2, 0, MathF.Sin(t * tailSpeed - 0.7f) * tailAmp * 0.8f);
		Turn(_tail3, 0, MathF.Sin(t * tailSpeed - 1.4f) * tailAmp * 0.7f);

		// Ears swing with the stride, flick now and then, and streamline on the run.
		float strideLag = _move * MathF.Sin((float)_stride * 2) * 7f;
		// The sine only passes 0.94 briefly each cycle of about seven seconds, giving a short
		// flick; its peak is 0.06 × 224 ≈ 13 degrees.
		float twitch = MathF.Max(0, MathF.Sin(t * 0.9f + 1f) - 0.94f) * 16 * 14;
		Turn(_earL, 0, -strideLag - twitch - 5 * _gallop);
		Turn(_earR, 0, strideLag + twitch * 0.4f + 5 * _gallop);

		if (State != CharacterState.Sleeping && _gaze.LengthSquared() > 1e-4f)
		{
			var inBody = Vector3.Transform(
				new Vector3(_gaze.X, -_gaze.Y * 0.8f, 1.2f),
				Quaternion.CreateFromAxisAngle(Vector3.UnitY, -_yawDeg * Deg));
			// The gaze is clamped to 55 degrees of yaw and from 25 down to 30 up, then split
			// between neck and head.
			float yaw = Math.Clamp(MathF.Atan2(inBody.X, inBody.Z) / Deg, -55, 55);
			float pitch = Math.Clamp(MathF.Atan2(inBody.Y,
				MathF.Sqrt(inBody.X * inBody.X + inBody.Z * inBody.Z)) / Deg, -25, 30);
			Turn(_neck, yaw * 0.4f, 0);
			Turn(_head, yaw * 0.6f, 0);
			Tilt(_head, pitch * 0.8f);
		}
		else if (State == CharacterState.Idle && lie < 0.1f)
		{
			// Awake and idle with nothing to look at, the head wanders slowly.
			Turn(_head, MathF.Sin(t * 0.45f) * 10, 0);
		}
	}

	/// <summary>
	/// Lowers the body until the lowest paw meets the floor (only the hind paws count while
	/// upright), then adds the lying lift, the gait's bounce and the jump. While upright the
	/// body also shifts so the hind paws stay where they were at rest.
	/// </summary>
	private void Ground(float t, float up)
	{
		// Grounding reads world positions after every layer, including the hind-leg fold, so it
		// must stay the last step of the pose.
		Animator.ComputeWorld(_model, _pose, _world);
		float ground = float.MaxValue;
		float hindZ = 0;
		for (int k = 0; k < 2; k++)
		{
			var f = Vector3.Transform(_frontPaw[k], _world[_f3[k]]);
			var h = Vector3.Transform(_hindPaw[k], _world[_h3[k]]);
			// While mostly upright the front paws are ignored by giving them an infinite height,
			// so only the hind paws set the floor.
			ground = MathF.Min(ground, MathF.Min(up > 0.5f ? float.MaxValue : f.Y, h.Y));
			// Averages the two hind paws' forward position; the body shifts by its offset from the
			// rest value scaled by uprightness, so the haunches stay under the raised body.
			hindZ += h.Z / 2;
		}

		// Lying raises the body a little; the gait adds a bounce that grows with the gallop.
		float lift = Smooth(_lie) * 0.07f * _height;
		float step = _move * MathF.Abs(MathF.Sin((float)_stride)) * (0.012f + 0.04f * _gallop) * _height * (1 - up);
		_pose.T[_root] += new Vector3(
			0,
			-ground + lift + step + _jumpHeight,
			(_hindPawZ - hindZ) * up * 0.6f);
	}

	/// <summary>
	/// Alternates between two retained buffers, so each frame hands the mesh a collection
	/// other than the one it holds without allocating new ones.
	/// </summary>
	private void PushMesh()
	{
		if (_pointBuffers is null)
		{
			_pointBuffers = [Filled<Point3DCollection, Point3D>(_positions.Length),
				Filled<Point3DCollection, Point3D>(_positions.Length)];
			_normalBuffers = [Filled<Vector3DCollection, Vector3D>(_positions.Length),
				Filled<Vector3DCollection, Vector3D>(_positions.Length)];
		}
		// The mesh is handed the buffer it does not hold, so assigning it registers as a change.
		_buffer ^= 1;
		var pointBuffer = _pointBuffers[_buffer];
		var normalBuffer = _normalBuffers![_buffer];
		for (int i = 0; i < _positions.Length; i++)
		{
			var p = _positions[i];
			pointBuffer[i] = new Point3D(p.X, p.Y, p.Z);
			var n = _normals[i];
			normalBuffer[i] = new Vector3D(n.X, n.Y, n.Z);
		}
		_mesh.Positions = pointBuffer;
		_mesh.Normals = normalBuffer;
	}

	/// <summary>
	/// Fills with defaults so the buffers can later be written by index.
	/// </summary>
	private static TCollection Filled<TCollection, T>(int count)
		where TCollection : ICollection<T>, new()
		where T : struct
	{
		var result = new TCollection();
		for (int i = 0; i < count; i++) result.Add(default);
		return result;
	}

	// ----- viewport -----

	private FrameworkElement BuildViewport(SkinnedModel model, MeshGeometry3D mesh,
		AxisAngleRotation3D yaw, double aspect, GraphicsProfile profile)
	{
		// A baked atlas in the file wins; a model with no image of its own keeps the body's
		// old warm tone.
		Brush brush = new SolidColorBrush(Color.FromRgb(222, 176, 110));
		if (model.BaseColorImage is { } atlasBytes)
		{
			var bmp = new BitmapImage();
			bmp.BeginInit();
			bmp.CacheOption = BitmapCacheOption.OnLoad;
			// Decoded no wider than the graphics profile asks for.
			bmp.DecodePixelWidth = profile.TextureWidth;
			bmp.StreamSource = new MemoryStream(atlasBytes);
			bmp.EndInit();
			bmp.Freeze();
			brush = new ImageBrush(bmp)
			{
				ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, 0, 1, 1),
				TileMode = TileMode.None
			};
		}
		brush.Freeze();
		var material = new MaterialGroup();
		material.Children.Add(new DiffuseMaterial(brush));
		if (profile.Shine)
			material.Children.Add(new SpecularMaterial(
				new SolidColorBrush(Color.FromArgb(22, 255, 244, 228)), 18));

		var geom = new GeometryModel3D(mesh, material);
		if (profile.BackFaces)
			geom.BackMaterial = material;
		geom.Transform = new RotateTransform3D(yaw);

		var group = new Model3DGroup();
		group.Children.Add(new AmbientLight(Color.FromRgb(170, 166, 160)));
		group.Children.Add(new DirectionalLight(Color.FromRgb(150, 146, 138),
			new Vector3D(-0.4, -0.7, -1.0)));
		if (profile.FillLight)
			group.Children.Add(new DirectionalLight(Color.FromRgb(60, 56, 52),
				new Vector3D(0.8, -0.1, 0.5)));
		group.Children.Add(geom);

		// The dog is longer than it is deep, so the frame fits the length plainly; the
		// opt-in wide frame (development only) also fits the standing height for tuning.
		bool wideFrame = Environment.GetEnvironmentVariable("FENSARIA_DOGWIDE") == "1";
		const double fov = 24;
		// The share of the frame's height left below the dog for the floor and its shadow.
		double floorShare = wideFrame ? 0.35 : 0.07;
		// The half span covers 1.3 lengths or 1.5 heights, whichever is larger; the distance then
		// fits that span across the horizontal field of view.
		double halfSpan = Math.Max(_length * 1.3, _height * 1.5) * (wideFrame ? 1.5 : 1);
		double distance = halfSpan * aspect / 2 / Math.Tan(fov * Math.PI / 360);
		var cam = new PerspectiveCamera(
			new Point3D(0, halfSpan * (0.5 - floorShare), distance),
			new Vector3D(0, 0, -1), new Vector3D(0, 1, 0), fov)
		{ NearPlaneDistance = 0.05, FarPlaneDistance = 80 };

		var vp = new Viewport3D { Camera = cam, ClipToBounds = false, IsHitTestVisible = true };
		vp.Children.Add(new ModelVisual3D { Content = group });

		var fade = new RadialGradientBrush();
		fade.GradientStops.Add(new GradientStop(Color.FromArgb(78, 0, 0, 0), 0));
		fade.GradientStops.Add(new GradientStop(Color.FromArgb(40, 0, 0, 0), 0.55));
		fade.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 1));
		fade.Freeze();
		// Drawn under the figure, sized with the control.
		var shadow = new Ellipse { Fill = fade, IsHitTestVisible = false };

		var root = new Grid();
		root.Children.Add(shadow);
		root.Children.Add(vp);
		root.SizeChanged += (_, e) =>
		{
			double w = e.NewSize.Width * 0.62;
			double h = e.NewSize.Height * 0.07;
			shadow.Width = w;
			shadow.Height = h;
			shadow.HorizontalAlignment = HorizontalAlignment.Center;
			shadow.VerticalAlignment = VerticalAlignment.Bottom;
			// The shadow's centre sits at the floor line, matching the camera's floor share.
			shadow.Margin = new Thickness(0, 0, 0, Math.Max(0, e.NewSize.Height * floorShare - h * 0.5));
		};
		return root;
	}
}
