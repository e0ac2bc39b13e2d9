/*
 * Registers a plug-in that applies this assembly's Harmony patches and adds the kskills console
 * command, which hands its words to DordetorSkillAdmin.ExecuteConsole. It also gives that admin
 * code a log and reflective read and write access to the private skill dictionary of a Skills
 * object. Awake must run before any of this is used, because it sets the static Instance and binds
 * the switch for the set command.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dordetor.UnifiedSkills
{
    [BepInPlugin(PluginGuid, "Dordetor Unified Skills", "0.2.4")]
    public class ValvaNia : BaseUnityPlugin
    {
        private const string PluginGuid = "Dordetor.UnifiedSkills";

        internal static ValvaNia Instance;
        /// <summary>
        /// Null until Awake binds it. A missing config file leaves it false.
        /// </summary>
        internal static ConfigEntry<bool> AllowHostTestSet;

        /// <summary>
        /// Stays false if any step of Awake throws, so a failed patch or a failed command
        /// registration leaves it off.
        /// </summary>
        internal bool ActiveForAdmin;

        private void Awake()
        {
            Instance = this;
            try
            {
                AllowHostTestSet = Config.Bind("Admin", "Allow Host Test Set Command", false, "Lets kskills set write a raw skill level. For testing only.");
                new Harmony(PluginGuid).PatchAll(typeof(ValvaNia).Assembly);
                new Terminal.ConsoleCommand("kskills", "kskills <players|inspect|preview|half|reset|set> [player] [skill] [level]", RunConsole);
                ActiveForAdmin = true;
            }
            catch (Exception e)
            {
                Logger.LogError("Initialization failed; skill administration stays disabled: " + e);
            }
        }

        private static void RunConsole(Terminal.ConsoleEventArgs args)
        {
            if (args.Args.Length < 2)
            {
                args.Context.AddString("Usage: kskills <players|inspect|preview|half|reset|set> [player name or peer UID] [skill ID/name] [level]");
                return;
            }
            // Args[0] is the command word itself, so Args[1] is the subcommand. Missing later
            // words arrive as null: "kskills players" passes "players", null, null, null.
            DordetorSkillAdmin.ExecuteConsole(args.Context, args.Args[1], Arg(args.Args, 2), Arg(args.Args, 3), Arg(args.Args, 4));
        }

        private static string Arg(string[] args, int index) { return index < args.Length ? args[index] : null; }

        internal void AdminLog(string message) { Logger.LogInfo(message); }

        internal void AdminWarn(string message) { Logger.LogWarning(message); }

        /// <summary>
        /// The game keeps the records in a private dictionary, read through AccessTools. Null when
        /// it cannot be read.
        /// </summary>
        internal static List<KeyValuePair<Skills.SkillType, Skills.Skill>> GetSkillEntries(Skills skills)
        {
            Dictionary<Skills.SkillType, Skills.Skill> data = SkillData(skills);
            // The list is a snapshot of the entries, so records added or removed later do not
            // appear in it.
            return data == null ? null : data.ToList();
        }

        /// <summary>
        /// Writes the requested raw level, unclamped, into an existing record only, and hands back
        /// the level the record then holds.
        /// </summary>
        internal bool TrySetSkillLevel(Skills skills, Skills.SkillType skillType, float requested, out float newLevel)
        {
            newLevel = 0f;
            Dictionary<Skills.SkillType, Skills.Skill> data = SkillData(skills);
            Skills.Skill skill;
            // No record is ever created: a skill type without an entry gives false, with newLevel
            // left at 0.
            if (data == null || !data.TryGetValue(skillType, out skill) || skill == null) return false;
            skill.m_level = requested;
            // The result is read back from the record rather than copied from the request. Setting
            // Swords to -300 reports -300.
            newLevel = skill.m_level;
            return true;
        }

        private static Dictionary<Skills.SkillType, Skills.Skill> SkillData(Skills skills)
        {
            // A missing field makes AccessTools.Field return null, so ?. gives null. A field of
            // another type gives null through as, and any exception thrown by reflection also
            // gives null.
            try { return AccessTools.Field(typeof(Skills), "m_skillData")?.GetValue(skills) as Dictionary<Skills.SkillType, Skills.Skill>; }
            catch (Exception) { return null; }
        }
    }
}
