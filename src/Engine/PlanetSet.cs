/*
 * Builds a chain of planet sets that are linked both ways, each holding its planets, and records
 * the one planet the player picks in a set. The constructor creates its planets and then builds
 * the following set recursively, passing itself as the previous set. Load restores the links from
 * a save instead of rebuilding them. Selecting a planet refreshes that planet's missions and may
 * queue an automatic mission.
 */
using System.Collections.Generic;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Engine
{
    public class PlanetSet : GameElement
    {
        /// <summary>
        /// Data about the planet set.
        /// </summary>
        private PlanetSetData planetSetData;

        /// <summary>
        /// The planets in the planet set.
        /// </summary>
        private GameElementCollection<Planet> planets;

        /// <summary>
        /// A link to the previous planet set.
        /// </summary>
        private PlanetSet previousPlanetSet;

        /// <summary>
        /// A link to the next planet set.
        /// </summary>
        private PlanetSet nextPlanetSet;

        /// <summary>
        /// The planet selected by the player.
        /// </summary>
        private Planet selectedPlanet;

        public PlanetSet(IGameContext context, PlanetSetData planetSetData, PlanetSet previousPlanetSet = null, int count = 0) : base(context, planetSetData)
        {
            this.planetSetData = planetSetData;
            this.planets = new GameElementCollection<Planet>(null);
            foreach (string planetID in planetSetData.planets)
            {
                this.planets.Add(new Planet(this, Game.GetPlanetData(planetID)));
            }
            this.previousPlanetSet = previousPlanetSet;
            // count tracks depth: the first set gets 0 and each following set gets one more. Sets
            // at counts 0 through 10 are built, at most 11 in all, even if the nextPlanetSet IDs
            // loop back on themselves.
            if (count < 10)
            {
                PlanetSetData nextPlanetSetData = Game.GetPlanetSetData(planetSetData.nextPlanetSet);
                // A missing next set ends the chain, leaving nextPlanetSet null.
                if (nextPlanetSetData != null)
                {
                    this.nextPlanetSet = new PlanetSet(this, nextPlanetSetData, this, count + 1);
                }
            }
        }

        public PlanetSet(IGameContext context)
            : base(context)
        {
        }

        /// <summary>
        /// Load does not rebuild the chain; the links and the selected planet come from the save.
        /// </summary>
        public override void Load(SRRWGameSave.GameElementSave save)
        {
            base.Load(save);
            SRRWGameSave.PlanetSetSave planetSetSave = save as SRRWGameSave.PlanetSetSave;
            this.planetSetData = planetSetSave.LoadPlanetSetData();
            this.planets = planetSetSave.LoadPlanets();
            this.previousPlanetSet = planetSetSave.LoadPreviousPlanetSet();
            this.nextPlanetSet = planetSetSave.LoadNextPlanetSet();
            this.selectedPlanet = planetSetSave.LoadSelectedPlanet();
        }

        public override void Save(SRRWGameSave.GameElementSave save)
        {
            base.Save(save);
            (save as SRRWGameSave.PlanetSetSave).SavePlanetSetData(this.planetSetData);
            (save as SRRWGameSave.PlanetSetSave).SavePlanets(this.planets);
            (save as SRRWGameSave.PlanetSetSave).SavePreviousPlanetSet(this.previousPlanetSet);
            (save as SRRWGameSave.PlanetSetSave).SaveNextPlanetSet(this.nextPlanetSet);
            (save as SRRWGameSave.PlanetSetSave).SaveSelectedPlanet(this.selectedPlanet);
        }

        /// <summary>
        /// The underlying planet set data.
        /// </summary>
        public PlanetSetData PlanetSetData { get { return this.planetSetData; } }

        /// <summary>
        /// The planets in the planet set.
        /// </summary>
        public GameElementCollection<Planet>.ReadOnlyCollection Planets { get { return this.planets.ReadOnly; } }

        /// <summary>
        /// A link to the previous planet set.
        /// </summary>
        public PlanetSet PreviousPlanetSet { get { return this.previousPlanetSet; } }

        /// <summary>
        /// A link to the next planet set.
        /// </summary>
        public PlanetSet NextPlanetSet { get { return this.nextPlanetSet; } }

        /// <summary>
        /// The planet selected by the player.
        /// </summary>
        public Planet SelectedPlanet { get { return this.selectedPlanet; } }

        /// <summary>
        /// Selects a planet.
        /// </summary>
        public void SelectPlanet(Planet planet, bool dontStartWithAutoMission, MissionData overrideAutoMission)
        {
            // Only the first selection counts; later calls leave the chosen planet unchanged.
            if (this.selectedPlanet == null)
            {
                this.selectedPlanet = planet;
                // Refreshes the planet's missions before the auto-mission choice, so missions
                // unlocked by now can be candidates.
                this.selectedPlanet.CheckMissions();
                if (this.selectedPlanet.PlanetData.startsWithAutoMission && !dontStartWithAutoMission)
                {
                    List<MissionData> candidateMissions = new List<MissionData>(this.selectedPlanet.Missions);
                    candidateMissions.RemoveAll(m => !m.viableAutoMission);
                    if (candidateMissions.Count > 0)
                    {
                        MissionData nextMission = candidateMissions.RandomElement();
                        // With an override, the override becomes the post-rebel-base mission and
                        // the random viable pick is set as the next mission. Without one, the
                        // random pick is used directly. If no mission is viable, only an override
                        // is applied.
                        if (overrideAutoMission != null)
                        {
                            Game.SetPostRebelBaseMission(overrideAutoMission);
                            Game.SetNextMissionID(nextMission.id);
                        }
                        else
                        {
                            Game.SetPostRebelBaseMission(nextMission);
                        }
                    }
                    else if (overrideAutoMission != null)
                    {
                        Game.SetPostRebelBaseMission(overrideAutoMission);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a planet to the end of this planet set.
        /// </summary>
        public void LegacyAddPlanet(string planetID)
        {
            // The new Planet rolls its own missions and subscribes to disconnects, just like the
            // planets built in the constructor.
            this.planets.Add(new Planet(this, Game.GetPlanetData(planetID)));
        }
    }
}
