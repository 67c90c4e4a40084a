// Stand-in for the game's own Prop class, which no registry serves: a loose object in the world.
using System.Collections.Generic;
using UnityEngine;

public class Prop : MonoBehaviour
{
    /// <summary>Every live Prop: each joins when created and leaves when destroyed.</summary>
    public static List<Prop> allProps = new List<Prop>();

    /// <summary>Set while something in the game holds this prop.</summary>
    public Object exclusiveHolder;

    public Prop()
    {
        allProps.Add(this);
    }

    private void OnDestroy()
    {
        allProps.Remove(this);
    }
}
