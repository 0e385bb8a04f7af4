using System.Numerics;
using FensaRia.Core.Geometry;

namespace FensaRia.App.Character;

/// <summary>
/// 可把朝向交给宿主控制的角色（例如幼犬：不自行随机转向，而是跟随小狐位置）。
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
    /// 让角色朝向某个屏幕方向（单位向量，y 向上）；null 则退回目光找寻。
    /// 角色应只调整身体朝向，而不转动眼部，从而在自然扫视时模拟"看见了什么令它注意"。
    /// </summary>
    void PointToward(Vector2? screenDirection);

    /// <summary>
    /// 不转动躯干，只把眼睛短暂朝向某个屏幕方向再收回——用于"好信号"：
    /// 仅瞄一眼，转瞬即逝，是旁观者比真人更难察觉的低调注意力变化。null 退回普通找寻。
    /// </summary>
    void LookToward(Vector2? screenDirection);

    /// <summary>
    /// 正在听指令时歪一下头的姿态。仅在没有别的注视目标时生效，且不受视线动画遮盖。
    /// </summary>
    void SetListening(bool listening);

    /// <summary>
    /// 无条件播放一次（命令动画）：用户点头脚本、"乖"夸奖要尽量被看见。
    /// 返回是否真的播放了，供宿主在被跳过时重新调度。
    /// </summary>
    bool PlayOnce(string clip);

    /// <summary>
    /// 本体高度指明屏幕向上时，把角色身体姿态扶正到屏幕感的直立朝向；false 回到常态。
    /// </summary>
    void SetUpright(bool upright);

    /// <summary>
    /// 角色出发赶去时切到奔跑姿态；false 回到常态。
    /// </summary>
    void SetRunning(bool running);
}
