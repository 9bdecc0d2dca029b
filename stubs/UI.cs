// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems): texts, images and layout
// groups hold their values; a touch that begins is sent to every active IPointerDownHandler, since
// there is no layout to hit-test.
namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        public string text;
    }

    public class Image : Behaviour
    {
        float fill = 1;
        /// <summary>Kept between 0 and 1, as Unity does.</summary>
        public float fillAmount { get => fill; set => fill = System.Math.Clamp(value, 0, 1); }
    }

    public class HorizontalLayoutGroup : Behaviour { }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { }

    public interface IPointerDownHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }
}
