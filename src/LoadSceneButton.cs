using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Thin wrapper so a UI button's OnClick event can pass a scene name or path without a coroutine.
/// </summary>
public class LoadSceneButton : MonoBehaviour
{
    /// <summary>
    /// Loads a scene by its name or path without using a coroutine.
    /// </summary>
    /// <param name="s">Scene to be loaded </param>
    public void LoadScene(string s)
    {
        SceneManager.LoadScene(s);
    }
}
