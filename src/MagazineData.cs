/*
 * Magazine item asset: reload time and the sounds for taking out and putting in.
 */
using UnityEngine;

public class MagazineData : ItemData
{
    [Header("--- ПЕРЕЗАРЯДКА ---")]
    public float reloadTime = 2f;
    public AudioClip reloadOutSound;
    public AudioClip reloadInSound;
}
