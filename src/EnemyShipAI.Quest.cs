using System.Collections;
using UnityEngine;

/// <summary>
/// The ship AI's choice of its next target, made whenever DoTheAI finds the ship without one.
/// </summary>
public partial class EnemyShipAI
{
    /// <summary>
    /// Vorn ships raid the islands of other races: dedicated burners and the King the closest one,
    /// the others one of the closest few, and with a full hold they first bring the loot home
    /// (FindAndDropResource). A Jarl escorts the King while a slot is free; the King, once his
    /// raids have brought the progression to its end, sails for the Citadel. Race ships and
    /// merchants gather from their own islands and unload at their shipyard; scouts and pirates
    /// roam nearby; EverGuards take back Vorn islands; the other human ships stay near the player.
    /// With nothing found the ship wanders to a random island.
    /// </summary>
    IEnumerator DecideOnNextQuest()
    {
        if (ShipAI == ShipAIType.King && SaveGameManager.Data.KingInvadeCount > SingletonWithFullInspector<GameSettings>.Instance.NumberOfBeaconsNeeded)
        {
            // DoTheAI steers him to the Citadel from here on.
            KingMovingToCitidel = true;
            SetCurrentBehavior("King_Ship_Citidel");
            yield break;
        }
        if (ShipAI == ShipAIType.Jarl && TheKingHandle != null && TheKingHandle.gameObject.activeSelf && GetOfficerSlot(TheKingHandle))
        {
            yield break;
        }

        IslandHandler target;
        switch (ShipAI)
        {
            case ShipAIType.Viking:
            case ShipAIType.Jarl:
            case ShipAIType.King:
                bool closest = isDedicatedBurning || ShipAI == ShipAIType.King;
                if (CurrentResource >= MaxResource && !closest)
                {
                    target = FindAndDropResource();
                    break;
                }
                target = closest ? FindClosestIslandOf(CanRaid) : FindCloseRandomIslandOf(CanRaid);
                if (target != null)
                {
                    if (ShipAI == ShipAIType.King)
                        KingTargetRace = target.RaceInside;
                    SetCurrentBehavior("Vorn_Ship_Raze");
                }
                break;
            case ShipAIType.RaceShip:
            case ShipAIType.RaceMerchant:
                target = CurrentResource >= MaxResource
                    ? FindAndDropResource()
                    : FindCloseRandomIslandOf(x => x.RaceInside == ShipRace && !x.HasShipYard && x.CurrentResource > 0);
                break;
            case ShipAIType.RaceScout:
            case ShipAIType.Pirate:
                target = FindCloseEnoughIslandOf(x => x != IslandTarget);
                break;
            case ShipAIType.EverGuard:
                target = FindClosestIslandOf(x => x.RaceInside == Race.Vorn && !x.NonConcurable) ?? FindCloseToPlayer();
                break;
            default:
                target = FindCloseToPlayer();
                break;
        }
        yield return StartCoroutine(GoToIsland(target));
    }

    /// <summary>
    /// An island of another race that is not protected (the King ignores protection).
    /// </summary>
    bool CanRaid(IslandHandler island)
    {
        return island.RaceInside != Race.Vorn && (!island.NonConcurable || ShipAI == ShipAIType.King);
    }
}
