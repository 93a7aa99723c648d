// Stand-in for UnityEngine.UI (Unity UI package): layout groups, the layout rebuilder and the canvas scaler.
// There is no layout pass: the components keep their settings and a forced rebuild does nothing.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour { }
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        [SerializeField] private Vector2 m_CellSize = new Vector2(100f, 100f);
        public Vector2 cellSize { get => m_CellSize; set => m_CellSize = value; }
    }

    public class CanvasScaler : UIBehaviour { }

    public class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
