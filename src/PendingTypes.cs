/// <summary>
/// Temporary, only so that GameSettings.cs (and through it PlayIntroVideo and VersionNumberDisplay)
/// compiles before the files that hold these types come into the build: SaveGameManager.cs and
/// ResourceTypes. Delete each one here when its real type comes in.
/// </summary>
public class SaveGameManager
{
    public static void ResetCurrentGame()
    {
        throw new System.NotImplementedException("SaveGameManager is not in the build yet.");
    }

    public static void ResetCurrentProfile()
    {
        throw new System.NotImplementedException("SaveGameManager is not in the build yet.");
    }

    public static int GetDifficulty()
    {
        throw new System.NotImplementedException("SaveGameManager is not in the build yet.");
    }
}

public enum ResourceTypes
{
    Frag,
    Food,
    Dust,
    Rune
}
