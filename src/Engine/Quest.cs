using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine.Adversary;

namespace Peltetix.SRRW.Engine
{
    /// <summary>
    /// An ordered list of steps and the index of the step the player is on. The quest stays active
    /// until that index passes the last step.
    /// </summary>
    public class Quest : GameElement
    {
        /// <summary>
        /// Data about the quest.
        /// </summary>
        private QuestData questData;

        /// <summary>
        /// The steps in this quest.
        /// </summary>
        private List<QuestStep> questSteps;

        /// <summary>
        /// The step the player is on.
        /// </summary>
        private int currentStep;

        public Quest(QuestGenerator questGenerator, QuestData questData, List<QuestStep> questSteps) : base(questGenerator, questData)
        {
            this.questData = questData;
            // The steps are copied into a new list, so later changes to the caller's list do not
            // affect the quest. Each step gets a back-reference to this quest.
            this.questSteps = new List<QuestStep>(questSteps);
            foreach (QuestStep questStep in this.questSteps)
            {
                questStep.quest = this;
            }
        }

        public Quest(IGameContext context)
            : base(context)
        {
        }

        public override void Load(SRRWGameSave.GameElementSave save)
        {
            base.Load(save);
            SRRWGameSave.QuestSave questSave = save as SRRWGameSave.QuestSave;
            this.questData = questSave.LoadQuestData();
            this.questSteps = questSave.LoadQuestSteps();
            // Restores the step index, so a loaded quest resumes at the same step.
            this.currentStep = questSave.LoadCurrentStep();
        }

        public override void Save(SRRWGameSave.GameElementSave save)
        {
            base.Save(save);
            (save as SRRWGameSave.QuestSave).SaveQuestData(this.questData);
            (save as SRRWGameSave.QuestSave).SaveQuestSteps(this.questSteps);
            (save as SRRWGameSave.QuestSave).SaveCurrentStep(this.currentStep);
        }

        /// <summary>
        /// The underlying quest data.
        /// </summary>
        public QuestData QuestData { get { return this.questData; } }

        /// <summary>
        /// The number of steps in the quest.
        /// </summary>
        public int NumSteps { get { return this.questSteps.Count; } }
        
        /// <summary>
        /// Gets a quest step.
        /// </summary>
        public QuestStep GetQuestStep(int step)
        {
            // An index outside 0 to NumSteps - 1 throws ArgumentOutOfRangeException.
            return this.questSteps[step];
        }

        /// <summary>
        /// Returns whether this quest is active.
        /// </summary>
        public bool IsActive()
        {
            // A quest with no steps is never active.
            return this.currentStep < this.questSteps.Count;
        }

        /// <summary>
        /// Returns the current quest step the player is on.
        /// </summary>
        public QuestStep GetCurrentStep()
        {
            // Valid only while IsActive is true; after the last step is finished this throws.
            return this.questSteps[this.currentStep];
        }

        /// <summary>
        /// Finishes the current quest step.
        /// </summary>
        public void FinishCurrentStep()
        {
            // The index is not bounded: extra calls keep raising it, and IsActive stays false.
            this.currentStep++;
        }

        /// <summary>
        /// A quest step.
        /// </summary>
        public class QuestStep
        {
            /// <summary>
            /// The quest this step is for.
            /// </summary>
            public Quest quest;

            /// <summary>
            /// The planet the quest is on for this step.
            /// </summary>
            public Planet planet;

            /// <summary>
            /// The mission the quest is on for this step.
            /// </summary>
            public MissionData mission;

            /// <summary>
            /// The adversary the quest is fighting for this step.
            /// </summary>
            public Adversary.Adversary adversary;

            /// <summary>
            /// Data about the quest step.
            /// </summary>
            public QuestStepData step;
        }
    }
}
