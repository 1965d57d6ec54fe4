// Does the host's part for the resource on the CitizenFX stand-in: run it from the repository root,
// the resource's folder. FXServer's "+set name value" arguments become convars. Each line typed is
// a command, "press N", "hold N F", "wait MS" or "quit".
using System;
using CitizenFX.Core;

var host = new Host();
for (int i = 0; i + 2 < args.Length; i++)
    if (args[i] == "+set") host.SetConvar(args[++i], args[++i]);
host.Start("TelleRen-ObjectSpawner", Environment.CurrentDirectory);
host.Connect();
host.Wait(2000);

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (words.Length == 0 ? "" : words[0])
    {
        case "quit": return;
        case "press": host.Hold(int.Parse(words[1]), 1); host.RunFrames(1); break;
        case "hold": host.Hold(int.Parse(words[1]), int.Parse(words[2])); host.RunFrames(int.Parse(words[2])); break;
        case "wait": host.Wait(int.Parse(words[1])); break;
        default: host.Type(line); host.RunFrames(1); break;
    }
}
