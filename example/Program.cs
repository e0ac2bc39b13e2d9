// Does the host's part for trying the plug-in: loads it as BepInEx would, starts the world with
// the local player and runs each typed line through the game console until input ends.
using Dordetor.UnifiedSkills;
using System;
using System.Globalization;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        int port;
        if (args.Length < 3 || args[0] != "host" || !int.TryParse(args[2], out port))
        {
            System.Console.Error.WriteLine("Usage: example host <name> <port> [Skill=level ...]");
            return 2;
        }
        new GameObject("BepInEx_Manager").AddComponent<ValvaNia>();
        new GameObject("_NetworkManager").AddComponent<ZNet>();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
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
        Player.m_localPlayer = new Player(args[1], skills);
        Console console = new GameObject("Console").AddComponent<Console>();
        string line;
        while ((line = System.Console.ReadLine()) != null) console.TryRunCommand(line);
        return 0;
    }
}
