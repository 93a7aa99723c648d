/*
 * Adds a Transform method that destroys every direct child object.
 */
using UnityEngine;



public static class TransformExtension
{ 
    public static void DestroyChildren(this Transform transform)
    {
        int childCount = transform.childCount;

        // Destroy all childrens
        for (var i = 0; i < childCount; i++)
        {
            // Destroy is deferred to the end of the frame, so GetChild(i) indices stay valid
            // during the loop.
            GameObject.Destroy(transform.GetChild(i).gameObject);
        }
    }
}
