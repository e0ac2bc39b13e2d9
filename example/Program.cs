// Does the game's part for trying the plug-in: loads it as BepInEx would, hosts or joins a world
// with the local player and runs each typed line through the game console until input ends.
using Dordetor.UnifiedSkills;
using System;
using System.Globalization;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        int port = 0;
        int colon = args.Length < 3 || args[0] != "client" ? -1 : args[2].LastIndexOf(':');
        if (args.Length < 3 || !(args[0] == "host" ? int.TryParse(args[2], out port) : colon > 0 && int.TryParse(args[2].Substring(colon + 1), out port)))
        {
            System.Console.Error.WriteLine("Usage: example host <name> <port> [Skill=level ...] | example client <name> <address>:<port> [Skill=level ...]");
            return 2;
        }
        new GameObject("BepInEx_Manager").AddComponent<ValvaNia>();
        var skills = new Skills();
        for (int i = 3; i < args.Length; i++)
        {
            // A record is a skill name or numeric ID and a level, e.g. Swords=37 or 102=-12.5.
            string[] record = args[i].Split('=');
            Skills.SkillType skillType;
            float level;
            if (record.Length != 2 || !Enum.TryParse(record[0], true, out skillType) || !float.TryParse(record[1], NumberStyles.Float, CultureInfo.InvariantCulture, out level))
            {
                System.Console.Error.WriteLine("Not a skill record: " + args[i]);
                return 2;
            }
            skills.GetSkill(skillType).m_level = level;
        }
        // The player comes first, so that joining can tell the host its name.
        Player.m_localPlayer = new Player(args[1], skills);
        if (colon > 0) ZNet.SetServerHost(args[2].Substring(0, colon), port);
        else ZNet.SetServer(port);
        new GameObject("_NetworkManager").AddComponent<ZNet>();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        Console console = new GameObject("Console").AddComponent<Console>();
        string line;
        while ((line = System.Console.ReadLine()) != null) console.TryRunCommand(line);
        return 0;
    }
}
