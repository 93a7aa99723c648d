using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Heart row of the local player's health: one heart per hpPerHeart of maximum health, drawn full,
/// half or empty. Rebuilt only when health or maximum health changed.
/// </summary>
public class UI_HP : MonoBehaviour
{
    public Sprite spriteHPFull;
    public Sprite spriteHPHalf;
    public Sprite spriteHPEmpty;
    public Image prefabHeart;
    public Transform heartParent;
    public int hpPerHeart = 2;

    private readonly List<Image> _hearts = new();
    private int _lastHealth = int.MinValue;
    private int _lastMaxHealth = int.MinValue;

    private void Update()
    {
        var living = GameHandler.INSTANCE ? GameHandler.INSTANCE.playerLiving : null;
        if (!living || !prefabHeart) return;
        int health = Mathf.Max(0, living.Health), maxHealth = Mathf.Max(0, living.MaxHealth);
        if (health == _lastHealth && maxHealth == _lastMaxHealth) return;
        _lastHealth = health;
        _lastMaxHealth = maxHealth;

        int heartCount = (maxHealth + hpPerHeart - 1) / hpPerHeart;
        while (_hearts.Count < heartCount) _hearts.Add(Instantiate(prefabHeart, heartParent ? heartParent : transform));
        for (int i = 0; i < _hearts.Count; i++)
        {
            _hearts[i].gameObject.SetActive(i < heartCount);
            int hpInHeart = Mathf.Clamp(health - i * hpPerHeart, 0, hpPerHeart);
            _hearts[i].sprite = hpInHeart == hpPerHeart ? spriteHPFull : hpInHeart > 0 ? spriteHPHalf : spriteHPEmpty;
        }
    }
}
