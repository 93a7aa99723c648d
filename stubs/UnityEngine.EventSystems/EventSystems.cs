// Stand-in for UnityEngine.EventSystems (Unity UI package): the pointer-event interfaces, event data and the
// UIBehaviour base of UI components. No pointer device is connected, so the stand-in sends no event itself;
// code (or a test) may call OnPointerEnter/OnPointerExit with a new PointerEventData(null).
namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }

    public abstract class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour { }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }
}
