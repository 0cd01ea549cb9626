/*
 * Serializable record of a merchant's name, sprite, stock lists, heal count, healing cost and
 * intro dialogue, with no logic of its own.
 */
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.Data
{
    [System.Serializable]
    public class MerchantData : GameElementData
    {
        public string name;
        public string sprite;
        public string[] units;
        public string[] equipment;
        public string[] rewardGenerationGroups;
        public int availableHeals;
        public string[] healingCost;
        public string introDialogueTitle;
        public string introDialogueText;
    }
}
