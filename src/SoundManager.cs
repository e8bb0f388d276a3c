using UnityEngine;

/// <summary>
/// The game's sounds: effects, map sounds (off while an encounter is shown), menu sounds by name and
/// the battle's phase and turn cues.
/// </summary>
public class SoundManager : Singleton<SoundManager>
{
    public enum MenuSoundDic
    {
        BubbleApear,
        BubbleGone,
        CombatStart,
        CombatEnd
    }

    public enum WalkSoundType
    {
        Grass,
        Snow,
        Soil,
        Stone,
        Wood
    }

    public AudioSource FXSource;
    public AudioSource MapSource;
    /// <summary>
    /// One clip per MenuSoundDic value, in its order.
    /// </summary>
    public AudioClip[] MenuSounds = new AudioClip[4];
    public AudioClip PhaseChangeSound;
    public AudioClip TurnStartSound;

    public static void PlayFX(AudioClip clip, float volume = 1f, float pitch = 1f)
    {
        Play(Instance.FXSource, clip, volume, pitch);
    }

    /// <summary>
    /// The caller gives the volume for the distance to the player's ship.
    /// </summary>
    public static void PlayMap(AudioClip clip, Vector3 position, float volume, float pitch = 1f)
    {
        if (Instance.MapSource.enabled)
            Play(Instance.MapSource, clip, volume, pitch);
    }

    public static void PlayMenuSound(MenuSoundDic sound, float pitch = 1f, float volume = 1f)
    {
        PlayFX(Instance.MenuSounds[(int)sound], volume, pitch);
    }

    public static void PlayPhaseChangeFX()
    {
        PlayFX(Instance.PhaseChangeSound);
    }

    public static void PlayTurnStart()
    {
        PlayFX(Instance.TurnStartSound);
    }

    public void MapSoundsTo(bool on)
    {
        MapSource.enabled = on;
    }

    private static void Play(AudioSource source, AudioClip clip, float volume, float pitch)
    {
        source.volume = volume;
        source.pitch = pitch;
        source.PlayOneShot(clip);
    }
}
