/*
 * Hides its hint object on the first frame the H key is pressed, if a keyboard is present.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class HintGameDoesNotStartInVR : MonoBehaviour
{
    private void Update()
    {
        if (Keyboard.current != null && Keyboard.current[Key.H].wasPressedThisFrame)
        {
            gameObject.SetActive(false);
        }
    }
}
