/*
 * Starts sessions on the shared host, drives them with inputs and engine waits, and checks what
 * the character's presentation shows: animator states and blends, bone pitch from the aim,
 * footstep sounds, cloak materials, sampled source effects, skin visuals, effects attached to
 * bodies, and the native audio mixer with its WAV reader. After each step the tests read state
 * from LaciaPresentation, LaciaSourceEffect, the LaciaAssets counters and LaciaNativeAudio. The
 * sound counters are static and keep counting across tests, so each test reads them first and
 * checks only the difference. The tests belong to the "host" collection, so they run one at a time
 * with the other host classes and share one HostFixture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lacia.Content;
using Lacia.RoR2Mod;
using RoR2;
using StandInHost;
using UnityEngine;
using Xunit;

namespace Lacia.Tests
{
    [Collection("host")]
    public sealed class PresentationTests
    {
        private readonly HostFixture host;
        public PresentationTests(HostFixture host) { this.host = host; }

        /// <summary>
        /// GetComponentsInChildren without includeInactive skips inactive objects, so Single finds
        /// the one active visual under the model and throws if there is none or more than one.
        /// </summary>
        private static LaciaPresentation Shown(CharacterBody body) => body.modelLocator.modelTransform.GetComponentsInChildren<LaciaPresentation>().Single();
        /// <summary>
        /// Effects are matched by the name LaciaEffect_ plus their source key, so the key
        /// MonolithCharge_Base finds LaciaEffect_MonolithCharge_Base; FindObjectsOfType leaves out
        /// inactive and destroyed objects.
        /// </summary>
        private static LaciaSourceEffect[] Effects(string key) => UnityEngine.Object.FindObjectsOfType<LaciaSourceEffect>().Where(e => e.name == "LaciaEffect_" + key).ToArray();

        [Fact]
        public void PresentationPlaysLocomotionAirLandingAndSkillClips()
        {
            var session = host.Start();
            var player = session.Player;
            var shown = Shown(player);
            // The Animator's layer 1 is read for the legs, while CurrentState reports what the
            // body shows.
            var legs = shown.GetComponent<Animator>();
            // Each check waits a few tenths of a second first, so the state machine has settled on
            // the clip for the new input.
            session.Wait(.3f);
            Assert.Equal("bat_idle", shown.CurrentState);
            session.Move(Vector3.forward); session.Wait(.5f);
            Assert.Equal("bat_run", shown.CurrentState);
            session.Hold("sprint"); session.Wait(.3f);
            Assert.Equal("single_run", shown.CurrentState);
            // Sprinting runs at 8 times 1.45, so the forward velocity must read 11.6 to three
            // decimals.
            Assert.Equal(8f * 1.45f, player.characterMotor.velocity.z, 3);
            session.Release("sprint"); session.Move(Vector3.zero); session.Wait(.3f);
            session.Tap("jump"); session.Wait(.2f);
            // Two tenths of a second after the jump the body is still rising, and the rising air
            // state plays the clip named single_skill_01_a.
            Assert.Equal(("single_skill_01_a", LaciaAirState.Rising), (shown.CurrentState, shown.AirState));
            // Firing while falling: the skill's clip drives the body, the air and then the landing clip the legs.
            session.Hold("skill1");
            while (player.characterMotor.velocity.y > 0f) session.Wait(.02f);
            // Once vertical speed is no longer positive, the body plays the primary's attack clip
            // while layer 1 still holds the air clip.
            Assert.Equal(("single_attack_attcom_1", "single_skill_01_a"), (shown.CurrentState, legs.CurrentStateName(1)));
            while (!player.characterMotor.isGrounded) session.Wait(.02f);
            // A short wait after touching down lets the landing state replace the air clip on
            // layer 1 before it is read.
            session.Wait(.04f);
            Assert.Equal((LaciaAirState.Landing, "single_skill_01_a_end"), (shown.AirState, legs.CurrentStateName(1)));
            // A full second after releasing keeps the primary apart from the secondary checks that
            // follow.
            session.Release("skill1"); session.Wait(1f);
            // Charging the secondary shows its clip at the charge's progress; aiming up pitches the spine by the aim.
            var spine = shown.transform.Find("Armature/Bip001 Pelvis/Bip001 Spine");
            session.Hold("skill2"); session.Wait(.8f);
            var actor = player.GetComponent<LaciaController>();
            Assert.Equal("single_skill_02_a", shown.CurrentState);
            // After 0.8 s of holding, the charge is between 0.45 and 0.55 done and the clip's
            // phase equals it to four decimals, so the clip follows the charge, not the clock.
            Assert.Equal(actor.ChargeProgress, shown.CurrentPhase, 4);
            Assert.InRange(actor.ChargeProgress, .45f, .55f);
            // level is the spine's world rotation with a flat aim, and both later angles are
            // measured from it.
            var level = spine.rotation;
            session.Aim(new Vector3(0f, 1f, 1f)); session.Wait(.1f);
            // The aim (0, 1, 1) rises 45 degrees above the horizon, so the spine turns 45 degrees
            // from level; a flat forward aim brings it back to 0.
            Assert.Equal(45f, Quaternion.Angle(level, spine.rotation), 1);
            session.Aim(Vector3.forward); session.Wait(.1f);
            Assert.Equal(0f, Quaternion.Angle(level, spine.rotation), 1);
            // The model and the character direction turn to the aim's heading.
            session.Aim(new Vector3(1f, -.5f, 0f)); session.Wait(.1f);
            // The aim (1, -0.5, 0) heads along +x and only the heading counts, so both the model's
            // forward and the character direction end within 0.01 of Vector3.right.
            Assert.InRange(Vector3.Distance(Vector3.right, player.modelLocator.modelTransform.forward), 0f, .01f);
            Assert.InRange(Vector3.Distance(Vector3.right, player.characterDirection.forward), 0f, .01f);
            session.Release("skill2"); session.Wait(1f);
        }

        [Fact]
        public void BlendsEaseThePoseAndShowAppearingMeshesOnlyFromEightyPercent()
        {
            var session = host.Start();
            var shown = Shown(session.Player);
            // The placeholder's idle and run clips hide the sidearm; the primary's clip shows it.
            var sidearm = shown.transform.Find("sidearm").GetComponent<Renderer>();
            var spine = shown.transform.Find("Armature/Bip001 Pelvis/Bip001 Spine");
            // With the aim 45 degrees up, the idle clip still leaves the spine unpitched, so rest
            // is the spine's pose with no pitch.
            session.Aim(new Vector3(0f, 1f, 1f)); session.Wait(.3f);
            Assert.False(sidearm.enabled);
            var rest = spine.rotation;
            // Into the primary's pose over 0.05 s (the spine pitching 45 degrees up), then back to idle over 0.12 s.
            session.Hold("skill1");
            while (shown.CurrentState != "single_attack_attcom_1") session.Wait(.02f);
            // Sampling starts on the frame the attack state first appears, while its blend
            // progress is still 0.
            var frames = new List<float>();
            // Four samples 0.02 s apart through a 0.05 s blend give raw progress 0, 0.4, 0.8 and
            // then 1, where it clamps.
            for (; frames.Count < 4; session.Wait(.02f))
            {
                // SmoothStep eases the raw progress: 0.4 gives 0.352 and 0.8 gives 0.896, so the
                // sidearm is hidden on the second frame and shown from the third.
                float eased = Mathf.SmoothStep(0f, 1f, shown.TransitionProgress);
                frames.Add(shown.TransitionProgress);
                Assert.Equal(eased >= .8f, sidearm.enabled);
                // The spine's pitch follows the eased value, e.g. 45 × 0.352 ≈ 15.8 degrees on the
                // second frame.
                Assert.Equal(45f * eased, Quaternion.Angle(rest, spine.rotation), 1);
            }
            // FloatNear lets 0.4 and 0.8 match progress values that carry float rounding.
            Assert.Equal(new[] { 0f, .4f, .8f, 1f }, frames, new FloatNear());
            session.Release("skill1");
            while (shown.CurrentState != "bat_idle") session.Wait(.02f);
            // Going back to idle takes 0.12 s, so seven samples 0.02 s apart step the raw progress
            // by a sixth from 0 up to 1.
            for (frames.Clear(); frames.Count < 7; session.Wait(.02f))
            {
                float eased = Mathf.SmoothStep(0f, 1f, shown.TransitionProgress);
                frames.Add(shown.TransitionProgress);
                // In reverse the sidearm stays shown until the eased blend reaches 0.8, and the
                // spine eases back down from 45 degrees.
                Assert.Equal(eased < .8f, sidearm.enabled);
                Assert.Equal(45f * (1f - eased), Quaternion.Angle(rest, spine.rotation), 1);
            }
            Assert.Equal(1f, frames.Last(), 4);
        }

        [Fact]
        public void FootstepsEveryTwoMetresWalkedAndTwoAndAHalfSprinting()
        {
            var session = host.Start();
            var player = session.Player;
            // The walk pass runs first, then the sprint pass with sprint held, each over 4 s of
            // forward movement.
            foreach (var sprint in new[] { false, true })
            {
                if (sprint) session.Hold("sprint");
                // Snapshots the global sound counters so only this pass's steps are counted.
                int played = LaciaAssets.PlayedSounds, missing = LaciaAssets.MissingSounds;
                var from = player.footPosition;
                session.Move(Vector3.forward); session.Wait(4f); session.Move(Vector3.zero); session.Wait(.2f);
                // The distance is measured between foot positions, so it is the ground actually
                // covered rather than the time the input was held.
                float walked = Vector3.Distance(from, player.footPosition), stride = sprint ? 2.5f : 2f;
                // What was left of the last stride carries over: at most one more step than whole strides.
                Assert.InRange(LaciaAssets.PlayedSounds - played, Mathf.FloorToInt(walked / stride), Mathf.FloorToInt(walked / stride) + 1);
                // No step asked for a sound the manifest lacks.
                Assert.Equal(missing, LaciaAssets.MissingSounds);
            }
            // A move of 3 m or more within a frame is no walk: it plays no step and clears the stride.
            int before = LaciaAssets.PlayedSounds;
            // The position check confirms the 10 m shift really reached the foot position, so the
            // unchanged count below comes from the stride rule and not from a move that never
            // happened.
            var at = player.footPosition; player.transform.position += Vector3.forward * 10f; session.Wait(.1f); Assert.Equal(10f, player.footPosition.z - at.z, 3);
            Assert.Equal(before, LaciaAssets.PlayedSounds);
        }

        [Fact]
        public void CloakGivesTheRenderersTransparentCopiesUntilItEnds()
        {
            // Loadout slot utility 1 is the one whose skill3 applies the Cloak buff.
            var session = host.Start(utility: 1);
            var renderers = Shown(session.Player).GetComponentsInChildren<Renderer>(true);
            // Keeps each renderer's own material arrays, inactive renderers included, to compare
            // slot by slot later.
            var own = renderers.Select(r => r.sharedMaterials).ToArray();
            session.Tap("skill3");
            // Waits up to 100 steps of 0.05 s, 5 s in all, for the buff, then 0.1 s more for the
            // presentation to swap materials.
            for (int i = 0; i < 100 && !session.Player.HasBuff(RoR2Content.Buffs.Cloak); i++) session.Wait(.05f);
            session.Wait(.1f);
            Assert.True(session.Player.HasBuff(RoR2Content.Buffs.Cloak));
            Assert.True(Shown(session.Player).Cloaked);
            // In every slot the material is replaced by a copy with alpha 0.3, render queue 3000
            // and the name of the renderer's own material plus " cloak preview", in the same
            // order.
            foreach (var (renderer, materials) in renderers.Zip(own))
                Assert.All(renderer.sharedMaterials.Zip(materials), pair => Assert.Equal((.3f, 3000, pair.Second.name + " cloak preview"), (pair.First.color.a, pair.First.renderQueue, pair.First.name)));
            // After 5 s the buff has ended and every renderer has its own materials back in the
            // same slots.
            session.Wait(5f);
            Assert.False(session.Player.HasBuff(RoR2Content.Buffs.Cloak));
            Assert.Equal(own.SelectMany(m => m), renderers.SelectMany(r => r.sharedMaterials));
        }

        [Fact]
        public void ChargeSpecialLoopAndShieldEffectsSampleWhileTheirCauseLasts()
        {
            // Loadout special 0 is the one whose skill4 applies LaciaCombat.TeamBuff.
            var session = host.Start(special: 0);
            var player = session.Player;
            var bridge = player.GetComponentInChildren<LaciaBodyBridge>();
            session.Hold("skill2"); session.Wait(.5f);
            // Half a second into the charge, exactly one charge effect exists.
            var charge = Effects("MonolithCharge_Base").Single();
            int samples = charge.SamplesTaken;
            session.Wait(.3f);
            // SamplesTaken rising over 0.3 s shows that the effect keeps sampling while the charge
            // is held.
            Assert.True(charge.SamplesTaken > samples);
            // The charge effect stays within 0.1 m of the muzzle position the body bridge reports.
            Assert.InRange(Vector3.Distance(bridge.Muzzle(true), charge.transform.position), 0f, .1f);
            session.Release("skill2"); session.Wait(1f);
            // Unity objects compare false once destroyed, so this asserts the charge effect is
            // gone a second after release.
            Assert.False(charge);
            session.Tap("skill4"); session.Wait(1f);
            Assert.True(player.HasBuff(LaciaCombat.TeamBuff));
            // While the team buff lasts, one special loop effect exists and keeps sampling.
            var loop = Effects("SpecialLoop_Base").Single();
            samples = loop.SamplesTaken; session.Wait(.5f);
            Assert.True(loop.SamplesTaken > samples);
            // Six more seconds end the team buff, and the loop is destroyed with it.
            session.Wait(6f);
            Assert.False(player.HasBuff(LaciaCombat.TeamBuff));
            Assert.False(loop);
            // A new session with utility 0 is needed for the projectile shield.
            session = host.Start(utility: 0);
            player = session.Player;
            session.Tap("skill3");
            while (!player.HasBuff(LaciaCombat.ProjectileShield)) session.Wait(.05f);
            session.Wait(.1f);
            // Among the Utility_Base effects only the looping one is picked; Single still throws
            // if more than one loops.
            var shield = Effects("Utility_Base").Single(e => e.loop);
            samples = shield.SamplesTaken; session.Wait(.5f);
            Assert.True(shield.SamplesTaken > samples);
            // The shield sits exactly at the player's feet, not merely near them.
            Assert.Equal(player.footPosition, shield.transform.position);
            session.Wait(3f);
            Assert.False(shield);
            // A special loop hides its cap meshes on Skin5 only.
            foreach (var (name, key, shown) in new[] { ("CapTest_Base", "SpecialLoop_Base", true), ("CapTest_Skin5", "SpecialLoop_Skin5", false) })
            {
                // Each case builds an effect by hand from source data with one frame at 30 fps,
                // one identity bone, one white material and one mesh named gy#1; only the key
                // differs between the two cases.
                var effect = new GameObject(name).AddComponent<LaciaSourceEffect>();
                effect.sourceData = new TextAsset("{\"key\":\"" + key + "\",\"frames\":1,\"fps\":30,\"bones\":[{\"positions\":[0,0,0],\"rotations\":[0,0,0,1],\"scales\":[1,1,1],\"visibility\":[1]}],\"materials\":[{\"colors\":[1,1,1,1],\"offsets\":[],\"uvSpeed\":[]}],\"meshes\":[{\"name\":\"gy#1\"}]}") { name = name };
                // No effect bones are given, and the only surface is a SkinnedMeshRenderer on the
                // effect's own object.
                effect.effectBones = new Transform[0]; effect.surfaces = new[] { effect.gameObject.AddComponent<SkinnedMeshRenderer>() };
                // One shared array maps surface 0 to material 0 and to bone 0.
                effect.surfaceMaterials = effect.surfaceBones = new[] { 0 };
                // With the data otherwise identical, a single sample decides the mesh's visibility
                // from the key.
                effect.Sample(.04f);
                Assert.Equal(shown, effect.surfaces[0].enabled);
                // Destroys the hand-built object so it does not stay in the scene for later
                // FindObjectsOfType searches.
                UnityEngine.Object.Destroy(effect.gameObject);
            }
        }

        [Fact]
        public void SkinsShowOnlyTheirVisualAndSkin5TakesTheRainbowPaletteAndItsSounds()
        {
            // Holds the loop's last session, skin 2, for the effect and sound checks that follow
            // it.
            Session session = null;
            for (uint skin = 0; skin < 3; skin++)
            {
                session = host.Start(skin: skin);
                var model = session.Player.modelLocator.modelTransform;
                // Among the model's direct children, only the visual named for the current skin is
                // active.
                Assert.Equal(new[] { "LaciaVisual" + skin }, model.Cast<Transform>().Where(t => t.name.StartsWith("LaciaVisual") && t.gameObject.activeSelf).Select(t => t.name));
                // The body's skin index and the model's skin controller both report the chosen
                // skin.
                Assert.Equal(((int)skin, (int)skin), (session.Player.skinIndex, model.GetComponent<ModelSkinController>().currentSkinIndex));
                Assert.Same(model.Find("LaciaVisual" + skin).GetComponent<LaciaPresentation>(), Shown(session.Player));
            }
            // The rest runs on skin 2, whose effects and sounds carry the Skin5 keys.
            var player = session.Player;
            session.Hold("skill2"); session.Wait(.5f);
            Assert.Single(Effects("MonolithCharge_Skin5"));
            session.Release("skill2"); session.Wait(.1f);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name.StartsWith("LaciaMageFireboltRainbow"));
            session.Wait(1f);
            session.Tap("skill4"); session.Wait(1f);
            Assert.Single(Effects("SpecialLoop_Skin5"));
            // The special's loop sound object carries the Skin5 name, and the plain one is absent.
            Assert.NotNull(player.transform.Find("LaciaSound_specialLoopSkin5"));
            Assert.Null(player.transform.Find("LaciaSound_specialLoop"));
        }

        [Fact]
        public void AttachedEffectsBindToLaciasMainMeshWhileOtherBodiesKeepTheirOwn()
        {
            var session = host.Start();
            // A Lemurian spawned 30 m away, not as an ally, serves as the other body.
            var bodies = new[] { session.Player, session.Spawn("LemurianBody", false, false, false, new Vector3(0f, 0f, 30f)) };
            // The main renderer must lie under Lacia's active presentation, since the bound
            // effects emit from it.
            var main = bodies[0].modelLocator.modelTransform.GetComponent<CharacterModel>().GetMainRenderer();
            Assert.True(main && main.GetComponentInParent<LaciaPresentation>() == Shown(bodies[0]));
            // Snapshots a global count of initializations to check how many this round adds.
            int bound = LaciaNativeAttachedEffects.InitializedEffects;
            foreach (var body in bodies)
            {
                // Each body gets a 2 s burn, Shared Suffering, the gold affix and a Vagrant nova
                // attachment.
                body.AddTimedBuff(RoR2Content.Buffs.OnFire, 2f); body.AddBuff(RoR2Content.Buffs.SharedSuffering); body.AddBuff(RoR2Content.Buffs.AffixGold);
                UnityEngine.Object.Instantiate(GamePrefabs.Get("VagrantNovaItemBodyAttachment")).GetComponent<NetworkedBodyAttachment>().AttachToGameObjectAndSpawn(body.gameObject);
            }
            session.Wait(.1f);
            // The count rises by exactly one for this whole round of buffs and attachments on both
            // bodies.
            Assert.Equal(bound + 1, LaciaNativeAttachedEffects.InitializedEffects);
            // Finds the particle system whose parent is the spawned clone of the named effect;
            // Single throws unless there is exactly one.
            ParticleSystem Effect(CharacterBody body, string name) => body.GetComponentsInChildren<ParticleSystem>().Single(p => p.transform.parent.name == name + "(Clone)");
            foreach (var name in new[] { "BurnEffect", "SharedSufferingEffect", "GoldAffixEffect", "VagrantNovaItemBodyAttachment" })
            {
                ParticleSystem lacia = Effect(bodies[0], name), monster = Effect(bodies[1], name);
                // On Lacia the particles use Shape scaling and emit from the main skinned mesh,
                // while on the Lemurian they keep Hierarchy scaling.
                Assert.Equal((ParticleSystemScalingMode.Shape, main), (lacia.main.scalingMode, lacia.shape.skinnedMeshRenderer));
                Assert.Equal(ParticleSystemScalingMode.Hierarchy, monster.main.scalingMode);
                // Only the nova attachment's start size changes on Lacia, to half; the other three
                // keep 1 on both bodies.
                Assert.Equal(name == "VagrantNovaItemBodyAttachment" ? (.5f, 1f) : (1f, 1f), (lacia.main.startSize, monster.main.startSize));
            }
            Assert.True(Effect(bodies[0], "BurnEffect").isEmitting);
            // The Lemurian's burn keeps emitting from its own first base renderer.
            Assert.Same(bodies[1].modelLocator.modelTransform.GetComponent<CharacterModel>().baseRendererInfos[0].renderer, Effect(bodies[1], "BurnEffect").shape.skinnedMeshRenderer);
            // The burn ends with its buff.
            session.Wait(2f);
            // Two more seconds outlast the 2 s timed burn, and no burn helper is left under Lacia.
            Assert.Empty(bodies[0].GetComponentsInChildren<BurnEffectControllerHelper>());
        }

        /// <summary>
        /// Reads the private voice field by reflection and returns its left and right gains.
        /// </summary>
        private static float[] Gains(LaciaAudioVoice voice)
        {
            var mixed = (LaciaNativeAudio.Voice)typeof(LaciaAudioVoice).GetField("voice", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(voice);
            return new[] { mixed.left, mixed.right };
        }

        [Fact]
        public void SoundsComeFromTheManifestAndMixIntoTheDeviceByDistanceUntilExit()
        {
            var session = host.Start(special: 0);
            var player = session.Player;
            // Snapshots the global counters before all four skills are used.
            int played = LaciaAssets.PlayedSounds, missing = LaciaAssets.MissingSounds;
            session.Hold("skill1"); session.Wait(1f); session.Release("skill1");
            session.Hold("skill2"); session.Wait(2f); session.Release("skill2"); session.Wait(1f);
            session.Tap("skill3"); session.Wait(.5f);
            // Waits up to 200 × 0.05 s = 10 s until the body is grounded and still, so the special
            // is cast from rest.
            for (int i = 0; i < 200 && (!player.characterMotor.isGrounded || player.characterMotor.velocity.sqrMagnitude > 0f); i++) session.Wait(.05f);
            session.Tap("skill4"); session.Wait(1f);
            // At least seven sounds played over the four skills, and none were missing from the
            // manifest.
            Assert.InRange(LaciaAssets.PlayedSounds - played, 7, 100);
            Assert.Equal(missing, LaciaAssets.MissingSounds);
            // MixedFrames is read around a 200 ms real sleep, so the mixer must advance by at
            // least 1024 frames while the engine is not stepped.
            long mixed = LaciaNativeAudio.MixedFrames;
            Thread.Sleep(200);
            Assert.True(LaciaNativeAudio.Ready && LaciaNativeAudio.MixedFrames >= mixed + 1024);
            // The special's loop at 0.18 x 1.3: full within 6 m, 6/d beyond (half at 12 m), silent from 140 m; a source to the right lowers the left side.
            var loop = player.transform.Find("LaciaSound_specialLoop").GetComponent<LaciaAudioVoice>();
            var camera = Camera.main.transform;
            // volume is the loop's base gain, 0.18 times 1.3, and every expected gain below scales
            // it.
            float volume = .18f * 1.3f;
            // Traced: 12 m ahead gives 6/12 = 0.5 on both sides; 3 m is inside 6 m, so full; 12 m
            // to the right gives 0.5 and lowers the left to 0.25; 150 m is past 140 m, so silent.
            foreach (var (offset, left, right) in new[] { (camera.forward * 12f, .5f, .5f), (camera.forward * 3f, 1f, 1f), (camera.right * 12f, .25f, .5f), (camera.forward * 150f, 0f, 0f) })
            {
                // Each placement is followed by one short step so the gains are recomputed.
                loop.transform.position = camera.position + offset; session.Wait(.02f);
                Assert.Equal(new[] { volume * left, volume * right }, Gains(loop), new FloatNear());
            }
            // Setting volume_sfx to 50 halves the gain at 12 m from 0.5 to 0.25 on both sides.
            RoR2.Console.instance.FindConVar("volume_sfx").SetString("50");
            loop.transform.position = camera.position + camera.forward * 12f; session.Wait(.3f);
            Assert.Equal(new[] { volume * .25f, volume * .25f }, Gains(loop), new FloatNear());
            // Restores full sfx volume so later tests on the shared host get unchanged gains.
            RoR2.Console.instance.FindConVar("volume_sfx").SetString("100");
            // Quitting the engine loop stops the mixer: Ready turns false and the frame count
            // stays put over 100 ms.
            EngineLoop.Quit();
            mixed = LaciaNativeAudio.MixedFrames;
            Thread.Sleep(100);
            Assert.False(LaciaNativeAudio.Ready);
            Assert.Equal(mixed, LaciaNativeAudio.MixedFrames);
        }

        /// <summary>
        /// Compares floats within 1e-4 for assertions on arrays of gains and progress values.
        /// </summary>
        private sealed class FloatNear : IEqualityComparer<float>
        {
            public bool Equals(float a, float b) => Math.Abs(a - b) < 1e-4f;
            /// <summary>
            /// Every value hashes to 0, so values that are near but not equal are never split by
            /// their hash before Equals decides.
            /// </summary>
            public int GetHashCode(float value) => 0;
        }

        /// <summary>
        /// Builds WAV bytes with the given RIFF tag, format tag, channel count and bit depth at
        /// 48000 Hz, plus a LIST chunk and, only when data is not null, a data chunk; the RIFF size
        /// field is left at 0.
        /// </summary>
        private static byte[] Wav(string riff, int tag, int channels, int bits, byte[] data, int formatSize = 16)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(riff.ToCharArray()); writer.Write(0); writer.Write("WAVE".ToCharArray());
            writer.Write("fmt ".ToCharArray()); writer.Write(formatSize);
            // A 40-byte format chunk writes the extensible tag 0xFFFE here and moves the real
            // format tag into the sub-format, after cbSize 22, the valid bits and a channel mask
            // of 3.
            writer.Write((ushort)(formatSize == 40 ? 0xFFFE : tag)); writer.Write((ushort)channels); writer.Write(48000); writer.Write(48000 * channels * bits / 8);
            // Block align is bytes per frame, e.g. 2 channels of 16 bits give 4.
            writer.Write((ushort)(channels * bits / 8)); writer.Write((ushort)bits);
            if (formatSize == 40) { writer.Write((ushort)22); writer.Write((ushort)bits); writer.Write(3); writer.Write((ushort)tag); writer.Write(new byte[14]); }
            // An odd-sized chunk the reader skips with its pad byte.
            writer.Write("LIST".ToCharArray()); writer.Write(3); writer.Write(new byte[4]);
            // Passing null data writes no data chunk at all, which the reader must reject.
            if (data != null) { writer.Write("data".ToCharArray()); writer.Write(data.Length); writer.Write(data); }
            return stream.ToArray();
        }

        [Fact]
        public void WavClipsOfEveryPcmDepthAndFloatAreReadAndMalformedOnesRejected()
        {
            Assert.NotNull(LaciaNativeAudio.Load("footsteps.0"));
            // Reaches the private static manifest by reflection so test files can be registered
            // under new keys.
            var manifest = (Dictionary<string, string>)typeof(LaciaNativeAudio).GetField("manifest", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Writes the bytes to a temp file, points the key at it and loads it, so any exception
            // the reader throws reaches the caller.
            LaciaNativeAudio.Clip Read(string key, byte[] file)
            {
                var path = Path.Combine(Path.GetTempPath(), "lacia-presentation-" + key + ".wav");
                File.WriteAllBytes(path, file); manifest[key] = path;
                return LaciaNativeAudio.Load(key);
            }
            byte[] Bytes<T>(T[] values, Func<T, byte[]> convert) => values.SelectMany(convert).ToArray();
            // Expected samples, traced: 8-bit is unsigned around 128, so 0, 128 and 255 give -1, 0
            // and 127/128; 24-bit little-endian 00 00 80 is -8388608, giving -1, and 00 00 40 is
            // 4194304, giving 0.5; 16- and 32-bit map their minimum to -1 and half of full scale
            // to 0.5; float samples pass through unchanged.
            var clips = new[]
            {
                (Read("pcm8", Wav("RIFF", 1, 1, 8, new byte[] { 0, 128, 255 })), new[] { -1f, 0f, 127f / 128 }),
                (Read("pcm16", Wav("RIFF", 1, 2, 16, Bytes(new short[] { short.MinValue, 16384 }, BitConverter.GetBytes))), new[] { -1f, .5f }),
                (Read("pcm24", Wav("RIFF", 1, 1, 24, new byte[] { 0, 0, 0x80, 0, 0, 0x40 })), new[] { -1f, .5f }),
                (Read("pcm32", Wav("RIFF", 1, 1, 32, Bytes(new[] { int.MinValue, 1 << 30 }, BitConverter.GetBytes))), new[] { -1f, .5f }),
                (Read("float", Wav("RIFF", 3, 2, 32, Bytes(new[] { .25f, -.75f }, BitConverter.GetBytes))), new[] { .25f, -.75f }),
                (Read("extensible", Wav("RIFF", 3, 1, 32, Bytes(new[] { .125f }, BitConverter.GetBytes), 40)), new[] { .125f }),
            };
            foreach (var (clip, samples) in clips) Assert.Equal(samples, clip.data);
            // Two 16-bit stereo samples make one frame, and channels, frames and the 48000 rate
            // come from the header.
            Assert.Equal((2, 1, 48000), (clips[1].Item1.channels, clips[1].Item1.Frames, clips[1].Item1.rate));
            // Only the first 10 characters of the message are compared.
            Assert.Equal("Not RIFF: ", Assert.Throws<InvalidDataException>(() => Read("rifx", Wav("RIFX", 1, 1, 16, new byte[2]))).Message.Substring(0, 10));
            // A file with no data chunk, one with three channels and one with format tag 2 each
            // fail with a message starting Unsupported WAV.
            foreach (var (key, file) in new[] { ("nodata", Wav("RIFF", 1, 1, 16, null)), ("surround", Wav("RIFF", 1, 3, 16, new byte[6])), ("adpcm", Wav("RIFF", 2, 1, 16, new byte[2])) })
                Assert.StartsWith("Unsupported WAV", Assert.Throws<InvalidDataException>(() => Read(key, file)).Message);
            // A 12-bit PCM depth gets its own exact message.
            Assert.Equal("Unsupported PCM bits", Assert.Throws<InvalidDataException>(() => Read("pcm12", Wav("RIFF", 1, 1, 12, new byte[3]))).Message);
            // An unknown key loads as null rather than throwing, and LaciaAssets.Sound also counts
            // it as missing.
            Assert.Null(LaciaNativeAudio.Load("no such sound"));
            int missing = LaciaAssets.MissingSounds;
            Assert.Null(LaciaAssets.Sound("no such sound", Vector3.zero));
            Assert.Equal(missing + 1, LaciaAssets.MissingSounds);
        }
    }
}
