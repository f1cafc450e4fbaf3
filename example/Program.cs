// The start: loads the plugin as the mod loader would, plays the named movement states at 60
// frames a second, and says what afterimages each left.
//   dotnet run --project example -- [game folder] state:seconds ...
using System;
using System.Globalization;
using System.Linq;
using Example;
using UnityEngine;

string gameFolder = args.Length > 0 && !args[0].Contains(':') ? args[0] : "game";
var plays = args.Where(arg => arg.Contains(':')).Select(arg => arg.Split(':')).ToArray();
if (args.Length == 0 || plays.Any(p => p.Length != 2 || !GameHost.States.Contains(p[0])
    || !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
{
    Console.Error.WriteLine($"usage: dotnet run --project example -- [game folder] state:seconds ...\n  states: {string.Join(", ", GameHost.States)}");
    return 2;
}

var host = new GameHost(gameFolder);
host.LoadPlugin();
host.BuildWorld();
foreach (string[] play in plays)
{
    int spawned = host.Play(play[0], float.Parse(play[1], CultureInfo.InvariantCulture));
    Console.WriteLine($"== {play[0]} for {play[1]} s: {spawned} afterimages spawned, {GameHost.Afterimages().Length} alive");
    // One line for each look among the live afterimages.
    var looks = GameHost.Afterimages().SelectMany(GameHost.Materials).Select(m =>
        $"   shader {m.shader.name}, gradient {m.GetTexture("_MainTex")?.name ?? "none"}, " +
        $"_Lifetime {m.GetFloat("_Lifetime").ToString(CultureInfo.InvariantCulture)}, _FadeSpeed {m.GetFloat("_FadeSpeed").ToString(CultureInfo.InvariantCulture)}");
    foreach (var look in looks.GroupBy(l => l))
        Console.WriteLine($"{look.Key} ({look.Count()} materials)");
}

host.UnloadPlugin();
Console.WriteLine($"== unloaded: {GameHost.Afterimages().Length} afterimages alive");
return 0;
