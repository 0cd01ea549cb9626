using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Peltetix.SRRW.Engine.Adversary
{
    /// <summary>
    /// Expands tokens of the form {Target,Code,...} in adversary text. The first component names
    /// the target and the rest are text codes. Quest targets take a quest ID and a 1-based step
    /// number before their codes.
    /// </summary>
    public static class AdversaryTextFormatter
    {
        #region Helpers

        /// <summary>
        /// An enum used to distinguish between target
        /// types in an adversary text formatter token.
        /// </summary>
        private enum TargetType
        {
            None,
            MissionTarget,
            ReplyTarget,
            QuestTarget,
            DialogueTarget,
        }

        /// <summary>
        /// An enum used to distinguish between different
        /// types of info to retrieve about the target.
        /// </summary>
        private enum TextCode
        {
            None,
            RankTitle,
            FirstName,
            LastName,
            Planet,
        }
        #endregion

        #region Fields

        /// <summary>
        /// A <see cref="Regex"/> to match against for tokens.
        /// </summary>
        private static Regex tokenRegex = new Regex(@"{(.+?)}");

        /// <summary>
        /// A <see cref="StringBuilder"/> that is re-used for each tag.
        /// </summary>
        private static StringBuilder stringBuilder = new StringBuilder();
        #endregion

        #region Methods

        /// <summary>
        /// Format the specified text based on tokenized strings enclosed
        /// by brackets.
        /// </summary>
        /// <param name="text">
        /// The text to format.
        /// </param>
        /// <returns>
        /// The formatted text.
        /// </returns>
        public static string Format(this string text, Mission activeMission,
            Adversary replyTarget, Adversary dialogueTarget)
        {
            // Replaces one token per pass, always the leftmost remaining one, since each
            // replacement shifts the text after it. Any token that cannot be resolved ends
            // formatting. The text is returned as it stands, with that token and all later ones
            // unexpanded.
            while (true)
            {
                var match = tokenRegex.Match(text);

                if (match.Success)
                {
                    var components = match.Groups[1].Value.Split(',');
                    // A first component that has no case below also ends formatting.
                    var targetType = components[0].ToEnum(TargetType.None);

                    switch (targetType)
                    {
                        case TargetType.MissionTarget:
                            if (activeMission == null)
                            {
                                return text;
                            }
                            text = ReplaceMatch(text, match, activeMission
                                .MissionAdversary, components, 1, null);
                            continue;
                        case TargetType.ReplyTarget:
                            text = ReplaceMatch(text, match, replyTarget, components, 1,
                                null);
                            continue;
                        case TargetType.QuestTarget:
                            if (activeMission == null)
                            {
                                return text;
                            }
                            // Needs the quest ID and the step number; text codes start at index 3.
                            if (components.Length < 3)
                            {
                                return text;
                            }
                            var questID = components[1];
                            var index = components[2];
                            var quests = activeMission.Game.GetAllActiveQuests();
                            if (!quests.Has(questID))
                            {
                                return text;
                            }
                            int intIndex;
                            if (!int.TryParse(index, out intIndex))
                            {
                                return text;
                            }
                            var quest = quests[questID];
                            // The step number is 1-based, so 2 reads step index 1. A number past
                            // the last step stops formatting.
                            if (intIndex - 1 >= quest.NumSteps)
                            {
                                return text;
                            }
                            var questStep = quest.GetQuestStep(intIndex - 1);
                            // Only quest tokens supply a planet. For other targets a Planet code
                            // adds nothing.
                            text = ReplaceMatch(text, match, questStep.adversary,
                                components, 3, questStep.planet);
                            continue;
                        case TargetType.DialogueTarget:
                            text = ReplaceMatch(text, match, dialogueTarget, components, 1,
                                null);
                            continue;
                    }
                }
                return text;
            }
        }

        /// <summary>
        /// Replaces the specified <see cref="Match"/> with the properties specified
        /// by the specified components.
        /// </summary>
        /// <param name="text">
        /// The original text containing the <see cref="Match"/>.
        /// </param>
        /// <param name="match">
        /// The <see cref="Match"/> to replace.
        /// </param>
        /// <param name="adversary">
        /// The <see cref="Adversary"/> based on the <paramref name="match"/> type.
        /// </param>
        /// <param name="components">
        /// The array of strings representing the <see cref="Match"/> components.
        /// </param>
        /// <param name="startIndex">
        /// The index within the <paramref name="components"/> from which to start reading.
        /// </param>
        /// <returns>
        /// The text with the replaced <paramref name="match"/>.
        /// </returns>
        private static string ReplaceMatch(string text, Match match,
            Adversary adversary,
            string[] components, int startIndex, Planet planet)
        {
            // Cleared on every call, because one builder is shared by all calls.
            stringBuilder.Clear();

            // Codes are joined by single spaces. The space is added even when a code appends
            // nothing (null adversary, missing rank or unknown code), so
            // {ReplyTarget,FirstName,LastName} with no reply target becomes one space.
            for (var i = startIndex; i < components.Length; ++i)
            {
                var textCode = components[i].ToEnum(TextCode.None);
                switch (textCode)
                {
                    case TextCode.RankTitle:
                        if (adversary != null && adversary.Rank != null)
                        {
                            stringBuilder.Append(adversary.Rank.Name);
                        }
                        break;
                    case TextCode.FirstName:
                        if (adversary != null)
                        {
                            stringBuilder.Append(adversary.FirstName);
                        }
                        break;
                    case TextCode.LastName:
                        if (adversary != null)
                        {
                            stringBuilder.Append(adversary.LastName);
                        }
                        break;
                    case TextCode.Planet:
                        if (planet != null)
                        {
                            stringBuilder.Append(planet.Name);
                        }
                        break;
                }
                // Check if we haven't reached the end, and the next index
                // needs to be between this and the next component
                if (i + 1 < components.Length)
                {
                    stringBuilder.Append(" ");
                }
            }
            // Replaces exactly the matched span, braces included.
            return text.Remove(match.Index, match.Length)
                .Insert(match.Index, stringBuilder.ToString());
        }
        #endregion
    }
}
