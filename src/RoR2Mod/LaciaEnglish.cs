/*
 * Holds the English display text for the Lacia survivor, its skins, passive and skills as
 * token-to-string pairs, and registers them with R2API's LanguageAPI for the "en" language when
 * Install is called. The strings use RoR2's <style=...> rich-text tags to colour damage, utility
 * and healing figures, and \n for line breaks. The numbers in these strings are plain text:
 * nothing in this class derives them from skill values, so a change to a skill's behaviour
 * elsewhere needs its description here edited by hand.
 */
using System.Collections.Generic;
using R2API;

namespace Lacia.RoR2Mod
{
    /// <summary>
    /// Static and internal, so it is reachable only inside this assembly and keeps no per-instance
    /// state; its one action is Install.
    /// </summary>
    internal static class LaciaEnglish
    {
        /// <summary>
        /// The same sentence is also written out literally at the end of LACIA_DESCRIPTION instead
        /// of being joined from this constant, so editing one leaves the other unchanged.
        /// </summary>
        public const string TranslationNotice = "English text was translated using AI. Please excuse any errors or omissions.";

        /// <summary>
        /// Keys are the language tokens and values the English text. The initializer uses indexer
        /// assignment, so a duplicated key keeps its last value instead of throwing as Add would.
        /// Skill descriptions append _DESCRIPTION to the full name key (LACIA_PRIMARY_NAME gives
        /// LACIA_PRIMARY_NAME_DESCRIPTION), while the passive uses LACIA_PASSIVE_DESCRIPTION, so
        /// lookups must match these exact strings. Skin tokens count from 0 while their display
        /// names do not: LACIA_SKIN_1 shows "Skin 4" and LACIA_SKIN_2 shows "Skin 5". The field is
        /// readonly, but the dictionary it points to can still be changed.
        /// </summary>
        public static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>
        {
            ["LACIA_NAME"] = "Lacia",
            ["LACIA_SUBTITLE"] = "Black Monolith",
            ["LACIA_DESCRIPTION"] = "<b>Things Left Behind</b>\n\nAfter the first fierce battle, she did not immediately head for the teleporter.\n\nLacia returned to the escape pod and placed a Hardlight Afterburner beneath its open hatch. Its connectors had been cleaned, facing the way they had come.\n\n\"Is this for me?\"\n\n\"It will let you take one more step when you need to.\"\n\n\"How did you know I would come back?\"\n\n\"I didn't.\" She shook her head gently. \"You could have kept going.\"\n\nLater, the teleporter\'s light swallowed the hatch. No second box ever appeared in that spot.\n\nShe had calculated many routes out, and left room for someone to turn back.\n\nEnglish text was translated using AI. Please excuse any errors or omissions.",
            ["LACIA_OUTRO"] = "...Black Monolith. Mission complete.",
            ["LACIA_SKIN_0"] = "Default",
            ["LACIA_SKIN_1"] = "Skin 4",
            ["LACIA_SKIN_2"] = "Skin 5",
            ["LACIA_PASSIVE_NAME"] = "Type-005",
            ["LACIA_PASSIVE_DESCRIPTION"] = "As a Lacia-class hIE Type-005, Lacia analyzes the level data of slain elite enemies, granting <style=cIsUtility>1.3 times the experience</style> for that kill. Triggers once per monster type per stage.\n\nDefeating all bosses in a teleporter event grants the entire team <style=cIsUtility>3 levels</style>. Triggers once per event.",
            ["LACIA_PRIMARY_NAME"] = "Standard Combat System",
            ["LACIA_PRIMARY_NAME_DESCRIPTION"] = "Fire a piercing beam for <style=cIsDamage>360% damage</style>, hitting up to <style=cIsDamage>3 enemies</style>. Range: <style=cIsUtility>180 meters</style>. Deal full damage within <style=cIsUtility>60 meters</style>, then gradually fall off to <style=cIsDamage>60% damage</style> at maximum range.\n\nPrimary fire is limited to <style=cIsUtility>1.25–2.5 shots per second</style>. For each <style=cIsUtility>1 percentage point</style> of attack speed beyond the firing-rate cap or critical strike chance above <style=cIsDamage>100%</style>, increase all damage by <style=cIsDamage>0.5%</style>.",
            ["LACIA_ELECTRONIC_NAME"] = "Electronic Warfare System",
            ["LACIA_ELECTRONIC_NAME_DESCRIPTION"] = "Fire a piercing beam for <style=cIsDamage>180% damage</style>, hitting up to <style=cIsDamage>3 enemies</style>. Range: <style=cIsUtility>180 meters</style>. Deal full damage within <style=cIsUtility>60 meters</style>, then gradually fall off to <style=cIsDamage>60% damage</style> at maximum range. Regular beams fire at a fixed <style=cIsUtility>1.75 shots per second</style>, unaffected by attack speed increases or decreases.\n\nEach regular beam that damages an enemy reduces all skill cooldowns by <style=cIsUtility>0.5 seconds</style>. Triggers only once per shot, even when piercing multiple targets; shots that deal no damage grant no cooldown reduction.",
            ["LACIA_SHOCKWAVE_NAME"] = "Black Monolith Shockwave",
            ["LACIA_SHOCKWAVE_NAME_DESCRIPTION"] = "Hold to charge. Release to fire a shockwave for <style=cIsDamage>100% direct damage</style> and <style=cIsDamage>900% area damage</style>, stunning for <style=cIsUtility>1 second</style>.\n\nAt full charge, direct damage remains <style=cIsDamage>100%</style>, area damage increases to <style=cIsDamage>1600%</style>, and stun duration increases to <style=cIsUtility>2 seconds</style>. This skill's cooldown does not progress while charging.",
            ["LACIA_DRONE_NAME"] = "Black Monolith Drone",
            ["LACIA_DRONE_NAME_DESCRIPTION"] = "Deploy a homing drone that prioritizes your most recently attacked target. On impact, deal <style=cIsDamage>400% area damage</style> and root enemies for <style=cIsUtility>2 seconds</style>, then launch <style=cIsDamage>5 missiles</style> for <style=cIsDamage>280% area damage</style> each.\n\nThe first missile hit of each volley reduces this skill\'s cooldown by an additional <style=cIsUtility>3 seconds</style>.",
            ["LACIA_UTILITYSHIELD_NAME"] = "Black Monolith Shield Device",
            ["LACIA_UTILITYSHIELD_NAME_DESCRIPTION"] = "<style=cIsUtility>Agile</style>. Leap in your movement direction. On landing, deal <style=cIsDamage>300% area damage</style> and stun for <style=cIsUtility>0.5 seconds</style>. Gain a mobile shield that blocks enemy projectiles and increase movement speed by <style=cIsUtility>45%</style> for <style=cIsUtility>3 seconds</style>.\n\nAim downward to dive instead. Horizontal travel scales with movement speed, retaining your incoming momentum. Non-diving leaps cancel downward velocity before takeoff.",
            ["LACIA_UTILITYCLOAK_NAME"] = "Black Monolith Cloaking Device",
            ["LACIA_UTILITYCLOAK_NAME_DESCRIPTION"] = "<style=cIsUtility>Agile</style>. Leap in your movement direction. On landing, deal <style=cIsDamage>300% area damage</style> and stun for <style=cIsUtility>0.5 seconds</style>. Cloak yourself and allies within <style=cIsUtility>24 meters</style>, increasing movement speed by <style=cIsUtility>45%</style> for <style=cIsUtility>5 seconds</style>. Attacking does not break the cloak during the first <style=cIsUtility>2.5 seconds</style>. This cloak has its own timer and does not shorten cloak effects from other sources.\n\nAim downward to dive instead. Horizontal travel scales with movement speed, retaining your incoming momentum. Non-diving leaps cancel downward velocity before takeoff.",
            ["LACIA_TEAMDEFENSE_NAME"] = "Black Monolith Auxiliary Defense Device",
            ["LACIA_TEAMDEFENSE_NAME_DESCRIPTION"] = "Cleanse all allies, grant temporary barrier equal to <style=cIsHealing>15% of maximum health</style>, and empower allies for <style=cIsUtility>6 seconds</style>:\n\nIncrease health, damage, attack speed, movement speed, armor, critical strike chance, and health regeneration by <style=cIsUtility>30%</style>. Also grant <style=cIsUtility>75% attack speed, 30 armor, and 30% critical strike chance</style>, reduce cooldowns by <style=cIsUtility>30%</style>, and grant <style=cIsHealing>3% life steal</style>. Damage taken from a single hit cannot exceed <style=cIsHealing>25% of maximum health</style>.\n\nWhile active, remove the firing-rate limits of both primary skills. Electronic Warfare System scales with attack speed, and Standard Combat System no longer converts excess attack speed into bonus damage.\n\nWhen the effect ends, the barrier explodes for <style=cIsDamage>1200% area damage</style> and stuns for <style=cIsUtility>3 seconds</style>.",
            ["LACIA_PVIRUS_NAME"] = "Black Monolith P-Virus",
            ["LACIA_PVIRUS_NAME_DESCRIPTION"] = "Increase all damage by <style=cIsDamage>60%</style>, but reduce movement speed and jump height by <style=cIsUtility>20%</style>. Replace primary fire with <style=cIsDamage>4 enhanced shockwaves</style> for up to <style=cIsUtility>10 seconds</style>.\n\nEach shot deals <style=cIsDamage>500% direct damage</style> and <style=cIsDamage>1300% area damage</style>. The base firing interval is <style=cIsUtility>0.6 seconds</style>, reduced by attack speed. Direct hits reduce utility skill cooldown by <style=cIsUtility>0.8 seconds</style>. These effects end early after all 4 shots are fired.",
            ["LACIA_CROSSREGION_NAME"] = "Black Monolith Cross-Regional Strike",
            ["LACIA_CROSSREGION_NAME_DESCRIPTION"] = "Hold to charge for <style=cIsUtility>3–9 seconds</style>. Release to launch a plasma projectile that passes through terrain and enemies. Activate again to detonate, with a windup that increases from <style=cIsUtility>1.2 seconds</style> to <style=cIsUtility>3 seconds</style> based on charge tier.\n\nThe explosion damage cap rises from <style=cIsDamage>1800%</style> to <style=cIsDamage>18000%</style>. Leave a damaging field for <style=cIsUtility>3 seconds</style>, dealing damage every <style=cIsUtility>0.5 seconds</style>, with the per-tick damage cap rising from <style=cIsDamage>300%</style> to <style=cIsDamage>1200%</style>. Damage falls off with distance from the center.\n\nThe explosion permanently reduces enemy armor by <style=cIsDamage>60</style>, applies <style=cIsUtility>10 seconds of silence and a 6-second stun</style>, and slows enemies by <style=cIsUtility>50%</style> for <style=cIsUtility>20 seconds</style>. Explosion and lingering damage have an additional <style=cIsDamage>60 armor penetration</style>; lingering hits further reduce armor.\n\nNote: Charging determines the maximum values the projectile can reach. Flight time is required to build toward those caps. A visual cue appears when the caps are reached."
        };

        /// <summary>
        /// Hands every entry of Tokens to R2API's LanguageAPI under the "en" language in a single
        /// call; the entries present in the dictionary at that moment are the ones passed.
        /// </summary>
        public static void Install()
        {
            LanguageAPI.Add(Tokens, "en");
        }
    }
}
