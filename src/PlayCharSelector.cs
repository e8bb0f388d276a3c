using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Before a Story Builder test play: the two heroes to play it with, picked from the player classes.
/// Play keeps them in SelectedCharacters and goes on.
/// </summary>
public class PlayCharSelector : MonoBehaviour
{
    public static List<CharacterStatHolder> SelectedCharacters = new List<CharacterStatHolder>();

    public Dropdown Hero1;
    public Dropdown Hero2;
    public Button PlayButton;

    private Action onPlay;

    private void Awake()
    {
        // The player classes come first in AnimatedClassType, before DontUse.
        var classes = Enumerable.Range(0, (int)AnimatedClassType.DontUse).Select(x => new Dropdown.OptionData(((AnimatedClassType)x).ToStringFast())).ToList();
        Hero1.options = classes;
        Hero2.options = classes.ToList();
        Hero2.value = (int)AnimatedClassType.Cleric;
        PlayButton.onClick.AddListener(Play);
    }

    public void SelectAndContinue(Action onSelected)
    {
        onPlay = onSelected;
        gameObject.SetActive(true);
    }

    private void Play()
    {
        SelectedCharacters = new[] { Hero1.value, Hero2.value }
            .Select(x => CharacterManager.Instance.GetStatsByClass((AnimatedClassType)x)).ToList();
        gameObject.SetActive(false);
        onPlay();
    }
}
