// The start: loads the plug-in and the game, starts a run with Lacia seated in a survivor pod,
// then runs the player's inputs from standard input, one command a line. The options pick the
// loadout: --skin N and --primary/--secondary/--utility/--special N (a skill slot's variant).
using System;
using System.IO;
using StandInHost;
using UnityEngine;

var session = new Session();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    int value = int.Parse(args[i + 1]);
    int slot = Array.IndexOf(new[] { "--primary", "--secondary", "--utility", "--special" }, args[i]);
    if (args[i] == "--skin") session.Loadout.skin = (uint)value;
    else if (slot >= 0) session.Loadout.variants[slot] = value;
    else { Console.Error.WriteLine("unknown option " + args[i]); return 2; }
}
Session.Boot(Path.Combine(AppContext.BaseDirectory, "Lacia.dll"));
session.StartRun();
string line;
while ((line = Console.ReadLine()) != null)
{
    var output = session.Execute(line);
    if (output != null) Console.WriteLine(output);
}
EngineLoop.Quit();
return 0;
