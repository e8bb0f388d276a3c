/*
 * An IncreaseStat subtype that adds only an empty constructor of its own.
 */
using UnityEngine;
public class IncreaseMaxHealth : IncreaseStat {
	
    public IncreaseMaxHealth()
    {
    }
}
