/*
 * Flips a stored flag and sets every nametag that follows the LIV camera, inactive ones included,
 * to match it. The flag starts true, so the first call hides them.
 */
using System.Linq;
using UnityEngine;
public class LIVToggleNametagsButton : MonoBehaviour
{
	private bool _isNametagsToggled = true;
	[ContextMenu("ToggleNametags")]
	public void ToggleNametags()
	{
		_isNametagsToggled = !_isNametagsToggled;
		foreach (PlayerMPTag item in Object.FindObjectsByType<PlayerMPTag>(FindObjectsInactive.Include, FindObjectsSortMode.None).Where((PlayerMPTag x) => x.followTarget == PlayerTagTarget.LivCamera))
		{
			item.gameObject.SetActive(_isNametagsToggled);
		}
	}
}
