// Stand-in for Unity (UnityEngine.EventSystems): not the engine; the pointer-over-UI flag comes from StandIn.PressMouse(button, overUI).
namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        private void OnEnable()
        {
            current = this;
        }

        private void OnDisable()
        {
            if (current == this) current = null;
        }

        public bool IsPointerOverGameObject()
        {
            return StandIn.PointerOverUI;
        }

        public bool IsPointerOverGameObject(int pointerId)
        {
            return StandIn.PointerOverUI;
        }
    }
}
