/*
 * Serializable adversary definition that extends UnitData with string arrays of candidate
 * templates, names, progressions, tiers and initial squad traits, plus overlord settings and a
 * resurrection flag.
 */
using System;

namespace Peltetix.SRRW.Data
{
    [Serializable]
    public class AdversaryData : UnitData
    {
        public string[] candidateTemplates;
        public string[] candidateFirstNames;
        public string[] candidateLastNames;
        public string[] candidateProgressions;
        public string[] candidateTiers;
        public string[] initialSquadTraits;
        public string overlordStartingMission;
        public string overlordRestrictedUnitClass;
        public string overlordAutoplayBaseDialogue;
        public bool isResurrectable;
    }
}
