/*
 * Holds the Chinese display text for one character: a backstory passage, a passive description and
 * one description per skill, each a compile-time string constant with no logic. Paragraphs are
 * split with double newlines, and figures are wrapped in style tags named for damage, utility or
 * healing.
 */
namespace Lacia.RoR2Mod;

/// <summary>
/// Internal and static, so it only groups these constants for this assembly; being const, each
/// string is copied into every use site at compile time.
/// </summary>
internal static class LaciaDescriptions
{
    /// <summary>
    /// A narrative passage rather than a skill, so it uses a bold tag for its title instead of
    /// style tags.
    /// </summary>
    public const string Background = "<b>留在原地的东西</b>\n\n第一场恶战结束后，她没有立刻走向传送器。\n\n蕾西亚回到了空降仓旁，将一只强光补燃器放在打开的舱门下。接口已经清理干净，朝着来时的方向。\n\n“这是给我的？”\n\n“它能让您在需要的时候，多走一步。”\n\n“你怎么知道我会回来？”\n\n“我不知道。”她轻轻摇头，“您也可以继续向前。”\n\n后来，传送器的光吞没了舱门，那个位置再没有出现过第二只盒子。\n\n她计算过许多条离开的路线，也为一次回头留下了余地。";

    public const string Passive = "作为蕾西亚级hIE Type-005，蕾西亚能够解析被击杀精英敌人的等级信息，使该次击杀获得<style=cIsUtility>1.3倍经验</style>。每种怪物每关仅触发一次。\n\n击杀一场传送器事件的全部Boss后，使全队提升<style=cIsUtility>3级</style>。每场事件仅触发一次。";
    /// <summary>
    /// Primary and Electronic share the range, pierce-count and falloff wording but differ in
    /// damage and fire-rate rules; keep the shared figures matching when one changes.
    /// </summary>
    public const string Primary = "发射贯穿射线，造成<style=cIsDamage>360%伤害</style>，最多命中<style=cIsDamage>3名敌人</style>。射程<style=cIsUtility>180米</style>，<style=cIsUtility>60米</style>内无衰减，此后逐渐衰减至最远处的<style=cIsDamage>60%伤害</style>。\n\n普攻射速最低为每秒<style=cIsUtility>1.25发</style>，最高为每秒<style=cIsUtility>2.5发</style>。超出上限的攻速及超过<style=cIsDamage>100%</style>的暴击率，每溢出<style=cIsUtility>1个百分点</style>，所有伤害提高<style=cIsDamage>0.5%</style>。";
    public const string Electronic = "发射贯穿射线，造成<style=cIsDamage>180%伤害</style>，最多命中<style=cIsDamage>3名敌人</style>。射程<style=cIsUtility>180米</style>，<style=cIsUtility>60米</style>内无衰减，此后逐渐衰减至最远处的<style=cIsDamage>60%伤害</style>。普通射线固定每秒<style=cIsUtility>1.75发</style>，不受攻速增减影响。\n\n每发普通射线对敌人造成伤害时，使所有技能冷却缩短<style=cIsUtility>0.5秒</style>；贯穿多个目标仅返还一次，未造成伤害不返还。";
    public const string Shockwave = "按住蓄力，松开发射冲击波，造成<style=cIsDamage>100%直击伤害</style>和<style=cIsDamage>900%范围伤害</style>，击晕<style=cIsUtility>1秒</style>。\n\n蓄满后，直击伤害仍为<style=cIsDamage>100%</style>，范围伤害提高至<style=cIsDamage>1600%</style>，击晕<style=cIsUtility>2秒</style>。蓄力期间本技能不进行冷却。";
    public const string Drone = "释放追踪无人机，优先攻击最后攻击的目标。命中造成<style=cIsDamage>400%范围伤害</style>并禁锢<style=cIsUtility>2秒</style>，随后发射<style=cIsDamage>5枚导弹</style>，每枚造成<style=cIsDamage>280%范围伤害</style>。\n\n每轮导弹首次命中额外缩短<style=cIsUtility>3秒冷却</style>。";
    /// <summary>
    /// Shield and Cloak repeat the leap sentence and the dive paragraph word for word, so edit both
    /// together.
    /// </summary>
    public const string Shield = "跃向移动方向，落地造成<style=cIsDamage>300%范围伤害</style>并击晕<style=cIsUtility>0.5秒</style>。获得持续<style=cIsUtility>3秒</style>的移动护盾，阻挡敌方射弹，移动速度提高<style=cIsUtility>45%</style>。\n\n向下瞄准可改为俯冲，水平位移随移动速度提升，并继承起手速度；非俯冲跳跃会先消除下落速度。";
    public const string Cloak = "跃向移动方向，落地造成<style=cIsDamage>300%范围伤害</style>并击晕<style=cIsUtility>0.5秒</style>。使自身及<style=cIsUtility>24米</style>内友军隐身，移动速度提高<style=cIsUtility>45%</style>，持续<style=cIsUtility>5秒</style>。前<style=cIsUtility>2.5秒</style>攻击不会解除隐身。此隐身独立计时，不会缩短其他来源的隐身。\n\n向下瞄准可改为俯冲，水平位移随移动速度提升，并继承起手速度；非俯冲跳跃会先消除下落速度。";
    /// <summary>
    /// Its rate-cap paragraph refers to both primary variants, so it must stay consistent with
    /// Primary and Electronic.
    /// </summary>
    public const string Defense = "净化全体友军，提供相当于<style=cIsHealing>15%最大生命值</style>的临时屏障，并强化友军<style=cIsUtility>6秒</style>：\n\n生命、伤害、攻速、移速、护甲、暴击率和生命再生提高<style=cIsUtility>30%</style>；额外增加<style=cIsUtility>75%攻速、30护甲、30%暴击率</style>，减少<style=cIsUtility>30%冷却时间</style>，获得<style=cIsHealing>3%生命偷取</style>。单次承伤不超过自身最大生命值的<style=cIsHealing>25%</style>。\n\n生效期间解除两种普攻的射速限制，电子战系统可受攻速影响，标准作战系统暂停攻速溢出转伤害。\n\n效果结束时，屏障爆炸造成<style=cIsDamage>1200%范围伤害</style>并击晕<style=cIsUtility>3秒</style>。";
    /// <summary>
    /// The four-shot count appears twice in this string; change both occurrences together.
    /// </summary>
    public const string PVirus = "所有伤害提高<style=cIsDamage>60%</style>，移动速度和跳跃高度降低<style=cIsUtility>20%</style>。普攻替换为<style=cIsDamage>4发强化冲击波</style>，最多持续<style=cIsUtility>10秒</style>。\n\n每发造成<style=cIsDamage>500%直击伤害</style>和<style=cIsDamage>1300%范围伤害</style>，基础射击间隔为<style=cIsUtility>0.6秒</style>，随攻速缩短。直击敌人缩短辅助技能<style=cIsUtility>0.8秒冷却</style>。打完4发后提前结束上述效果。";
}
