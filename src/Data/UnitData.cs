/*
 * Holds a unit's definition as Unity stores it: plain strings and arrays. OnAfterDeserialize turns
 * the tags, personality tags, valid planets and faction text into the runtime Tags,
 * PersonalityTags, ValidPlanetIDs and Faction fields. The localized getters pass the stored name,
 * bio and skill strings to context.Game.GetUnitString, so their text comes from the game at call
 * time.
 */
using System;
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
    [Serializable]
    public class UnitData : GameElementData, ISerializationCallbackReceiver
    {
        // What a unit gains on reaching a level (levelUps[0] is level 2).
        [Serializable]
        public class LevelUpData
        {
            public int resourceCost;
            public float health;
            public float armor;
            public float shield;
            public float energy;
            public float damagePower;
            public float armorDamagePower;
            public float timeDamagePower;
            public string[] powers;
            public string[] traits;
            public string[] camaraderieCards;
            public string[] unitModifiers;
            public string[] powerModifiers;
        }

        public string firstName;
        public string lastName;
        public string bio;
        public string unitClass;
        public string faction;
        public string colorPalette;
        public int voicePitch;
        public bool isPlayerUnit;
        public bool startsUnlocked;
        public bool hiddenWhileLocked;
        public string parentUnitID;
        public bool disableRevive;
        public string capturedAdversaryID;
        public int capturedHierarchyValue;
        public int initialLevel;
        public int resourceValue;
        public string[] tags;
        public string[] personalityTags;
        public string[] validPlanets;
        public string[] uiSkills;
        public string[] powers;
        public string[] traits;
        public string[] camaraderieCards;
        public string[] unitModifiers;
        public string[] powerModifiers;
        public LevelUpData[] levelUps;

        /// <summary>
        /// These are built only in OnAfterDeserialize and are marked NonSerialized, so they are
        /// never stored. They stay null on an instance that was never deserialized.
        /// </summary>
        [NonSerialized] public HashSet<string> Tags;
        [NonSerialized] public HashSet<string> PersonalityTags;
        [NonSerialized] public List<string> ValidPlanetIDs;
        [NonSerialized] public Unit.Faction Faction;

        public string GetLocalizedFirstName(IGameContext context)
        {
            return context.Game.GetUnitString(firstName);
        }

        public string GetLocalizedLastName(IGameContext context)
        {
            return context.Game.GetUnitString(lastName);
        }

        public string GetLocalizedBio(IGameContext context)
        {
            return context.Game.GetUnitString(bio);
        }

        // uiSkills holds pairs: skill name id, grade.
        public List<UnitUISkillPair> GetLocalizedUISkillNamesAndGrades(IGameContext context)
        {
            var result = new List<UnitUISkillPair>();
            // Starting at 1 and stepping by 2 reads the name at i - 1 and the grade at i. For
            // ["n1", "A", "n2"] only one pair is made and the unpaired last entry is dropped. A
            // null array gives an empty list.
            for (int i = 1; uiSkills != null && i < uiSkills.Length; i += 2)
            {
                result.Add(new UnitUISkillPair { name = context.Game.GetUnitString(uiSkills[i - 1]), grade = uiSkills[i] });
            }
            return result;
        }

        public void OnAfterDeserialize()
        {
            // Null arrays become empty collections, so the runtime fields are set after every
            // load. Duplicate tags collapse into one set entry, while ValidPlanetIDs keeps both
            // duplicates and order.
            Tags = new HashSet<string>(tags ?? new string[0]);
            PersonalityTags = new HashSet<string>(personalityTags ?? new string[0]);
            ValidPlanetIDs = new List<string>(validPlanets ?? new string[0]);
            // Unit.Faction.None is passed as the fallback value.
            Faction = faction.ToEnum(Unit.Faction.None);
        }

        /// <summary>
        /// Nothing is written back, so runtime edits to Tags or Faction never reach the stored
        /// arrays. They are rebuilt from those arrays on each load.
        /// </summary>
        public void OnBeforeSerialize()
        {
        }
    }

    public struct UnitUISkillPair
    {
        public string name;
        public string grade;
    }
}
