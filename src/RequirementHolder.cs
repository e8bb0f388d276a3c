/*
 * Abstract base giving subclasses a public array of requirement strings.
 */
using UnityEngine;

public abstract class RequirementHolder
{
	public string[] Requirements;
}
