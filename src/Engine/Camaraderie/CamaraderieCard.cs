/*
 * Wraps one camaraderie card's data record, looks up its card type and energy type through Game,
 * and presents its display values through ICard. The data constructor resolves these lookups at
 * once. The context-only constructor leaves every field empty until Load restores the data from a
 * save and then runs the same lookup. Save persists only the card data, target ID and linked card,
 * so the type and energy type are rebuilt on each load. TargetID returns a per-instance override
 * when one is set, and otherwise the target named in the card data.
 */
namespace Peltetix.SRRW.Engine.Camaraderie
{
    using System;
    using Peltetix.SRRW.Data;
    using UI;
    using UnityEngine;

    public class CamaraderieCard : GameElement, ICard
    {
        #region Private Fields

        /// <summary>
        /// The source record; the type and energy fields are derived from it by LoadData.
        /// </summary>
        private CamaraderieCardData camaraderieCardData;
        private CamaraderieCardTypeData camaraderieCardTypeData;
        private String targetID;
        private CamaraderieCard linkedCard;
        private EnergyTypeData energyType;

        #endregion

        #region Constructors

        public CamaraderieCard(IGameContext context, CamaraderieCardData camaraderieCardData) : base(context)
        {
            this.camaraderieCardData = camaraderieCardData;
            LoadData();
        }

        /// <summary>
        /// Used before Load; until Load runs, the card data is null and ICard members that read it
        /// would throw.
        /// </summary>
        public CamaraderieCard(IGameContext context) : base(context)
        {
            
        }

        #endregion
        #region ICamaraderieCard implementation

        public override void Load(SRRWGameSave.GameElementSave save)
        {
            base.Load(save);
            // The save must be a CamaraderieCardSave, or the cast gives null and the next line
            // throws.
            SRRWGameSave.CamaraderieCardSave camaraderieCardSave = save as SRRWGameSave.CamaraderieCardSave;
            camaraderieCardData = camaraderieCardSave.LoadCamaraderieCardData();
            targetID = camaraderieCardSave.LoadTargetID();
            linkedCard = camaraderieCardSave.LoadLinkedCard();
            // Must follow the data restore, since the lookups read the type and energy keys from
            // camaraderieCardData.
            LoadData();
        }

        public override void Save(SRRWGameSave.GameElementSave save)
        {
            // The type and energy type are not written here; Load derives them again from the card
            // data.
            base.Save(save);
            (save as SRRWGameSave.CamaraderieCardSave).SaveCamaraderieCardData(camaraderieCardData);
            (save as SRRWGameSave.CamaraderieCardSave).SaveTargetID(targetID);
            (save as SRRWGameSave.CamaraderieCardSave).SaveLinkedCard(linkedCard);
        }
        public CamaraderieCardData CamaraderieCardData => camaraderieCardData;
        public CamaraderieCardTypeData CamaraderieCardTypeData => camaraderieCardTypeData;

        public String TargetID
        {
            // A null or empty override falls back to the data's target, so setting "" restores the
            // default.
            get { return string.IsNullOrEmpty(targetID) ? camaraderieCardData.targetID : targetID; }
            set { targetID = value; }
        }

        public CamaraderieCard LinkedCard
        {
            get { return linkedCard; }
            set { linkedCard = value; }
        }

        public EnergyTypeData EnergyType => energyType;
        #endregion

        #region Private Methods

        void LoadData()
        {
            camaraderieCardTypeData = Game.GetCamaraderieCardTypeData(camaraderieCardData.type);
            // An unknown type is only logged and the card still builds; ICard members that read
            // camaraderieCardTypeData (Type, IsQuirk, Frame, Priority) would then throw.
            if (camaraderieCardTypeData == null)
            {
                Debug.LogErrorFormat("Camaraderie card \"{0}\" has invalid type \"{1}\".", camaraderieCardData.id, camaraderieCardData.type);
            }

            energyType = Game.GetEnergyTypeData(camaraderieCardData.energyType);
        }

        #endregion

        #region ICard Support

        String ICard.Name => Game.GetCamaraderieString(camaraderieCardData.name);
        String ICard.Image => camaraderieCardData.image;
        String ICard.Description => Game.GetCamaraderieString(camaraderieCardData.description);
        String ICard.Type => Game.GetCamaraderieString(camaraderieCardTypeData.name);
        /// <summary>
        /// Ordinal, case-sensitive comparison against the type's id.
        /// </summary>
        bool ICard.IsQuirk => camaraderieCardTypeData.id.Equals("quirk");
        String ICard.Frame => camaraderieCardTypeData.frame;
        float ICard.Priority => camaraderieCardTypeData.priority;
        int ICard.Cost => camaraderieCardData.cost;
        int ICard.GainAffection => camaraderieCardData.gainAffection;
            
        String ICard.TargetDescription
        {
            get
            {
                CardTargetType targetType = camaraderieCardData.GetTargetType();
                // All and AllOther share one label, and Any, AnyOther and ID share another; any
                // other target type yields an empty string.
                switch(targetType)
                {
                    case CardTargetType.All:
                    case CardTargetType.AllOther:
                        return Game.GetUIString("camaraderieCardTargetTypeAll");
                    case CardTargetType.Any:
                    case CardTargetType.AnyOther:
                    case CardTargetType.ID:
                        return Game.GetUIString("camaraderieCardTargetTypeFriend");
                    case CardTargetType.Self:
                        return Game.GetUIString("camaraderieCardTargetTypeSelf");
                }
                return String.Empty;
            }
        }

        Boolean ICard.Hidden => camaraderieCardData.hidden;
        float ICard.TargetRequiredAffectionLevel => camaraderieCardData.requiredAffection;

        #endregion
    }
}
