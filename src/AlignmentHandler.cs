using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The Story Builder's alignment mark over a character in the map edit: it shows the character's
/// side, and a click moves it on (player, enemy, neutral), which the dialog keeps as _a / _n.
/// </summary>
public class AlignmentHandler : MonoBehaviour
{
    public Button SideButton;
    public Text SideLabel;

    private CharMainHandle character;

    private void Awake()
    {
        SideButton.onClick.AddListener(NextSide);
    }

    public void SetUp(CharMainHandle chr)
    {
        character = chr;
        SideLabel.text = chr.SaveData.CharSide.ToString();
    }

    private void NextSide()
    {
        character.SaveData.CharSide = (CharacterSide)(((int)character.SaveData.CharSide + 1) % 3);
        SideLabel.text = character.SaveData.CharSide.ToString();
    }
}
