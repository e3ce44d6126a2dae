// One booted host for the whole test process: Harmony patches are process-wide. Each test starts
// its own run; the tests do not run in parallel.
using System;
using System.IO;
using StandInHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lacia.Tests
{
    public sealed class HostFixture
    {
        public static readonly StringWriter Log = new StringWriter();
        public HostFixture()
        {
            var output = Console.Out;
            Console.SetOut(new Tee(output, Log));
            Session.Boot(Path.Combine(AppContext.BaseDirectory, "Lacia.dll"));
        }
        /// <summary>A new run with the given loadout, the player out of the pod on flat ground.</summary>
        public Session Start(uint skin = 0, int primary = 0, int secondary = 0, int utility = 0, int special = 0)
        {
            var session = new Session();
            session.Loadout.skin = skin;
            var variants = new[] { primary, secondary, utility, special };
            for (int i = 0; i < 4; i++) session.Loadout.variants[i] = variants[i];
            session.StartRun();
            return session;
        }
        /// <summary>The health a body has lost.</summary>
        public static float Lost(RoR2.CharacterBody body) => body.maxHealth - body.healthComponent.health;
        public static EntityStates.EntityState BodyState(RoR2.CharacterBody body) => RoR2.EntityStateMachine.FindByCustomName(body.gameObject, "Body").state;
        private sealed class Tee : TextWriter
        {
            private readonly TextWriter a, b;
            public Tee(TextWriter a, TextWriter b) { this.a = a; this.b = b; }
            public override System.Text.Encoding Encoding => a.Encoding;
            public override void Write(char value) { lock (b) { a.Write(value); b.Write(value); } }
            public override void Write(string value) { lock (b) { a.Write(value); b.Write(value); } }
            public override void WriteLine(string value) { lock (b) { a.WriteLine(value); b.WriteLine(value); } }
        }
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }
}
