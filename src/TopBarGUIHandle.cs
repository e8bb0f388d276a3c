/*
 * Lays out one profile per character from TurnManager in a centred row, with the left and right
 * bars placed just outside it. CloseAll collapses every profile. OnDisable destroys the profiles
 * and clears the list, so the next FillTopWithCharacters builds them anew.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class TopBarGUIHandle:Singleton<TopBarGUIHandle>
{
	private const float HalfProfWidth = 51.5f;

	public TopProfileHandle TopProfPref;
	public Transform LeftBar;
	public Transform RightBar;

	List<TopProfileHandle> SpawnedOnes;

	public void FillTopWithCharacters()
	{
		List<CharMainHandle> characters = TurnManager.Instance.AllCharacters;

		SpawnedOnes = new List<TopProfileHandle>(characters.Count);

		// With 3 characters, startPos = -154.5 + 51.5 = -103, giving profiles at -103, 0 and 103,
		// and bars at -153 and 153.
		float startPos = characters.Count * -HalfProfWidth + HalfProfWidth;

		for(int i=0;i<characters.Count;i++)
		{
			TopProfileHandle temp = TopProfPref.Spawn();

			temp.SetUpForCharacter(characters[i]);
			temp.transform.SetParent(transform,false);
			temp.transform.localPosition = new Vector3(startPos+i*(HalfProfWidth*2),0);

			SpawnedOnes.Add(temp);
		}

		LeftBar.localPosition = new Vector3(startPos-50,0);
		RightBar.localPosition = new Vector3(-startPos+50,0);
	}

	public void CloseAll()
	{
		if(SpawnedOnes != null)
		foreach(var profile in SpawnedOnes)
		{
			profile.OpenFull(false);
		}
	}

	private void OnDisable()
	{
		if(SpawnedOnes != null)
		{
			foreach(var profile in SpawnedOnes)
			{
				Destroy(profile.gameObject);
			}

			SpawnedOnes = null;
		}
	}
}
