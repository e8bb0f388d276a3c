using UnityEngine;

/// <summary>
/// A Singleton whose inspector state FullInspector keeps: Awake sets Instance, also the one callers
/// reach as Singleton&lt;T&gt;.Instance (BattleSetter reads GameSettings that way).
/// </summary>
public class SingletonWithFullInspector<T> : FullInspector.BaseBehavior where T : MonoBehaviour
{
    public static T Instance;

    protected override void Awake()
    {
        base.Awake();
        Instance = this as T;
        Singleton<T>.Instance = Instance;
    }
}
