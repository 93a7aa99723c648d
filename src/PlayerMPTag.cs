/*
 * Keeps a player's name tag showing the name, role colour and role icon from the parent
 * PlayerController, and turns it each frame to face either the local headset or the LivCamera
 * target's active camera. Start hooks the server-info event, then waits until playerLiving exists
 * before hooking its death event. Update hides every child object whenever the chosen target is
 * missing.
 */
using System.Collections;
using Liv.Lck;
using Liv.Lck.DependencyInjection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Handles player name tag.
public class PlayerMPTag : MonoBehaviour
{
	/// <summary>
	/// Any value other than LocalPlayer or LivCamera makes IsTargetValid return false, so the tag
	/// stays hidden.
	/// </summary>
	[Header("Settings")]
	public PlayerTagTarget followTarget;
	[SerializeField] private PlayerRoleIcons _playerRoleIcons;
	
	public Image imagePlayerRole;
	public TextMeshProUGUI textPlayerName; // Used for multiplayer.

	/// <summary>
	/// Holds the last state ToggleAllChildren applied, so SetActive runs only on a change. Because
	/// it starts true, a valid target on the first frame touches no children.
	/// </summary>
	private bool _childrenEnabled = true;
	private PlayerController _playerController;

	private IEnumerator Start()
	{
		_playerController = GetComponentInParent<PlayerController>();
		_playerController.OnPlayerServerInfoLoaded += UpdatePlayerNameTag;
		
		// Wait Until Player Living not being null
		yield return new WaitUntil(() => _playerController.playerLiving != null);
		_playerController.playerLiving.DeathEventNetwork += PlayerLivingOnDeathEventNetwork;
		
		UpdatePlayerNameTag();
	}

	private void PlayerLivingOnDeathEventNetwork(LivingBase l)
	{
		// Only players this client has no state authority over get their name replaced by the
		// revive hint.
		if (!l.HasStateAuthority)
		{
			TrySetToReviveHint();
		}
	}

	// Updates what the player name tag should look like (sprite + text).
	// Called once the player's server info has loaded.
	public void UpdatePlayerNameTag()
	{
		textPlayerName.text = _playerController.GetPlayerDisplayName();
		textPlayerName.color = _playerRoleIcons.GetNameTagColorForRole(_playerController.GetPlayerRole(true));
		
		// If the role has no icon, or there is no icon table, the image object is hidden instead
		// of showing an empty sprite.
		Sprite playerIcon = _playerRoleIcons != null ? _playerRoleIcons.GetIconForRole(_playerController.GetPlayerRole(true)) : null;
		
		if (playerIcon == null)
		{
			imagePlayerRole.gameObject.SetActive(false);
		}
		else
		{
			imagePlayerRole.gameObject.SetActive(true);
			imagePlayerRole.sprite = playerIcon;
		}
	}

	private void TrySetToReviveHint()
	{
		// The flag defaults to false when the key is missing, so the hint keeps showing until the
		// flag is saved as true. Nothing in this class sets it.
		if (!ES3.Load("has_seen_multiplayer_revive_hint", false, GameHandler.INSTANCE.e3Settings))
		{
			textPlayerName.text = LocalizationInterpreter.GetTranslation("multiplayer_player_revive_hint", "");
		}
	}
	
	private void Update()
	{
		if (!IsTargetValid())
		{
			ToggleAllChildren(false);
			return;
		}
		ToggleAllChildren(true);

		Vector3 targetPosition = GetTargetPosition();
		
		// Rotate to face the target without inverting
		Vector3 dirToTarget = transform.position - targetPosition;
		// Skips directions under 0.01 units long, since LookRotation needs a non-zero vector. The
		// LivCamera fallback position equals the tag's own position, which gives exactly zero.
		if (dirToTarget.sqrMagnitude > 0.0001f)
		{
			transform.rotation = Quaternion.LookRotation(dirToTarget);
		}
	}

	private void ToggleAllChildren(bool enable)
	{
		if (enable == _childrenEnabled)
			return;
		
		_childrenEnabled = enable;
		for (int i = 0; i < transform.childCount; i++)
		{
			transform.GetChild(i).gameObject.SetActive(enable);
		}
	}
	
	private bool IsTargetValid()
	{
		switch (followTarget)
		{
			case PlayerTagTarget.LocalPlayer:
				return GameHandler.INSTANCE.playerHeadset != null;
			case PlayerTagTarget.LivCamera:
				return LckDiContainer.Instance.HasService<ILckService>()
				       && LckService.GetService().Result?.GetActiveCamera().Result?.GetCameraComponent() != null;
			default:
				return false;
		}
	}
	
	private Vector3 GetTargetPosition()
	{
		switch (followTarget)
		{
			case PlayerTagTarget.LocalPlayer:
				return GameHandler.INSTANCE.playerHeadset.position - new Vector3(0f, 0.1f, 0f);
			case PlayerTagTarget.LivCamera:
				return LckService.GetService().Result?.GetActiveCamera().Result?.GetCameraComponent()?.transform.position ?? transform.position;
			default:
				throw new System.InvalidOperationException();
		}
	}
}
