// Stand-in for Unity's UnityEngine.UI graphics (Graphic, Image, RawImage, IMaterialModifier): they keep their colour,
// sprite, texture, fill and material; the material for rendering goes through the object's material modifiers.
using UnityEngine;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface IMaterialModifier
    {
        Material GetModifiedMaterial(Material baseMaterial);
    }

    public abstract class Graphic : UIBehaviour
    {
        static Material defaultGraphicMaterial;
        Material m_Material;

        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        Material defaultMaterial => defaultGraphicMaterial ??= new Material { name = "Default UI Material" };
        public virtual Material material { get => m_Material != null ? m_Material : defaultMaterial; set => m_Material = value; }

        public virtual Material materialForRendering
        {
            get
            {
                Material current = material;
                foreach (Component c in GetComponents<Component>())
                    if (c is IMaterialModifier modifier) current = modifier.GetModifiedMaterial(current);
                return current;
            }
        }

        /// <summary>
        /// Empty here; Unity flags the material for rebuild.
        /// </summary>
        public virtual void SetMaterialDirty() { }
    }

    public class Image : Graphic
    {
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }

        float m_FillAmount = 1f;

        public Sprite sprite { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }

        public virtual void SetNativeSize()
        {
            // Fixes the reference at 100 pixels per unit, where Unity reads the canvas's setting:
            // a 200×100 sprite at 200 ppu gets 100×50.
            if (sprite != null && rectTransform != null) rectTransform.sizeDelta = new Vector2(sprite.rect.width, sprite.rect.height) / (sprite.pixelsPerUnit / 100f);
        }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }
}
