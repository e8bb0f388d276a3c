using UnityEngine;

/// <summary>
/// One instance of T per scene: Awake sets Instance, so Instance is null until the object wakes.
/// </summary>
public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T Instance;

    protected virtual void Awake()
    {
        Instance = this as T;
    }
}
