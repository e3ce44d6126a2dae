/*
 * Checks, through the shared host fixture, what the plugin did while loading and starting a run:
 * log markers, language tokens, Harmony patches, the cloned body and its catalog entries, and the
 * skin shown on a spawned player. Both test classes join the "host" collection, so xUnit runs them
 * one at a time on a single HostFixture. Any test that changes shared state must put it back, as
 * the missing-bundle test does with the plugin location.
 */
using System;
using System.IO;
using System.Linq;
using Lacia.RoR2Mod;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Xunit;

namespace Lacia.Tests
{
    [Collection("host")]
    public sealed class StartTests
    {
        private readonly HostFixture host;
        public StartTests(HostFixture host) { this.host = host; }

        [Fact]
        public void PluginStartRegistersTokensHooksAndProvider()
        {
            var log = HostFixture.Log.ToString();
            Assert.Contains("LACIA_PLUGIN_READY", log);
            // The generic language gives the Chinese display name, and the English lookup must not
            // come back as the bare token.
            Assert.Equal("蕾西亚", LanguageAPI.GetString("LACIA_NAME", "generic"));
            Assert.NotEqual("LACIA_NAME", LanguageAPI.GetString("LACIA_NAME", "en"));
            var patched = HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess"));
            // The patch record's owners must include this plugin's Guid, which shows the damage
            // hook was installed by this plugin and not only by some other Harmony user.
            Assert.Contains(LaciaPlugin.Guid, patched.Owners);
            foreach (var method in new[] { HarmonyLib.AccessTools.Method(typeof(RoR2.UI.CrosshairManager), "UpdateCrosshair"), HarmonyLib.AccessTools.Method(typeof(DeathRewards), "OnKilledServer"),
                HarmonyLib.AccessTools.Method(typeof(SetStateOnHurt), "SetStun"), HarmonyLib.AccessTools.Method(typeof(CharacterModel), "UpdateGoldAffix"), HarmonyLib.AccessTools.Method(typeof(RoR2.UI.SkillIcon), "LateUpdate") })
                Assert.NotNull(HarmonyLib.Harmony.GetPatchInfo(method));
        }

        [Fact]
        public void ContentBuildsLaciaFromACloneAndLeavesCommandoUnchanged()
        {
            var log = HostFixture.Log.ToString();
            Assert.Contains("LACIA_ORIGINAL_UNCHANGED", log);
            Assert.Contains("LACIA_CONTENT_READY", log);
            // Values are read from the prefab, so they are base stats before level or item
            // scaling. A bodyIndex other than None shows the body reached the catalog.
            var body = LaciaPlugin.BodyPrefab.GetComponent<CharacterBody>();
            Assert.Equal((120f, 10f, 10f, 8f), (body.baseMaxHealth, body.baseDamage, body.baseArmor, body.baseMoveSpeed));
            Assert.NotEqual(BodyIndex.None, body.bodyIndex);
            var commando = GamePrefabs.Get("Prefabs/CharacterBodies/CommandoBody");
            Assert.Equal("COMMANDO_BODY_NAME", commando.GetComponent<CharacterBody>().baseNameToken);
            // Commando is the clone source. Its unchanged name token, and no LaciaBodyBridge
            // anywhere in its hierarchy (inactive children included), show that building the clone
            // left the original alone.
            Assert.Empty(commando.GetComponentsInChildren<LaciaBodyBridge>(true));
            Assert.Equal(3, LaciaPlugin.BodyPrefab.GetComponent<ModelLocator>().modelTransform.GetComponentsInChildren<LaciaBodyBridge>(true).Length);
            Assert.Equal(3, LaciaPlugin.BodyPrefab.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins.Length);
            // This only holds if the seven buffs from Vulnerable through CrossSilence were given
            // consecutive indices.
            Assert.Equal(7, LaciaCombat.CrossSilence.buffIndex - LaciaCombat.Vulnerable.buffIndex + 1);
            Assert.Equal(9, SkillCatalog.skillDefs.Count(s => s.skillName.StartsWith("Lacia")));
            Assert.Contains(SurvivorCatalog.survivorDefs, s => s.cachedName == "Lacia" && s.bodyPrefab == LaciaPlugin.BodyPrefab && s.displayPrefab);
            Assert.True(LaciaShieldInterceptor.NativePrefab && LaciaMissile.MissileGhost);
        }

        [Fact]
        public void MissingBundleStopsLoading()
        {
            var provider = (LaciaPlugin)StandInHost.Session.Plugin;
            var location = typeof(BepInEx.PluginInfo).GetProperty("Location");
            var info = provider.Info;
            var original = info.Location;
            // The Location property is rewritten through reflection. A path inside a temp folder
            // that does not exist leaves the loader no bundle to find.
            location.SetValue(info, Path.Combine(Path.GetTempPath(), "nowhere", "Lacia.dll"));
            try
            {
                // Draining the enumerator by hand runs the whole load synchronously, so the
                // exception thrown partway through surfaces inside Assert.Throws. Throws requires
                // exactly System.Exception, not a subclass.
                var error = Assert.Throws<Exception>(() => { var routine = provider.LoadStaticContentAsync(new RoR2.ContentManagement.LoadStaticContentAsyncArgs()); while (routine.MoveNext()) { } });
                Assert.Equal("Lacia asset bundle is missing", error.Message);
            }
            finally { location.SetValue(info, original); }
        }

        [Fact]
        public void RunSpawnsLaciaWithTheChosenSkin()
        {
            var session = host.Start(skin: 2);
            var player = session.Player;
            Assert.Equal((120f, 10f, 10f), (player.maxHealth, player.damage, player.armor));
            Assert.Null(player.currentVehicle);
            // Enumerating a Transform yields only its direct children, so only the model's
            // immediate LaciaVisual children are compared.
            var visuals = player.modelLocator.modelTransform.Cast<Transform>().Where(t => t.name.StartsWith("LaciaVisual")).ToArray();
            Assert.Equal(new[] { "LaciaVisual2" }, visuals.Where(v => v.gameObject.activeSelf).Select(v => v.name));
            Assert.True(player.GetComponent<LaciaController>().Skin5);
        }
    }
}
