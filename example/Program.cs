// The start: plays the host's part and no more. It loads the plug-in as the BepInEx loader does,
// runs one second of the title screen with no level, builds one small level and runs it for a
// second, then reads one command a line (a KeyCode name, "move X Y Z", "jump V"). After the level's
// first second and after each command it runs one second of frames and prints the state.
using System;
using System.Globalization;
using System.Linq;
using BigWalkLightOrbMod;
using UnityEngine;

new LightOrbMod().Load();
Engine.Run(1f);
Rigidbody player = Level.Build();
RunAndPrint();

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    float[] numbers = words.Skip(1).Select(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out float n) ? n : float.NaN).ToArray();
    if (numbers.Any(float.IsNaN)) words = new[] { "?" };

    if (words.Length == 0) { }
    else if (words[0] == "move" && numbers.Length == 3) player.position = new Vector3(numbers[0], numbers[1], numbers[2]);
    else if (words[0] == "jump" && numbers.Length == 1) player.linearVelocity = new Vector3(player.linearVelocity.x, numbers[0], player.linearVelocity.z);
    else if (words.Length == 1 && Enum.TryParse(words[0], out KeyCode key) && Enum.IsDefined(key)) Engine.Press(key);
    else
    {
        Console.WriteLine($"Can't read '{line}': give a KeyCode name, 'move X Y Z' or 'jump V'.");
        continue;
    }
    RunAndPrint();
}

void RunAndPrint()
{
    Engine.Run(1f);
    string props = string.Join(" | ", Prop.allProps.Select(p => $"{p.name} {p.transform.position}{(p.GetComponent<Rigidbody>().isKinematic ? " kinematic" : "")}"));
    Console.WriteLine($"player {player.position} velocity {player.linearVelocity} | {props} | strings {UnityEngine.Object.FindObjectsOfType<LineRenderer>().Length}");
}

/// <summary>The small level that the host builds once the title screen is over.</summary>
public static class Level
{
    /// <summary>The player at the origin, with its anchors, and six props around it.</summary>
    public static Rigidbody Build()
    {
        Rigidbody player = Player("Camera_BodyBall_torso_LOD1", "BodyBall_torso_LOD0", "BodyBall_torso_LOD1", "chest_bone");
        AddProp("Buoy_A", new Vector3(1f, 0f, 0f));
        AddProp("Buoy_B", new Vector3(0f, 0f, 1.5f));
        AddProp("Buoy_Floating", new Vector3(-1f, 1f, 0f)).GetComponent<Rigidbody>().useGravity = false;
        AddProp("Buoy_Held", new Vector3(0f, 0f, -1f)).exclusiveHolder = player.gameObject;
        AddProp("Crate", new Vector3(1f, 0f, 1f));
        AddProp("Buoy_Far", new Vector3(10f, 0f, 0f));
        return player;
    }

    /// <summary>A Rigidbody "PlayerCharacter" at the origin, with a child 1 m up for each name.</summary>
    public static Rigidbody Player(params string[] childNames)
    {
        Rigidbody player = new GameObject("PlayerCharacter").AddComponent<Rigidbody>();
        foreach (string name in childNames)
        {
            Transform child = new GameObject(name).transform;
            child.position = Vector3.up;
            child.SetParent(player.transform);
        }
        return player;
    }

    public static Prop AddProp(string name, Vector3 position)
    {
        GameObject prop = new GameObject(name);
        prop.transform.position = position;
        prop.AddComponent<Rigidbody>();
        return prop.AddComponent<Prop>();
    }
}
