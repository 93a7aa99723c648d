using UnityEngine;

/// <summary>
/// While the player is inside this trigger, the UI pointer is enabled with length 5, and the child
/// scaler can optionally pop up.
/// </summary>
public class EnablePointersOnCollide : MonoBehaviour
{
    /// <summary>
    /// Registration key; enter and exit must use the same id so that exit removes this zone's
    /// request.
    /// </summary>
    private const string _uiPointerId = "EnablePointersOnCollide";
    public bool doScaleRoutine;

    void Start()
    {
        // The child starts shrunk so it can pop up when the player enters.
        if (doScaleRoutine)
            GetComponentInChildren<UtilBehavior>().Shrink(4f);
    }

    void OnTriggerEnter(Collider other)
    {
        HandleTriggerEvent(other, true);
    }

    void OnTriggerExit(Collider other)
    {
        HandleTriggerEvent(other, false);
    }

    private void HandleTriggerEvent(Collider other, bool playerEntered)
    {
        if (!Util.IsPlayerTag(other.gameObject))
            return;

        PlayerController controller = GameHandler.INSTANCE.playerController;
        if (playerEntered)
        {
            controller.SetUIPointerLength(5f);
            controller.RegisterForUiPointer(_uiPointerId);
        }
        else
        {
            controller.UnregisterForUiPointer(_uiPointerId);
        }

        if (!doScaleRoutine)
            return;

        UtilBehavior scaler = GetComponentInChildren<UtilBehavior>();
        if (playerEntered)
            scaler.Popup(4f);
        else
            scaler.Shrink(4f);
    }

    void OnDrawGizmos()
    {
        // Try to find the BoxCollider on the GameObject
        var boxCollider = GetComponent<BoxCollider>();

        // If no BoxCollider is found, exit the method
        if (boxCollider == null)
            return;

        // Save the current Gizmos matrix
        var originalMatrix = Gizmos.matrix;
        var originalColor = Gizmos.color;

        // Set the Gizmos matrix to the BoxCollider's local space
        Gizmos.matrix = transform.localToWorldMatrix;

        // Draw the outline of the BoxCollider using Gizmos
        Gizmos.color = Color.blue;

        Vector3 center = boxCollider.center;
        Vector3 size = boxCollider.size;

        // Draw multiple layers of cube outlines to create a thicker appearance
        for (var i = 0; i < 3; i++)
        {
            var inflation = 0.005f * i;
            Gizmos.DrawWireCube(center, size + new Vector3(inflation, inflation, inflation));
        }

        // Reset the Gizmos matrix
        Gizmos.matrix = originalMatrix;
        Gizmos.color = originalColor;
    }
}
