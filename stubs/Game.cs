// Stand-in for the part of the game (Valheim) that the plug-in and the example call: the local
// player, its skill records and the in-game console. The game cannot be had here; these classes
// keep the game's names, in the global namespace as in its own assembly.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Player
{
    public static Player m_localPlayer;

    private readonly string m_name;
    private readonly Skills m_skills;

    public Player(string name, Skills skills)
    {
        m_name = name;
        m_skills = skills;
    }

    public Skills GetSkills() { return m_skills; }

    public string GetPlayerName() { return m_name; }
}

public class Skills
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Ride = 110, All = 999
    }

    public class SkillDef
    {
        public SkillType m_skill;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
    }

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType skillType)
    {
        // A skill gets its record the first time it is used.
        Skill skill;
        if (!m_skillData.TryGetValue(skillType, out skill))
        {
            skill = new Skill { m_info = new SkillDef { m_skill = skillType } };
            m_skillData[skillType] = skill;
        }
        return skill;
    }
}

public class Terminal : MonoBehaviour
{
    private static readonly Dictionary<string, ConsoleCommand> Commands = new Dictionary<string, ConsoleCommand>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        internal readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            m_action = action;
            Commands[command.ToLowerInvariant()] = this;
        }
    }

    public void AddString(string text)
    {
        System.Console.WriteLine(text);
    }

    public void TryRunCommand(string text)
    {
        string[] args = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        ConsoleCommand command;
        if (args.Length == 0) return;
        if (!Commands.TryGetValue(args[0].ToLowerInvariant(), out command)) { AddString("Unknown command: " + args[0]); return; }
        lock (ZNet.MainThread) command.m_action(new ConsoleEventArgs { Args = args, Context = this });
    }
}

public class Console : Terminal
{
    public static Console instance;

    private void Awake() { instance = this; }
}
