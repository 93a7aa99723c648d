/*
 * Keeps a floating info panel above whichever touched item is nearest the tracked hand.
 * RegisterItemName and UnregisterItemName re-sort the list so that index 0 is the closest item.
 * Update drops destroyed entries and shows or hides the panel by how many hands touch that item.
 * It also refills the sub-panels through UpdateItemName and places the panel facing the headset.
 * Initialize must set the hand before any item is registered, because the sort reads the hand's
 * position.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
public class ItemHightlightInfo : UtilBehavior
{
	/// <summary>
	/// The list is sorted nearest-first only when an entry is added or removed, not as items move.
	/// </summary>
	private List<ItemBase> _objectsTouched = new List<ItemBase>();
	public PlayerHand handToTrack;
	/// <summary>
	/// Holds the hand count from the previous frame; -1 means none has been seen yet. A value of 2
	/// makes the next show or hide skip its animation.
	/// </summary>
	private int _previousHandCount = -1;
	[Header("Subhighlightinfos")]
	public ItemHighlightInfoBuyItem itemHighlightInfoBuyItem;
	public ItemHighlightInfoPotion itemHighlightInfoPotion;
	public ItemHighlightInfoBasic itemHighlightInfoBasic;
	private ItemBase _lastTouchingObject;
	private bool _isOpen;
	public bool ContainsTouchedItem(ItemBase itemBase)
	{
		return _objectsTouched.Contains(itemBase);
	}
	public void Initialize(PlayerHand hand)
	{
		handToTrack = hand;
	}
	public void Show(bool skipAnimation)
	{
		_isOpen = true;
		if (skipAnimation)
		{
			base.transform.localScale = Vector3.one;
		}
		else
		{
			StartCoroutine(PopupRoutine(9f));
		}
	}
	public void Hide(bool skipAnimation)
	{
		if (!skipAnimation)
		{
			StartCoroutine(ShrinkRoutine(9f));
		}
		else
		{
			base.transform.localScale = Vector3.one * 0.0001f;
		}
		_isOpen = false;
	}
	public void RegisterItemName(ItemBase item)
	{
		if (!_objectsTouched.Contains(item))
		{
			_objectsTouched.Add(item);
			// Mathf.Min over a single distance just returns that distance, so items are ordered by
			// plain distance to the hand.
			_objectsTouched = _objectsTouched.OrderBy((ItemBase x) => Mathf.Min(Vector3.Distance(x.transform.position, handToTrack.transform.position))).ToList();
		}
	}
	public ItemBase GetClosestItem()
	{
		if (_objectsTouched.Count == 0)
		{
			return null;
		}
		return _objectsTouched[0];
	}
	public void UnregisterItemName(ItemBase item)
	{
		if (!(item == null) && _objectsTouched.Contains(item))
		{
			_objectsTouched.Remove(item);
			_objectsTouched = _objectsTouched.OrderBy((ItemBase x) => Mathf.Min(Vector3.Distance(x.transform.position, handToTrack.transform.position))).ToList();
		}
	}
	public void UpdateItemName(ItemBase item)
	{
		// The Unity null check skips destroyed items as well as null references.
		if (!item)
		{
			return;
		}
		itemHighlightInfoBasic.gameObject.SetActive(value: false);
		itemHighlightInfoBuyItem.gameObject.SetActive(value: false);
		itemHighlightInfoPotion.gameObject.SetActive(value: false);
		// All three panels are switched off first, and the buy panel comes back only for shop
		// items. Its text is still filled when the panel is hidden.
		itemHighlightInfoBuyItem.gameObject.SetActive(item.currentlyInShop);
		itemHighlightInfoBuyItem.UpdateBuyInfo(item);
		if (item is ItemPotion || item is ItemFood)
		{
			itemHighlightInfoPotion.gameObject.SetActive(value: true);
			itemHighlightInfoPotion.UpdatePotionInfos(item, this);
		}
		else
		{
			itemHighlightInfoBasic.gameObject.SetActive(value: true);
			itemHighlightInfoBasic.UpdateBasicInfos(item, this);
		}
	}
	public void ResetInfo()
	{
		_objectsTouched.Clear();
		_lastTouchingObject = null;
		_previousHandCount = -1;
		Hide(skipAnimation: true);
	}
	private void Update()
	{
		if (inRoutine)
		{
			return;
		}
		for (int i = 0; i < _objectsTouched.Count; i++)
		{
			// Only one destroyed entry is removed per frame, and the rest of the update waits
			// until the next frame.
			if (_objectsTouched[i] == null)
			{
				_objectsTouched.RemoveAt(i);
				return;
			}
		}
		if (_objectsTouched.Count == 0)
		{
			// A closed panel that still sits at 0.95 scale or more is also hidden, so it shrinks
			// as well.
			if (_isOpen || (!_isOpen && base.transform.localScale.x >= 0.95f))
			{
				Hide(_previousHandCount == 2);
			}
			return;
		}
		int handCountForItem = GameHandler.INSTANCE.GetHandCountForItem(_objectsTouched[0]);
		// While the panel is open, its contents are refreshed every 40th frame without needing a
		// new touch.
		if (Time.frameCount % 40 == 0 && _isOpen && !GameHandler.INSTANCE.runSaveManager.isInLoadRoutine && _lastTouchingObject != null)
		{
			UpdateItemName(_lastTouchingObject);
		}
		if (!_isOpen && handCountForItem == 1 && !GameHandler.INSTANCE.runSaveManager.isInLoadRoutine)
		{
			bool skipAnimation = _previousHandCount == 2;
			if (_lastTouchingObject != null)
			{
				UpdateItemName(_lastTouchingObject);
				// With the low-velocity setting, the panel opens only when the item moves slower
				// than 2 units per second and no hand grabs it.
				bool showOnlyWhenSlow = _lastTouchingObject.highlightInfoBehaviour == ItemBase.HIGHLIGHT_INFO_BEHAVIOUR.SHOW_ONLY_WHEN_LOW_VELOCITY;
				bool isSlowAndNotHeld = _lastTouchingObject.rigidb.linearVelocity.magnitude < 2f && _lastTouchingObject.GetCurrentGrabbedHand() == null;
				if (!showOnlyWhenSlow || (showOnlyWhenSlow && isSlowAndNotHeld))
				{
					Show(skipAnimation);
				}
			}
			else
			{
				Show(skipAnimation);
			}
		}
		if (_lastTouchingObject != _objectsTouched[0])
		{
			_lastTouchingObject = _objectsTouched[0];
			UpdateItemName(_lastTouchingObject);
		}
		base.transform.position = _objectsTouched[0].transform.position + Vector3.up * 0.15f;
		base.transform.LookAt(GameHandler.INSTANCE.playerHeadset);
		// LookAt points the forward axis at the headset. Negating the pitch and adding 180 degrees
		// of yaw then turns the panel's front toward the viewer with zero roll.
		base.transform.eulerAngles = new Vector3(0f - base.transform.eulerAngles.x, base.transform.eulerAngles.y + 180f, 0f);
		_previousHandCount = handCountForItem;
	}
}
