using UnityEngine;

/// <summary>
/// Interface sounds of the local player, played once on a non-positional source.
/// </summary>
public class PlayerSoundManager : MonoBehaviour
{
    public enum UISound { Hover, Click, Error, Buy }

    [Header("--- ЗВУКИ ИНТЕРФЕЙСА ---")]
    public AudioClip hoverSound;
    public AudioClip clickSound;
    public AudioClip errorSound;
    public AudioClip buySound;

    private AudioSource _uiSource;

    private void Awake()
    {
        _uiSource = gameObject.AddComponent<AudioSource>();
        _uiSource.spatialBlend = 0f;
    }

    public void PlayUISound(UISound sound)
    {
        AudioClip clip = sound == UISound.Hover ? hoverSound : sound == UISound.Click ? clickSound : sound == UISound.Error ? errorSound : buySound;
        if (clip != null) _uiSource.PlayOneShot(clip);
    }
}
