using System.Numerics;
using FensaRia.Core.Characters;

namespace FensaRia.App.Character;

public sealed partial class DogCharacterAnimator
{
	/// <summary>Held upright, listening, pointing, or in a state the dog acts out standing up.</summary>
	private bool WantsUpright => _upright || _listening || _pointDir is not null
		|| State is CharacterState.Thinking or CharacterState.Talking
			or CharacterState.Pointing or CharacterState.Celebrating;

	/// <summary>
	/// Moves the eased envelopes the pose layers read toward what the state and the host ask
	/// for, advances the stride, starts and ends the idle sits, and turns the body toward its
	/// wanted yaw.
	/// </summary>
	private void Advance(float dt)
	{
		bool upright = WantsUpright;
		// An idle dog sits down at _nextSit and gets up again at the next one.
		if (State == CharacterState.Idle && !upright && Now >= _nextSit)
		{
			_sitting = !_sitting;
			_nextSit = Now + (_sitting ? 8 : 5) + Random.Shared.NextDouble() * 8;
		}

		bool walking = State == CharacterState.Walking;
		Ease(ref _up, upright && State != CharacterState.Sleeping ? 1 : 0, dt * 3f);
		Ease(ref _sit, _sitting && !upright ? 1 : 0, dt * 2.5f);
		Ease(ref _lie, State == CharacterState.Sleeping ? 1 : 0, dt * 1.5f);
		Ease(ref _move, walking ? 1 : 0, dt * 4f);
		Ease(ref _gallop, walking && _running ? 1 : 0, dt * 3f);
		Ease(ref _pointWeight, _pointDir is not null ? 1 : 0, dt * 4f);

		// The gaze follows the pointing direction first, then whatever the host asked it to look at.
		Vector2 gaze = _pointDir ?? (_lookDir is { } look && look.LengthSquared() > 1f
			? Vector2.Normalize(look) : Vector2.Zero);
		Vector2 toward = gaze - _gaze;
		float reach = dt * 5f;
		_gaze = toward.Length() <= reach ? gaze : _gaze + Vector2.Normalize(toward) * reach;

		// About 1.6 strides a second walking and 2.6 galloping, only while moving.
		_stride += dt * _move * 2 * Math.PI * (1.6 + _gallop);

		if (_freezeYaw) return;
		Ease(ref _yawDeg, WantedYaw(), dt * 240f);
		_yaw.Angle = _yawDeg;
	}
}
