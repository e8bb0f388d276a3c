using System.Linq;
using UnityEngine;

/// <summary>What `show` prints of a battle: the round, whose turn and phase, the turn order, each unit's
/// tile, health and conditions, and the tiles marked for the power in hand.</summary>
public partial class Commands
{
    /// <summary>The parts of the battle's HUD the summary tells: the turn bar, the health bars with their
    /// conditions, the power buttons (none out of a battle).</summary>
    static GameObject[] SummedUp(BattleUIManager ui)
    {
        return ui == null ? new GameObject[0] : new[] { ui.TopBar.gameObject, ui.HealthBarRoot.gameObject, ui.PowersBar };
    }

    void ShowBattle(BattleUIManager ui)
    {
        var all = Singleton<TurnManager>.Instance.AllCharacters;
        var current = TurnManager.CurrentPlayer;
        var marked = HexManager.Instance.HexList.Where(x => x.CurrentHexState != HexState.Disabled && x.CurrentHexState != HexState.DisabledFromMap).ToList();
        // The power in hand, while its targets are marked.
        var power = CharMainHandle.CurrentActivePower != null && marked.Any(x => x.CurrentHexState == HexState.Targatable) ? ", power " + CharMainHandle.CurrentActivePower.Name : "";
        output.WriteLine("  battle: round {0}, {1}'s turn, {2} phase{3}", SaveGameManager.Data.CurrentTurn, current == null ? "nobody" : current.name,
            TurnManager.CurrentPhase, power);
        // The turn bar's profiles in turn order; [open] ones show their whole card (the current
        // player's, a hovered one).
        output.WriteLine("  turn order: " + string.Join(", ", all.Select(x => x.ProfileHandle != null && x.ProfileHandle.ProfileFrame.transform.localPosition.y < -30 ? "[" + x.name + "]" : x.name)));
        // The power buttons raised for the phase (ready or with their rounds left).
        var raised = ui.MoveButtons.Concat(ui.MiscButtons).Concat(ui.AttackButtons).Where(x => x.transform.localPosition.y > 30).Select(x =>
        {
            var icon = x.transform.Find("Icon").GetComponent<UI2DSprite>().sprite2D;
            var cooldown = x.transform.Find("CoolDown");
            var rounds = cooldown.gameObject.activeSelf ? cooldown.GetComponent<UILabel>().text : "";
            return (x == ui.MoveButtons[0] || icon == null ? x.name : icon.name) + (rounds != "" ? " (" + rounds + " rounds)" : "");
        });
        if (raised.Any())
            output.WriteLine("  buttons: " + string.Join(", ", raised));
        foreach (var chr in all)
        {
            var conditions = chr.ActiveConditons.GroupBy(x => x.ConditionApplied.Type)
                .Select(g => g.Key + (g.Count() > 1 ? " x" + g.Count() : "") + " (" + g.Max(x => x.RoundsRemaining) + ")");
            output.WriteLine("  {0}{1} ({2}) on {3}: health {4}/{5}{6}", chr == current ? "> " : "", chr.name, chr.SaveData.CharSide + (chr.AIAlly ? ", AI ally" : ""),
                chr.CurrentHex == null ? "-" : chr.CurrentHex.name, chr.CurrentHealth, chr.MaxHealth,
                chr.ActiveConditons.Count == 0 ? "" : "; " + string.Join(", ", conditions));
        }
        // A hovered profile's sheet.
        foreach (var sheet in ui.TopBar.GetComponentsInChildren<SheetController>().Where(x => x.Sheet.activeSelf))
            output.WriteLine("  sheet: " + Quote(sheet.SheetLabel.text));
        foreach (var state in marked.GroupBy(x => x.CurrentHexState))
            output.WriteLine("  {0}: {1}", state.Key, string.Join(", ", state.Select(x => x.name)));
    }
}
