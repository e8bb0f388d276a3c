using UnityEngine;

/// <summary>
/// The sea map's tooltip for the ship or island under the pointer: what the ship is doing, its
/// health and cargo; who lives on the island, its stock and its quest. It closes when the pointer
/// leaves the object it shows.
/// </summary>
public class ShipToolTipHandle : SingletonWithFullInspector<ShipToolTipHandle>
{
    public GameObject Box;
    public UILabel Label;

    private Transform shownFor;

    public void SetToolTipForShip(EnemyShipAI ship)
    {
        Show(ship.transform, string.Format("[b]{0}[/b]\n{1}\nHealth {2}/{3}  Cargo {4}/{5}",
            ship.PrefType.ToStringFast(), ship.CurrentBehaviourText, ship.currentHealth, ship.MaxHealth, ship.CurrentResource, ship.MaxResource));
    }

    public void SetTooltipForIsland(IslandHandler island)
    {
        string text = "[b]" + island.RaceInside.GetPlural() + "[/b]";
        if (island.Catagory != EncounterCategory.NotAssigned)
            text += "\n" + island.Catagory.ToStringFast().SplitCamelCase();
        text += "\nResources " + island.CurrentResource;
        if (island.PreSetEncounter != null)
            text += "\nQuest: " + island.PreSetEncounter.EncounterName.SplitCamelCase();
        Show(island.transform, text);
    }

    public void CloseToolTip(Transform owner)
    {
        if (shownFor == owner)
        {
            shownFor = null;
            Box.SetActive(false);
        }
    }

    private void Show(Transform owner, string text)
    {
        shownFor = owner;
        Label.text = text;
        Box.transform.position = Input.mousePosition;
        Box.SetActive(true);
    }
}
