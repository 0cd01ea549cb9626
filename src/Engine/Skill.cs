using System.Collections.Generic;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Engine {
    
    /// <summary>
    /// A skill.
    /// </summary>
    public class Skill : GameElement {

        private SkillData skillData;
        /// <summary>
        /// Both fields are null until Load runs. ResourceCost, SkillResourceCost and Traits all
        /// rely on it.
        /// </summary>
        private ResourceCollection resourceCost;
        private List<Trait> traits;

        /// <summary>
        /// Instantiate a skill.
        /// </summary>
        public Skill(IGameContext context, SkillData skillData) 
        : base(context, skillData) {

            this.skillData = skillData;
        }

        /// <summary>
        /// Get the raw skill data.
        /// </summary>
        public SkillData SkillData {
            get {
                return skillData;
            }
        }

        /// <summary>
        /// Get the user-facing name for this skill.
        /// </summary>
        public string Name {
            get {
                return Game.GetSkillString(skillData.name);
            }
        }

        /// <summary>
        /// Get the user-facing description for this skill.
        /// </summary>
        public string Description {
            get {
                return Game.GetSkillString(skillData.description);
            }
        }

        /// <summary>
        /// The set of resources needed for using this skill once.
        /// </summary>
        public ResourceCollection.ReadOnlyCollection ResourceCost {
            get {
                return resourceCost.ReadOnly;
            }
        }

        /// <summary>
        /// The skill resources needed for using this skill once.
        /// </summary>
        public int SkillResourceCost {
            get {
                // Reads the skill resource amount set by Load.
                return resourceCost[Game.SkillResourceType];
            }
        }

        /// <summary>
        /// The set of traits for this skill;
        /// </summary>
        public List<Trait> Traits {
            get {
                return traits;
            }
        }

        /// <summary>
        /// Load data.
        /// </summary>
        public void Load() {
            resourceCost = new ResourceCollection();
            // Only the skill resource type is filled from data, so the cost holds a single entry.
            resourceCost[Game.SkillResourceType] = skillData.resourceCost;
            traits = new List<Trait>();
            // A missing trait array yields an empty list. IDs the game doesn't know are skipped
            // without error, and an ID listed twice is looked up and added twice.
            if (skillData.traits != null) {
                for (int i = 0, len = skillData.traits.Length; i < len; ++i) {
                    if (Game.HasTrait(skillData.traits[i])) {
                        traits.Add(Game.GetTrait(skillData.traits[i]));
                    }
                }
            }
        }
    }

}
