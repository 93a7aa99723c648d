/*
 * Steps a float field of the currently selected tile through reflection. It reads the field named
 * ref_tileValueName, adds ctrlIncrement while left Ctrl is held or increment otherwise, and passes
 * the sum to the public method named ref_methodToChange on ModdingHandlerRooms.INSTANCE.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

public class ModdingHandlerIncrDecrButton : MonoBehaviour
{
    public float increment;
    public float ctrlIncrement;
    public string ref_methodToChange;
    public string ref_tileValueName;

    public void OnPress()
    {
        MethodInfo method = ModdingHandlerRooms.INSTANCE.GetType().GetMethod(ref_methodToChange);
        // The cast unboxes, so the named field must be declared exactly as float.
        float before = (float)ModdingHandlerRooms.INSTANCE.currentSelectedTile.GetType().GetField(ref_tileValueName).GetValue(ModdingHandlerRooms.INSTANCE.currentSelectedTile);
        if (Keyboard.current[Key.LeftCtrl].isPressed)
        {
            before += ctrlIncrement;
        }
        else
        {
            before += increment;
        }
        // Example: field 1.5, increment 0.5 gives 2.0; the named method must take a single float
        // argument.
        method.Invoke(ModdingHandlerRooms.INSTANCE, new object[]{before});
    }
}
