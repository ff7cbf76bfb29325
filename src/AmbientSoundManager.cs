/*
 * Runs owner-side ambient audio for a player moving along the road. Each frame Update reads the
 * biome at the object's Z from HighwayManager and crossfades a looping 2D background between two
 * AudioSources. On random timers it also spawns temporary 3D one-shot sources, beside the road or
 * high overhead, that drift past and are destroyed when their clip ends. Every spawned object is
 * kept in _activeSoundObjects so CleanupAllSounds can stop and destroy it on despawn, on destroy,
 * or when the game stops. All volumes are scaled each frame by the profile's worldEnvVol.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;

public class AmbientSoundManager : NetworkBehaviour
{
    [Header("--- ТАЙМЕРЫ БИОМНОГО ЭМБИЕНТА ---")]
    public float minBiomeSoundInterval = 5f;
    public float maxBiomeSoundInterval = 15f; 

    [Header("--- ПРАВИЛА СПАВНА ЗА СТЕНАМИ / ДОРОГОЙ ---")]
    [Tooltip("Минимальное и максимальное расстояние влево/вправо от центра дороги")]
    public float minWallXOffset = 25f; 
    public float maxWallXOffset = 45f;
    
    [Tooltip("Скорость перемещения точечных звуков биома вдоль стены")]
    public float minMoveSpeed = 3f; 
    public float maxMoveSpeed = 12f;

    [Header("--- ПЛАВНОСТЬ КРОССФЕЙДА ФОНА ---")]
    public float loopFadeSpeed = 1f;

    /// <summary>
    /// Time.time at which the next roadside one-shot is due.
    /// </summary>
    private float _nextBiomeSoundTime = 0f;
    private float _nextSkyTime = 0f;

    // Список для отслеживания всех летающих источников
    private readonly List<GameObject> _activeSoundObjects = new List<GameObject>();
    /// <summary>
    /// The two loop sources alternate: the one selected by _isSourceAActive fades in while the
    /// other fades out and stops.
    /// </summary>
    private AudioSource _loopSourceA;
    private AudioSource _loopSourceB;
    private bool _isSourceAActive = true;
    /// <summary>
    /// Last clip started on a loop source; a difference from the biome's clip is what triggers a
    /// crossfade.
    /// </summary>
    private AudioClip _currentLoopClip = null;
    private float _targetLoopVolumeMod = 0.5f;

    public override void OnNetworkSpawn()
    {
        // Only the owner builds loop sources and timers; on other instances Update exits before
        // using them.
        if (!IsOwner) return;

        _loopSourceA = gameObject.AddComponent<AudioSource>();
        _loopSourceA.loop = true;
        // A spatialBlend of 0 makes the loop 2D, so it sounds the same wherever the object is.
        _loopSourceA.spatialBlend = 0f; 
        _loopSourceA.volume = 0f;

        _loopSourceB = gameObject.AddComponent<AudioSource>();
        _loopSourceB.loop = true;
        _loopSourceB.spatialBlend = 0f;
        _loopSourceB.volume = 0f;

        // The first roadside sound comes 2–6 s after spawn, and the first sky sound 10–20 s after
        // spawn.
        _nextBiomeSoundTime = Time.time + Random.Range(2f, 6f);
        _nextSkyTime = Time.time + Random.Range(10f, 20f);
    }

    public override void OnNetworkDespawn()
    {
        CleanupAllSounds();
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        CleanupAllSounds();
    }

    public void CleanupAllSounds()
    {
        // Coroutines are stopped first, so their own end-of-flight removal never runs, and the
        // loop below destroys their objects instead.
        StopAllCoroutines();

        for (int i = _activeSoundObjects.Count - 1; i >= 0; i--)
        {
            // Entries already destroyed compare equal to null in Unity, so they are skipped here
            // and dropped by Clear.
            if (_activeSoundObjects[i] != null)
            {
                AudioSource src = _activeSoundObjects[i].GetComponent<AudioSource>();
                if (src != null) src.Stop();
                Destroy(_activeSoundObjects[i]);
            }
        }
        _activeSoundObjects.Clear();

        if (_loopSourceA != null) _loopSourceA.Stop();
        if (_loopSourceB != null) _loopSourceB.Stop();
        _currentLoopClip = null; // the loop starts again when play resumes, even in the same biome
    }

    private void Update()
    {
        // Cleanup runs here only while one-shots are alive, so it is not repeated on every idle
        // frame.
        if (!IsOwner || !NetworkMenu.IsGameActive) 
        {
            if (_activeSoundObjects.Count > 0) CleanupAllSounds();
            return;
        }

        // The player's environment volume, or 1 when no profile is loaded; it scales the loop and
        // every one-shot.
        float globalVol = EconomyManager.Profile != null ? EconomyManager.Profile.worldEnvVol : 1f;

        UpdateBiomeLoop(globalVol);

        // Точечные звуки биома
        if (Time.time >= _nextBiomeSoundTime)
        {
            PlayBiomeSpecificSoundOutside();
            // The gap is set after each attempt, so a biome without clips still waits a full
            // interval before the next try.
            _nextBiomeSoundTime = Time.time + Random.Range(minBiomeSoundInterval, maxBiomeSoundInterval);
        }

        // Небесные декорации
        if (Time.time >= _nextSkyTime)
        {
            PlaySkySound();

            if (HighwayManager.Instance != null)
            {
                BiomeData b = HighwayManager.Instance.GetBiomeAtZ(transform.position.z);
                // The sky gap uses the current biome's range, falling back to 25–60 s without a
                // biome and 30–60 s without a HighwayManager.
                float minInt = (b != null) ? b.minSkyInterval : 25f;
                float maxInt = (b != null) ? b.maxSkyInterval : 60f;
                _nextSkyTime = Time.time + Random.Range(minInt, maxInt);
            }
            else
            {
                _nextSkyTime = Time.time + Random.Range(30f, 60f);
            }
        }
    }

    private void UpdateBiomeLoop(float globalVol)
    {
        if (HighwayManager.Instance == null) return;
        BiomeData b = HighwayManager.Instance.GetBiomeAtZ(transform.position.z);

        // Without a biome the clip is null, so the loop fades to silence.
        AudioClip newClip = (b != null) ? b.biomeLoopClip : null;
        float modVol = (b != null) ? b.loopVolumeMod : 0.4f;

        if (newClip != _currentLoopClip)
        {
            _currentLoopClip = newClip;
            _targetLoopVolumeMod = modVol;
            // On a change the roles swap: the previously fading source takes the new clip, and the
            // old one becomes the fading source below.
            _isSourceAActive = !_isSourceAActive;

            AudioSource activeSrc = _isSourceAActive ? _loopSourceA : _loopSourceB;
            if (activeSrc != null)
            {
                activeSrc.clip = newClip;
                if (newClip != null) 
                {
                    // The loop starts at a random offset: a 30 s clip starts anywhere in 0–29 s,
                    // and clips shorter than 1.1 s start within the first 0.1 s.
                    activeSrc.time = Random.Range(0f, Mathf.Max(0.1f, newClip.length - 1f));
                    activeSrc.Play();
                }
            }
        }

        AudioSource currentSrc = _isSourceAActive ? _loopSourceA : _loopSourceB;
        AudioSource fadingOutSrc = _isSourceAActive ? _loopSourceB : _loopSourceA;

        // The target is worldEnvVol times the biome modifier, for example 0.8 × 0.5 = 0.4, or 0
        // when there is no clip.
        float finalTargetVol = (_currentLoopClip != null) ? globalVol * _targetLoopVolumeMod : 0f;

        if (currentSrc != null)
            currentSrc.volume = Mathf.MoveTowards(currentSrc.volume, finalTargetVol, Time.deltaTime * loopFadeSpeed);

        if (fadingOutSrc != null)
        {
            fadingOutSrc.volume = Mathf.MoveTowards(fadingOutSrc.volume, 0f, Time.deltaTime * loopFadeSpeed);
            // Stopping near zero leaves the old source idle until the next biome change gives it a
            // clip.
            if (fadingOutSrc.volume <= 0.001f && fadingOutSrc.isPlaying) fadingOutSrc.Stop();
        }
    }

    private void PlaySkySound()
    {
        if (HighwayManager.Instance == null) return;
        BiomeData biome = HighwayManager.Instance.GetBiomeAtZ(transform.position.z);
        if (biome == null || biome.skyClips == null || biome.skyClips.Length == 0) return;

        AudioClip chosen = biome.skyClips[Random.Range(0, biome.skyClips.Length)];
        if (chosen == null) return;

        // Sky sounds start 80–120 units up, up to 40 units sideways, and 150 units behind or ahead
        // along Z.
        float skyHeight = Random.Range(80f, 120f);
        float xOffset = Random.Range(-40f, 40f);
        float zDirection = Random.value > 0.5f ? 1f : -1f;
        
        // The start Z is opposite to the direction of travel, so with zDirection 1 the sound
        // begins 150 units back and flies forward past the listener at skySpeed.
        Vector3 startPos = transform.position + new Vector3(xOffset, skyHeight, -150f * zDirection);
        Vector3 velocity = new Vector3(Random.Range(-5f, 5f), 0f, zDirection * biome.skySpeed);

        StartCoroutine(SkySoundRoutine(chosen, startPos, velocity, biome.skyVolumeMod));
    }

    private IEnumerator SkySoundRoutine(AudioClip clip, Vector3 startPos, Vector3 velocity, float volumeMod)
    {
        GameObject audioObj = new GameObject("Ambient_Sky");
        audioObj.transform.position = startPos;
        // The object is registered before playback so cleanup can reach it if the flight is cut
        // short.
        _activeSoundObjects.Add(audioObj);

        AudioSource src = audioObj.AddComponent<AudioSource>();
        src.spatialBlend = 1.0f; 
        // The wide 30–300 distance range and stronger Doppler than roadside sounds fit a distant,
        // fast flyover.
        src.dopplerLevel = 1.2f;
        src.minDistance = 30f;
        src.maxDistance = 300f;
        src.clip = clip;
        src.Play();

        // The loop runs until the clip finishes, the source is gone or the game stops, and
        // reapplies volume every frame so a settings change takes effect mid-sound.
        while (src != null && src.isPlaying && NetworkMenu.IsGameActive)
        {
            audioObj.transform.position += velocity * Time.deltaTime;
            float globalVol = EconomyManager.Profile != null ? EconomyManager.Profile.worldEnvVol : 1f;
            src.volume = globalVol * volumeMod; 
            yield return null;
        }

        // This removal happens only when the coroutine ends on its own; CleanupAllSounds handles
        // coroutines it stops.
        if (audioObj != null)
        {
            _activeSoundObjects.Remove(audioObj);
            Destroy(audioObj);
        }
    }

    private void PlayBiomeSpecificSoundOutside()
    {
        if (HighwayManager.Instance == null) return;
        BiomeData biome = HighwayManager.Instance.GetBiomeAtZ(transform.position.z);
        if (biome == null || biome.biomeAmbientClips == null || biome.biomeAmbientClips.Length == 0) return;

        AudioClip chosen = biome.biomeAmbientClips[Random.Range(0, biome.biomeAmbientClips.Length)];
        if (chosen == null) return;

        // Roadside sounds spawn to the left or right, 1–8 units high, from 30 units behind to 40
        // ahead of the object.
        float sideMultiplier = (Random.value > 0.5f ? 1f : -1f);
        float randomX = sideMultiplier * Random.Range(minWallXOffset, maxWallXOffset);
        float randomZ = Random.Range(-30f, 40f); 
        float randomHeight = Random.Range(1f, 8f); 
        
        Vector3 startPos = transform.position + new Vector3(randomX, randomHeight, randomZ);

        float driveDirSign = Random.value > 0.5f ? 1f : -1f;
        float randomMoveSpeed = Random.Range(minMoveSpeed, maxMoveSpeed);
        
        // Movement runs almost entirely along Z, in either direction, with only slight sideways
        // and vertical drift.
        Vector3 velocity = new Vector3(
            Random.Range(-0.5f, 0.5f),
            Random.Range(-0.1f, 0.1f), 
            driveDirSign * randomMoveSpeed
        );

        StartCoroutine(MovingOutsideSoundRoutine(chosen, startPos, velocity, biome.ambientVolumeMod));
    }

    private IEnumerator MovingOutsideSoundRoutine(AudioClip clip, Vector3 startPos, Vector3 velocity, float volumeMod)
    {
        GameObject audioObj = new GameObject("Ambient_Outside_Wall_Sound");
        audioObj.transform.position = startPos;
        _activeSoundObjects.Add(audioObj);

        AudioSource src = audioObj.AddComponent<AudioSource>();
        src.spatialBlend = 1.0f; 
        src.dopplerLevel = 0.5f; 
        src.minDistance = 10f;
        // The shorter 10–80 range makes these sounds fade quickly as they drift away.
        src.maxDistance = 80f; 
        src.clip = clip;
        src.Play();

        while (src != null && src.isPlaying && NetworkMenu.IsGameActive)
        {
            audioObj.transform.position += velocity * Time.deltaTime;
            float globalVol = EconomyManager.Profile != null ? EconomyManager.Profile.worldEnvVol : 1f;
            src.volume = globalVol * volumeMod; 
            yield return null;
        }

        if (audioObj != null)
        {
            _activeSoundObjects.Remove(audioObj);
            Destroy(audioObj);
        }
    }
}
