/*
 * Extension helpers for race lookups: encounter category, rival race, plural and adjective text.
 * Also provides coroutine fades of a sprite's color and an audio source's volume, and a splitter
 * that cuts a string into fixed-length pieces. Each fade waits its delay, then blends by unscaled
 * real time, and finishes by setting the exact target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class OverFallExtentions
{
    /// <summary>
    /// Each listed race maps to its ship category; any other race, Human included, gives
    /// NotAssigned.
    /// </summary>
    public static EncounterCategory GetEncounterOfRace(this Race input)
    {
        switch (input)
        {
            case Race.Elf:
			return EncounterCategory.Elf_Ship;
            case Race.Dwarf:
			return EncounterCategory.Dwarf_Ship;
            case Race.Hollow:
			return EncounterCategory.Hollow_Ship;
            case Race.Orc:
			return EncounterCategory.Orc_Ship;
            case Race.Goblin:
			return EncounterCategory.Goblin_Ship;
            case Race.Forsaken:
			return EncounterCategory.Forsaken_Ship;
            case Race.Vorn:
			return EncounterCategory.Vorn_Ship;
        }

        return EncounterCategory.NotAssigned;
    }

    /// <summary>
    /// Races pair off as Elf and Hollow, Dwarf and Goblin, and Orc and Forsaken, each mapping to
    /// the other. Vorn, Human and any other value give Human.
    /// </summary>
    public static Race GetEnemyRace(this Race input)
    {
        switch (input)
        {
            case Race.Elf:
			return Race.Hollow;
            case Race.Dwarf:
            return Race.Goblin;
            case Race.Hollow:
            return Race.Elf;
            case Race.Orc:
            return Race.Forsaken;
            case Race.Goblin:
            return Race.Dwarf;
            case Race.Forsaken:
            return Race.Orc;
        }

        return Race.Human;
    }

    /// <summary>
    /// Human gives lower-case "humans"; a value not listed falls back to the singular "human".
    /// </summary>
    public static string GetPlural(this Race input)
    {
        switch (input)
        {
            case Race.Dwarf:
                return "Dwarves";
            case Race.Elf:
                return "Elves";
            case Race.Orc:
                return "Orcs";
            case Race.Hollow:
                return "Hollows";
            case Race.Goblin:
                return "Goblins";
            case Race.Forsaken:
                return "Forsaken";
            case Race.Human:
                return "humans";
            case Race.Vorn:
                return "Vorn";
        }

        return "human";
    }

    public static string GetAdjective(this Race input)
    {
        switch (input)
        {
            case Race.Dwarf:
                return "Dwarven";
            case Race.Elf:
                return "Elven";
            case Race.Orc:
                return "Orcish";
            case Race.Hollow:
                return "Hollow";
            case Race.Goblin:
                return "Goblin";
            case Race.Forsaken:
                return "Forsaken";
            case Race.Human:
                return "human";
            case Race.Vorn:
                return "Vorn";
        }

        return "human";
    }

    public static void ToColor(this UI2DSprite sprite, Color ToColor, float time, float delay = 0)
    {
        sprite.StartCoroutine(ColorChanger(sprite, ToColor, time, delay));
    }

    /// <summary>
    /// The delay uses WaitForSeconds, which follows Time.timeScale, while the blend uses
    /// realtimeSinceStartup. With time 2, the fraction is 0.25 after 0.5 s. The loop ends before
    /// the fraction reaches 1, so the last line sets the exact color. With time 0 the loop never
    /// runs and the color jumps at once.
    /// </summary>
    static IEnumerator ColorChanger(UI2DSprite sprite, Color ToColor, float time, float delay)
    {
        yield return new WaitForSeconds(delay);

        var StartColor = sprite.color;

        var startTime = Time.realtimeSinceStartup;
        var EndTime = startTime + time;

        while (EndTime > Time.realtimeSinceStartup)
        {
            var dur = (Time.realtimeSinceStartup - startTime) / time;
            sprite.color = Color.Lerp(StartColor, ToColor, dur);
            yield return null;
        }

        sprite.color = ToColor;
    }

    public static void ToVolume(this AudioSource source, MonoBehaviour RoutineCaller, float ToVolume, float time, float delay = 0, Action callback = null)
    {
        
        // The coroutine is hosted by RoutineCaller rather than by the audio source's object, so
        // its lifetime follows RoutineCaller.
        RoutineCaller.StartCoroutine(ToVolumeHelper(source, ToVolume, time, delay, callback));
    }

    static IEnumerator ToVolumeHelper(AudioSource source, float ToVolume, float time, float delay, Action callback)
    {
        yield return new WaitForSeconds(delay);

        var StartVolume = source.volume;

        var startTime = Time.realtimeSinceStartup;
        var EndTime = startTime + time;

        while (EndTime > Time.realtimeSinceStartup)
        {
            var dur = (Time.realtimeSinceStartup - startTime) / time;
            source.volume = Mathf.Lerp(StartVolume, ToVolume, dur);
            yield return null;
        }

        source.volume = ToVolume;

        // The callback runs only after the volume has been set to the exact target.
        if (callback != null)
            callback();
    }

    /// <summary>
    /// Cuts the string into consecutive pieces of maxLength characters, with the last one shorter
    /// if needed: "abcdefg" with 3 gives "abc", "def" and "g". An empty string yields nothing.
    /// </summary>
    public static IEnumerable<string> SplitByLength(this string str, int maxLength)
    {
        for (int index = 0; index < str.Length; index += maxLength)
        {
            yield return str.Substring(index, Math.Min(maxLength, str.Length - index));
        }
    }
}
