/*
 * Lays out one boss sprite per planet of the current planet set on an ellipse, with the selected
 * planet's boss at the front and the others shrinking toward the back. Configure obtains one
 * pooled projection per planet ID, loads each boss's map sprite and snaps the ring to the selected
 * index. SelectLeft and SelectRight step the index and tween the ring angle. SetRotation and
 * Update look up the projections that Configure obtained under each planet ID. Update also
 * flickers their transparency at random intervals, and the selected boss is brighter than the
 * rest.
 */
using DG.Tweening;

using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Graphics;

using UnityEngine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// A pooled view of one boss: Configure loads the map sub-asset for the given sprite name, and
    /// the load callback chooses the animation to play.
    /// </summary>
    public class MissionSelectionBossProjection : GameMonoBehaviour, IPooledObject
    {
        public UnitAsset UnitAsset { get; private set; }

        public BasicSpriteAnimation spriteAnimation;


        public void Configure(string unitClassDataSprite)
        {
            UnitAssetLoader.Load(this.gameObject, unitClassDataSprite, this.OnUnitAssetLoaded,
                                UnitAssetLoader.SubAsset.Map);
        }

        public void SetPosition(Vector3 position)
        {
            this.spriteAnimation.LocalPosition = position;
        }

        public void SetScale(Vector3 scale) 
        {
            this.spriteAnimation.LocalScale = scale;
        }

        public void SetVisible(bool visible)
        {
            this.gameObject.SetActive(visible);
        }


        private void OnUnitAssetLoaded(UnitAsset unitAsset)
        {
            this.UnitAsset = unitAsset;
            // Uses the idle map animation, and falls back to the travel animation only when the
            // idle one is null.
            this.spriteAnimation.SpriteAnimation = this.UnitAsset.mapIdleSpriteAnimation ?? this.UnitAsset.mapTravelSpriteAnimation;
        }
    }

    public class MissionSelectionBossProjector : AnimatingPanel
    {
        [SerializeField]
        private ObjectPool bossPool;


        [Header("Projection")]

        [SerializeField]
        private Vector3 frontPosition;

        [SerializeField]
        private float projectionRadius;

        [SerializeField]
        private float verticalSkew;

        [SerializeField]
        private float backScale;

        [SerializeField]
        private float selectTime;

        [InspectorButton("SelectLeft", true)]
        [SerializeField]
        private bool selectLeft;

        [InspectorButton("SelectRight", true)]
        [SerializeField]
        private bool selectRight;


        [Header("Flicker")]

        [SerializeField]
        private float normalAlphaMinimum = 0.3f;

        [SerializeField]
        private float normalAlphaMaximum = 0.5f;

        [SerializeField]
        private float selectedAlphaMinimum = 0.5f;

        [SerializeField]
        private float selectedAlphaMaximum = 0.6f;

        [SerializeField]
        private float intervalMinimum = 0.05f;

        [SerializeField]
        private float intervalMaximum = 0.1f;


        private int selectedPlanetIndex;

        private float currentRotationAngle;


        const float TWO_PI = Mathf.PI * 2.0f;


        float intervalTime = 0.0f;



        public void Configure(int selectedPlanetIndex)
        {
            this.selectedPlanetIndex = selectedPlanetIndex;

            this.bossPool.Clear<MissionSelectionBossProjection>();

            for (int i = 0, n = Game.CurrentPlanetSet.Planets.Count; i < n; i++)
            {
                Planet planet = Game.CurrentPlanetSet.Planets[i];

                MissionSelectionBossProjection boss = this.bossPool.Obtain<MissionSelectionBossProjection>(planet.ID);

                // A squad with no leaderID uses a fixed fallback ID, so a leaderless planet still
                // looks up a class sprite.
                UnitClassData unitClassData= Game.GetUnitClassDataForUnit(planet.BossSquad.leaderID ?? "bDemV1L1");

                boss.Configure(unitClassData.sprite);
            }

            // Snaps without tweening. With 4 planets and index 1, the ring angle is -π/2, which
            // puts that planet's boss at angle 0, the front.
            this.SetRotation(-this.selectedPlanetIndex * TWO_PI / Game.CurrentPlanetSet.Planets.Count);
        }

        public void SelectLeft()
        {
            // Adding the count before the modulo keeps the result non-negative, so with 5 planets
            // index 0 wraps to 4. In SelectRight the extra +n changes nothing, and index 4 wraps
            // to 0.
            this.selectedPlanetIndex = (this.selectedPlanetIndex - 1 + Game.CurrentPlanetSet.Planets.Count) % Game.CurrentPlanetSet.Planets.Count;
            this.TweenToIndex(this.selectedPlanetIndex);
        }

        public void SelectRight()
        {
            this.selectedPlanetIndex = (this.selectedPlanetIndex + 1 + Game.CurrentPlanetSet.Planets.Count) % Game.CurrentPlanetSet.Planets.Count;
            this.TweenToIndex(this.selectedPlanetIndex);
        }


        private void TweenToIndex(int index)
        {
            float targetRotationAngle = -index * TWO_PI / Game.CurrentPlanetSet.Planets.Count;

            // DeltaAngle returns the shortest signed difference in degrees, within ±180, so the
            // ring turns the short way. From angle 0 to index 3 of 4 (target -270°), it turns +90°
            // instead. The stored angle is never wrapped.
            float diffAngle = Mathf.DeltaAngle(this.currentRotationAngle * Mathf.Rad2Deg, targetRotationAngle * Mathf.Rad2Deg) * Mathf.Deg2Rad;

            this.TweenToRotation(this.currentRotationAngle + diffAngle);
        }

        private void TweenToRotation(float targetRotationAngle)
        {
            // Killing the earlier tween by its id stops a half-finished turn from fighting the new
            // one when the player selects again during the animation.
            DOTween.Kill("spaceProjection");

            // The getter reads the live angle. The setter sends each step through SetRotation,
            // which places every boss and stores the new angle.
            DOTween.To(() => this.currentRotationAngle, v => this.SetRotation(v), targetRotationAngle, this.selectTime).SetEase(Ease.InOutSine).SetId("spaceProjection");
        }

        private void SetRotation(float rotationAngle)
        {
            // The ellipse centre sits R·skew above frontPosition, so a boss at angle 0 lands
            // exactly on frontPosition and a boss at π lands 2·R·skew above it.
            Vector3 center = this.frontPosition + Vector3.up * this.projectionRadius * this.verticalSkew;

            float interval = TWO_PI / Game.CurrentPlanetSet.Planets.Count;

            float angle = rotationAngle;

            for (int i = 0, n = Game.CurrentPlanetSet.Planets.Count; i < n; i++)
            {
                Planet planet = Game.CurrentPlanetSet.Planets[i];

                MissionSelectionBossProjection boss = this.bossPool.Get<MissionSelectionBossProjection>(planet.ID);

                Vector3 position = new Vector3(this.projectionRadius * Mathf.Sin(angle), -this.projectionRadius * Mathf.Cos(angle) * this.verticalSkew, 0.0f) + center;

                boss.SetPosition(position);

                // This works out to (1 - cos angle) / 2: 0 at the front, 0.5 at the sides and 1 at
                // the back, whatever the sign of verticalSkew.
                float percent = (position.y - this.frontPosition.y) / (this.projectionRadius * this.verticalSkew * 2.0f);

                float scale = Mathf.Lerp(1.0f, this.backScale, percent);

                Vector3 localScale = new Vector3(100.0f * scale, 100.0f * scale, 1.0f);

                boss.SetScale(localScale);

                // Boss i sits at rotation + i·2π/n, so the selected index i reaches angle 0 when
                // the rotation is -i·2π/n.
                angle += interval;
            }

            this.currentRotationAngle = rotationAngle;
        }

        void Update()
        {
            if (intervalTime > 0.0f)
            {
                intervalTime -= Time.deltaTime;
            }
            else
            {
                if (Game.CurrentPlanetSet.Planets.Count > 0)
                {
                    // A single random draw drives both alphas, so all bosses flicker together.
                    // With the default ranges, a draw of 0.5 gives 0.4 for normal bosses and 0.55
                    // for the selected one.
                    float random = UnityEngine.Random.value;

                    float normalAlpha = normalAlphaMinimum + random * (normalAlphaMaximum - normalAlphaMinimum);
                    float selectedAlpha = selectedAlphaMinimum + random * (selectedAlphaMaximum - selectedAlphaMinimum);

                    for (int i = 0, n = Game.CurrentPlanetSet.Planets.Count; i < n; i++)
                    {
                        Planet planet = Game.CurrentPlanetSet.Planets[i];

                        MissionSelectionBossProjection boss = this.bossPool.Get<MissionSelectionBossProjection>(planet.ID);

                        float alpha = i == this.selectedPlanetIndex ? selectedAlpha : normalAlpha;

                        boss.spriteAnimation.Color = new Color(1.0f, 1.0f, 1.0f, alpha);
                    }
                }

                intervalTime = UnityEngine.Random.Range(intervalMinimum, intervalMaximum);
            }
        }
    }
}
