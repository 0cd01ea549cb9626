/*
 * Holds one dialogue line together with up to two override units and an adversary. The constructor
 * fixes which unit appears on which side, and the line's text is formatted on demand. Load and
 * Save round-trip all four fields. The camaraderie ID joins the dialogue ID with both units' IDs.
 */
using System;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine.Adversary;
using static Peltetix.SRRW.Engine.SRRWGameSave;

namespace Peltetix.SRRW.Engine
{
    public class DialogueText : GameElement
    {
        DialogueTextData dialogueTextData;
        Unit overrideLeftUnit;
        Unit overrideRightUnit;
        Adversary.Adversary adversary;

        /// <summary>
        /// The element ID is the data id plus "_" and a fresh GUID, so two instances of the same
        /// dialogue still get distinct IDs.
        /// </summary>
        public DialogueText(IGameContext context, DialogueTextData dialogueTextData, Unit overrideLeftUnit, Unit overrideRightUnit, Peltetix.SRRW.Engine.Adversary.Adversary adversary) : base(context, dialogueTextData.id + "_" + Guid.NewGuid())
        {
            this.dialogueTextData = dialogueTextData;
            this.adversary = adversary;
            // Swaps the sides when either unit's class matches the preferred class for the
            // opposite side. For example, with a preferred left class "x", a right unit of class
            // "x" ends up on the left. A null unit only skips its half of the test.
            if ((overrideRightUnit != null && dialogueTextData.preferredOverrideLeftUnitClass == overrideRightUnit.UnitClassData.id) ||
                (overrideLeftUnit != null && dialogueTextData.preferredOverrideRightUnitClass == overrideLeftUnit.UnitClassData.id))
            {
                this.overrideLeftUnit = overrideRightUnit;
                this.overrideRightUnit = overrideLeftUnit;
            }
            else
            {
                this.overrideLeftUnit = overrideLeftUnit;
                this.overrideRightUnit = overrideRightUnit;
            }
        }

        /// <summary>
        /// Leaves every field unset until Load restores them.
        /// </summary>
        public DialogueText(IGameContext context) : base(context)
        {
        }

        public override void Load(GameElementSave save)
        {
            base.Load(save);

            DialogueTextSave dialogueSave = save as DialogueTextSave;
            dialogueTextData = dialogueSave.LoadDialogueTextData();
            overrideLeftUnit = dialogueSave.LoadOverrideLeftUnit();
            overrideRightUnit = dialogueSave.LoadOverrideRightUnit();
            adversary = dialogueSave.LoadAdversary();
        }

        public override void Save(GameElementSave save)
        {
            base.Save(save);

            DialogueTextSave dialogueSave = save as DialogueTextSave;
            dialogueSave.SaveDialogueTextData(dialogueTextData);
            dialogueSave.SaveOverrideLeftUnit(overrideLeftUnit);
            dialogueSave.SaveOverrideRightUnit(overrideRightUnit);
            dialogueSave.SaveAdversary(adversary);
        }

        public DialogueTextData DialogueTextData => dialogueTextData;
        /// <summary>
        /// Formatted afresh on every read, against the game's current active mission and the stored
        /// adversary.
        /// </summary>
        public string Text => Game.GetDialogueString(dialogueTextData.text).Format(Game.ActiveMission, null, adversary);
        public Unit OverrideLeftUnit => overrideLeftUnit;
        public Unit OverrideRightUnit => overrideRightUnit;

        public string GetUniqueCamaraderieID()
        {
            // Needs both override units to be set, since it reads each one's unit ID.
            return GetUniqueCamaraderieID(dialogueTextData.id, overrideLeftUnit.UnitData.id, overrideRightUnit.UnitData.id);
        }

        public static string GetUniqueCamaraderieID(string dialogueTextID, string leftUnitID, string rightUnitID)
        {
            // Joins the three parts with underscores: ("d", "u1", "u2") gives "d_u1_u2".
            return dialogueTextID + "_" + leftUnitID + "_" + rightUnitID;
        }
    }
}
