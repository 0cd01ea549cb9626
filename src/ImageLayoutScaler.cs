/*
 * Keeps a LayoutElement's preferred size equal to the Image sprite's pixel size times a scale. The
 * size is rechecked on enable and every frame, in edit mode as well.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(Image))]
    [RequireComponent(typeof(LayoutElement))]
    public class ImageLayoutScaler : MonoBehaviour
    {
        [SerializeField] private float scale;

        private Image image;
        private LayoutElement element;

        private void OnEnable()
        {
            RefreshScale();
        }

        private void Update()
        {
            RefreshScale();
        }

        private void RefreshScale()
        {
            var element = Tools.GetCachedComponent(this, ref this.element);
            var image = Tools.GetCachedComponent(this, ref this.image);
            if (image.sprite != null)
            {
                // A scale of 2 on a 32x16 sprite asks the layout for 64x32.
                element.preferredWidth = image.sprite.rect.width * scale;
                element.preferredHeight = image.sprite.rect.height * scale;
            }
            else
            {
                // -1 tells the layout system there is no preferred size.
                element.preferredWidth = -1f;
                element.preferredHeight = -1f;
            }
        }
    }
}
