/*
 * Marked obsolete; it holds only inspector references for an icon, a locked icon, three depth
 * transforms, a line prefab and a connections holder.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[Obsolete]
public class ProgressShopBeastBlood_WeaponEntry : MonoBehaviour
{
    public GameObject progressItemButton;
    public Image icon;
    public Transform deepness0;
    public Transform deepness1;
    public Transform deepness2;
    public Image lockedIcon;
    public GameObject linePrefab;
    public Transform connectionsHolder;
}
