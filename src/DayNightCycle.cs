using UnityEngine;

/// <summary>
/// The hour of day, from startHour, advancing 24 hours every dayLengthSeconds and wrapping at 24.
/// </summary>
public class DayNightCycle : MonoBehaviour
{
    public static DayNightCycle Instance;

    [Header("--- ВРЕМЯ СУТОК ---")]
    [Range(0f, 24f)] public float startHour = 9f;
    public float dayLengthSeconds = 1200f;

    public float LocalTime => (startHour + Time.time / dayLengthSeconds * 24f) % 24f;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
    }
}
