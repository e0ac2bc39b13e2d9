namespace Dordetor.UnifiedSkills
{
    internal static class DordetorSkillSorting
    {
        /// <summary>
        /// The name of the skill's type. A modded skill with no enum name shows its number.
        /// </summary>
        internal static string GetSkillDisplayName(Skills.Skill skill) { return skill.m_info.m_skill.ToString(); }
    }
}
