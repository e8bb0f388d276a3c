// Stand-in for the iTween tweening plug-in and its companion iTweenExtensions. Nothing is
// animated: a tween puts the object at its end state at once (MoveTo, ScaleTo, ColorTo); tweens that
// end where they began (ScaleFrom, the shakes) leave it as it is.
using System;
using System.Collections;
using UnityEngine;

public class iTween
{
    public enum EaseType { linear, easeInCubic, easeOutBounce, easeInOutCirc }

    /// <summary>Name, value, name, value, ... as a Hashtable.</summary>
    public static Hashtable Hash(params object[] args)
    {
        var table = new Hashtable();
        for (int i = 0; i + 1 < args.Length; i += 2)
            table[args[i]] = args[i + 1];
        return table;
    }

    /// <summary>To the end of "path", to "position", or to "x"/"y"/"z"; local with "islocal".</summary>
    public static void MoveTo(GameObject target, Hashtable args)
    {
        bool local = args.ContainsKey("islocal") && (bool)args["islocal"];
        var t = target.transform;
        Vector3 pos = local ? t.localPosition : t.position;
        if (args.ContainsKey("path"))
        {
            var path = (Vector3[])args["path"];
            pos = path[path.Length - 1];
        }
        else if (args.ContainsKey("position"))
            pos = (Vector3)args["position"];
        pos = new Vector3(Axis(args, "x", pos.x), Axis(args, "y", pos.y), Axis(args, "z", pos.z));
        if (local)
            t.localPosition = pos;
        else
            t.position = pos;
    }

    static float Axis(Hashtable args, string axis, float current)
    {
        return args.ContainsKey(axis) ? Convert.ToSingle(args[axis]) : current;
    }

    public static void ScaleTo(GameObject target, Hashtable args)
    {
        target.transform.localScale = (Vector3)args["scale"];
    }

    public static void ScaleFrom(GameObject target, Hashtable args)
    {
    }

    public static void ShakePosition(GameObject target, Vector3 amount, float time)
    {
    }

    public static void ShakeRotation(GameObject target, Vector3 amount, float time)
    {
    }

    public static void Stop(GameObject target)
    {
    }
}

public static class iTweenExtensions
{
    public static void ShakeRotation(GameObject target, Vector3 amount, float time, float delay)
    {
    }

    public static void ColorTo(this GameObject target, Color color, float time, float delay)
    {
        target.GetComponent<SpriteRenderer>().color = color;
    }
}
