using System.Numerics;
using FensaRia.Core.Geometry;

namespace FensaRia.App.Character;

/// <summary>
/// A character that can hand its orientation to the host (for example the puppy, which does
/// not turn at random on its own but follows the fox's position).
/// </summary>
public interface IOrientableCharacter
{
    /// <summary>
    /// Sets a Facing value chosen by the host, unlike PointToward and LookToward, which take a
    /// screen vector. This is how a host takes over orientation for characters that follow another
    /// character instead of turning on their own.
    /// </summary>
    void Face(Facing facing);

    /// <summary>
    /// Turns the character towards a screen direction (a unit vector, y up); null goes back to
    /// looking around. The character turns only its body, not its eyes, so that among its natural
    /// glances it seems to have noticed something.
    /// </summary>
    void PointToward(Vector2? screenDirection);

    /// <summary>
    /// Without turning the body, turns only the eyes briefly towards a screen direction and back,
    /// for a "good signal": a mere glance, gone at once, a quiet shift of attention that an onlooker
    /// notices less than in a real person. null goes back to looking around as usual.
    /// </summary>
    void LookToward(Vector2? screenDirection);

    /// <summary>
    /// The head tilt while listening to an instruction. It applies only when there is no other gaze
    /// target, and the gaze animation does not cover it.
    /// </summary>
    void SetListening(bool listening);

    /// <summary>
    /// Plays a clip once, unconditionally (a commanded animation): a user's nod script or a "good
    /// dog" praise should be seen whenever possible. Returns whether it really played, so the host
    /// can schedule it again when it was skipped.
    /// </summary>
    bool PlayOnce(string clip);

    /// <summary>
    /// Straightens the character's body into an upright stance, its height pointing up the screen;
    /// false returns to the usual pose.
    /// </summary>
    void SetUpright(bool upright);

    /// <summary>
    /// Switches to the running gait when the character sets off in a hurry; false returns to the
    /// usual gait.
    /// </summary>
    void SetRunning(bool running);
}
