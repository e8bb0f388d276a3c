using System.Linq;
using UnityEngine;

/// <summary>
/// A character's sheet (class, health, stats and traits) that opens while the pointer is over its
/// owner, a profile or a party head; HoverStart and HoverEnd tell the owner.
/// </summary>
public class SheetController : MonoBehaviour
{
    public GameObject Sheet;
    public UILabel SheetLabel;

    public event EventManager.EventHandler HoverStart;
    public event EventManager.EventHandler HoverEnd;

    private CharMainHandle character;

    /// <summary>
    /// Null for an empty slot, which shows no sheet.
    /// </summary>
    public void SetCharacter(CharMainHandle chr)
    {
        character = chr;
        Sheet.SetActive(false);
    }

    private void OnHover(bool isOver)
    {
        if (character == null)
            return;
        Sheet.SetActive(isOver);
        if (isOver)
        {
            var stats = character.Stats;
            SheetLabel.text = string.Format("[b]{0}[/b] {1}\nHealth {2}/{3}\nAttack {4}  Defense {5}  Crit {6}\nSpeed {7}  Initiative {8}\n{9}",
                character.name, stats.ClassAsString.SplitCamelCase(), character.CurrentHealth, character.MaxHealth,
                stats.Attack, stats.Defense, stats.CritChance, stats.Speed, stats.Initiative,
                string.Join(", ", character.CharacterUpgrades.Select(x => x.Name).ToArray()));
            if (HoverStart != null)
                HoverStart();
        }
        else if (HoverEnd != null)
        {
            HoverEnd();
        }
    }
}
