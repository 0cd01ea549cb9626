using System.Collections.Generic;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Engine {

    /// <summary>
    /// A power.
    /// </summary>
    public class Power : GameElement {

        /// <summary>
        /// Specifies power interstitial animation modes.
        /// </summary>
        public enum InterstitialModes {
            Default,
            ForcedOn,
            ForcedOff,
        }

        /// <summary>
        /// Specifies the type of power move.
        /// </summary>
        public enum MoveType {
            None,
            Forward,
            Backward,
        }

        /// <summary>
        /// Specifies power attack redirection.
        /// </summary>
        public enum PowerAttackRedirection {
            None,
            Self,
            RandomAlly,
            RandomOtherAlly,
        }

        /// <summary>
        /// Specifies power hostility requirements.
        /// </summary>
        public enum PowerHostility {
            Ally,
            Enemy,
            Any,
        }

        /// <summary>
        /// Specifies power range restrictions.
        /// </summary>
        public enum PowerRange {
            Close,
            Any,
        }

        /// <summary>
        /// Specifies power target.
        /// </summary>
        public enum PowerTarget {
            Single,
            Self,
            Other,
            AOE,
            OtherAOE,
            Random,
            OtherRandom,
        }

        /// <summary>
        /// Specifies power target redirection.
        /// </summary>
        public enum PowerTargetRedirection {
            None,
            Self,
            RandomAlly,
            RandomOtherAlly,
            RandomEnemy,
            RandomOtherEnemy,
            RandomOpposite
        }

        /// <summary>
        /// Only powerData is set by the constructor. Category, InterstitialMode and UnmodifiedTags
        /// keep their defaults (null, Default, null) until Load runs.
        /// </summary>
        private PowerData powerData;
        private PowerCategoryData category;
        private InterstitialModes interstitialMode;
        private HashSet<string> unmodifiedTags;

        /// <summary>
        /// Instantiate a power.
        /// </summary>
        public Power(IGameContext context, PowerData powerData) 
        : base(context, powerData) {

            this.powerData = powerData;
        }

        /// <summary>
        /// Get the representative data.
        /// </summary>
        public PowerData PowerData {
            get {
                return powerData;
            }
        }

        /// <summary>
        /// The name of this power.
        /// </summary>
        public string Name {
            get {
                // The name key is resolved through the power strings on every read.
                return Game.GetPowerString(powerData.name);
            }
        }

        /// <summary>
        /// The description of this power.
        /// </summary>
        public string Description {
            get {
                return Game.GetPowerString(powerData.description);
            }
        }

        /// <summary>
        /// The category of this power.
        /// </summary>
        public PowerCategoryData Category {
            get {
                return category;
            }
        }

        /// <summary>
        /// Get the localized user-facing name for this power's category.
        /// </summary>
        public string CategoryName {
            get {
                return Game.GetPowerString(category.name);
            }
        }

        /// <summary>
        /// Interstitial mode.
        /// </summary>
        public InterstitialModes InterstitialMode {
            get {
                return interstitialMode;
            }
        }

        /// <summary>
        /// The set of unmodified tags associated with this power
        /// that will be added to the tags set when the power
        /// is first used during a combat state.
        /// </summary>
        public HashSet<string> UnmodifiedTags {
            get {
                return unmodifiedTags;
            }
        }

        /// <summary>
        /// Load data.
        /// </summary>
        public void Load() {
            // An unknown category ID leaves category null. CategoryName reads category.name, so it
            // needs a category resolved here.
            category = Game.HasPowerCategory(powerData.category) ? Game.GetPowerCategory(powerData.category) : null;
            // Default is the fallback passed to ToEnum for values that don't map to a mode.
            interstitialMode = EnumExtensions.ToEnum<InterstitialModes>(powerData.interstitialMode, InterstitialModes.Default);
            // The tags are copied into a new set, so later changes to the set don't touch
            // powerData.tags and duplicate tags collapse to one entry. The HashSet constructor
            // throws ArgumentNullException if tags is null.
            unmodifiedTags = new HashSet<string>(powerData.tags);
        }
    }

}
