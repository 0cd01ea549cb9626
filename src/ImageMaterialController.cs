/*
 * Gives an Image its own copy of a reference material and exposes its _Grayscale and _Brightness
 * floats as properties. The copy is created in Awake and destroyed in OnDestroy.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW
{
    public class ImageMaterialController : MonoBehaviour
    {
        [SerializeField] private Material materialReference;

        private Material materialInstance;
        private Image imageComponent;

        public float Grayscale
        {
            get => image.materialForRendering.GetFloat("_Grayscale");
            set
            {
                // Writes both the assigned material and the material actually rendered, which can
                // differ when the Image modifies its material, so reads see the new value.
                image.material.SetFloat("_Grayscale", value);
                image.materialForRendering.SetFloat("_Grayscale", value);
            }
        }

        public float Brightness
        {
            get => image.materialForRendering.GetFloat("_Brightness");
            set
            {
                image.material.SetFloat("_Brightness", value);
                image.materialForRendering.SetFloat("_Brightness", value);
            }
        }

        private Image image => Tools.GetCachedComponent(this, ref imageComponent);

        private void Awake()
        {
            materialInstance = new Material(materialReference);
            image.material = materialInstance;
        }

        private void OnDestroy()
        {
            Tools.SafeDestroy(materialInstance);
        }
    }
}
