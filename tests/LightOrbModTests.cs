// One test a job of ../shared/JOBS.md, each through LightOrbMod.Load() and the engine stand-in's
// frame loop, on the example's level, as the example joins them.
using System;
using System.IO;
using System.Linq;
using BigWalkLightOrbMod;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LightOrbModTests : IDisposable
{
    private readonly StringWriter _log = new StringWriter();
    private readonly TextWriter _console = Console.Out;
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public LightOrbModTests()
    {
        // Clears objects, keys, injector registrations and Prop.allProps left by an earlier test,
        // so each Load registers again and finds only this test's objects.
        Engine.Reset();
        // The plug-in's settings path is relative to the working folder, so each test writes a
        // fresh settings file here and starts from the default values.
        Directory.SetCurrentDirectory(_folder);
        // The stub logger writes to Console, so the captured text is the plug-in's log, which the
        // tests search for messages.
        Console.SetOut(_log);
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        // Leaves the temp folder before deleting it, so the working folder never points into a
        // removed directory.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// A single frame is enough: the anchor tests below show the manager connects in the first
    /// frame after the player exists.
    /// </summary>
    private static Rigidbody StartLevel()
    {
        new LightOrbMod().Load();
        Rigidbody player = Level.Build();
        Engine.Frame();
        return player;
    }

    /// <summary>
    /// Single throws if no prop has the name, or if more than one does.
    /// </summary>
    private static Rigidbody Body(string propName) => Prop.allProps.Single(p => p.name == propName).GetComponent<Rigidbody>();

    /// <summary>
    /// A prop counts as tethered while its body is kinematic. Names come in Prop.allProps order,
    /// which is creation order, not the order the props were tethered.
    /// </summary>
    private static string[] Tethered() => Prop.allProps.Where(p => p.GetComponent<Rigidbody>().isKinematic).Select(p => p.name).ToArray();

    private static void Press(KeyCode key, float seconds)
    {
        Engine.Press(key);
        Engine.Run(seconds);
    }

    /// <summary>
    /// A squared tolerance of 1e-4 means the two points must be within 0.01 m of each other.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual)
    {
        Assert.True((expected - actual).sqrMagnitude < 1e-4f, $"expected {expected}, got {actual}");
    }

    [Fact]
    public void LoadWritesTheSettingsUsesChangedValuesAndHostsTheManager()
    {
        string path = Path.Combine("BepInEx", "config", "com.brarolin.bigwalk.bigballoon.cfg");
        new LightOrbMod().Load();
        string written = File.ReadAllText(path);
        // Counts the key = value lines that aren't ';' comments, giving one line per bound
        // setting.
        Assert.Equal(13, written.Split('\n').Count(line => !line.StartsWith(";") && line.Contains(" = ")));
        Assert.Contains("Collect Key = Alpha8", written);
        Assert.Contains("Hard cap on simultaneously tethered orbs.", written);

        // Changes two values in the written file, then resets and loads again. This shows Bind
        // reads the file's values instead of the defaults. The reset also leaves exactly one
        // manager for the Single call below.
        File.WriteAllText(path, written.Replace("Attach Radius = 2", "Attach Radius = 5.5").Replace("Collect Key = Alpha8", "Collect Key = K"));
        Engine.Reset();
        new LightOrbMod().Load();
        Assert.Equal(5.5f, LightOrbMod.AttachRadius.Value);
        Assert.Equal(KeyCode.K, LightOrbMod.CollectKey.Value);
        Assert.Contains("Attach Radius = 5.5", File.ReadAllText(path));

        GameObject host = Object.FindObjectsOfType<LightOrbManager>().Single().gameObject;
        Assert.Equal("LightOrbModHost", host.name);
        Assert.Equal(HideFlags.HideAndDontSave, host.hideFlags);
        Assert.Contains("Big Walk Light Orb Mod Loaded!", _log.ToString());
    }

    [Fact]
    public void TheSearchGoesOnUntilThePlayerAppears()
    {
        new LightOrbMod().Load();
        Level.AddProp("Crate", new Vector3(5f, 0f, 0f));
        // Runs 300 frames with a Rigidbody in the level but no player. The unmatched report must
        // come out only once, while the "Still searching" line comes out twice.
        Engine.Run(6f);
        string log = _log.ToString();
        Assert.Single(log.Split('\n'), line => line.Contains("No Rigidbody matched 'PlayerCharacter'. Found 1 Rigidbodies"));
        Assert.Single(log.Split('\n'), line => line.Contains("- 'Crate'"));
        Assert.Equal(2, log.Split('\n').Count(line => line.Contains("Still searching")));

        // The player is added in the middle of the run, with one child. The search has not given
        // up, and it connects within the next 100 frames.
        Level.Player("chest_bone");
        Engine.Run(2f);
        Assert.Contains("Connected to player 'PlayerCharacter'. Anchored orbs to 'chest_bone'.", _log.ToString());
    }

    [Theory]
    [InlineData("BodyBall_torso_LOD1", "Camera_BodyBall_torso_LOD1", "chest_bone", "BodyBall_torso_LOD0", "BodyBall_torso_LOD1")]
    [InlineData("BodyBall_torso_LOD0", "head_bone", "BodyBall_torso_LOD0")]
    [InlineData("torso_mesh", "head_bone", "torso_mesh")]
    [InlineData("PlayerCharacter", "UI_chest_bone", "BodyBall_torso_chest_bone")]
    public void TheAnchorIsTheBestNamedChildAndNeverABlacklistedOne(string expected, params string[] children)
    {
        new LightOrbMod().Load();
        Level.Player(children);
        Engine.Frame();
        Assert.Contains($"Anchored orbs to '{expected}'.", _log.ToString());
    }

    [Fact]
    public void CollectTethersOnlyLooseBuoysWithinTheRadiusUpToTheCap()
    {
        StartLevel();
        Engine.Run(1f);
        // No key has been pressed yet, so a second of frames tethers nothing.
        Assert.Empty(Tethered());

        Press(KeyCode.Alpha8, 1f);
        // Of the six props, Buoy_Held has a holder, Crate is not named Buoy, and Buoy_Far lies 10
        // m out, beyond the 2 m attach radius in the settings. The other three are tethered.
        Assert.Equal(new[] { "Buoy_A", "Buoy_B", "Buoy_Floating" }, Tethered());
        Assert.False(Body("Buoy_A").useGravity);
        LineRenderer[] strings = Object.FindObjectsOfType<LineRenderer>();
        Assert.Equal(3, strings.Length);
        Assert.All(strings, line => Assert.True(line.material.HasProperty("_BaseColor") && line.startColor.Equals(Color.white)));

        LightOrbMod.MaxTetheredOrbs.Value = 4;
        Level.AddProp("Buoy_C", new Vector3(0.5f, 0f, 0f));
        Level.AddProp("Buoy_D", new Vector3(-0.5f, 0f, 0f));
        Engine.Run(1f);
        // After the cap is raised to 4, only one of the two new buoys gets in. It joins without
        // another key press, so collecting keeps going after the first press.
        Assert.Equal(new[] { "Buoy_A", "Buoy_B", "Buoy_Floating", "Buoy_C" }, Tethered());
    }

    [Fact]
    public void ReleaseFreesTheNewestOrbAsItWasAndStopsCollecting()
    {
        StartLevel();
        Press(KeyCode.Alpha8, 1f);

        Press(KeyCode.Alpha7, 1f);
        Rigidbody floating = Body("Buoy_Floating");
        Vector3 releasedAt = floating.position;
        Engine.Run(1f);
        Assert.False(floating.isKinematic);
        Assert.False(floating.useGravity);
        // Buoy_Floating was created with gravity off. On release that setting comes back, so it
        // hangs where it was let go.
        Assert.Equal(releasedAt.y, floating.position.y);
        Assert.Equal(2, Object.FindObjectsOfType<LineRenderer>().Length);

        Press(KeyCode.Alpha7, 2f);
        Rigidbody buoyB = Body("Buoy_B");
        Assert.True(buoyB.useGravity);
        // Buoy_B keeps its gravity, so within the two seconds it falls to the stub's floor at y =
        // 0.
        Assert.Equal(0f, buoyB.position.y);
        Assert.Equal(new[] { "Buoy_A" }, Tethered());

        Press(KeyCode.Alpha8, 1f);
        Assert.Equal(new[] { "Buoy_A", "Buoy_B" }, Tethered());

        // Each press gets 0.1 s, which is 5 frames. The last release finds nothing tethered, so it
        // logs the message and removes every string.
        Press(KeyCode.Alpha7, 0.1f);
        Press(KeyCode.Alpha7, 0.1f);
        Press(KeyCode.Alpha8, 0.1f);
        Press(KeyCode.Alpha7, 0.1f);
        Press(KeyCode.Alpha7, 1f);
        Assert.Contains("Release pressed but no orbs are tethered. Collecting stopped.", _log.ToString());
        Assert.Empty(Tethered());
        Assert.Empty(Object.FindObjectsOfType<LineRenderer>());
    }

    [Fact]
    public void TetheredOrbsFloatInTheirSlotsBehindThePlayer()
    {
        Rigidbody player = StartLevel();
        player.isKinematic = true;
        player.transform.forward = new Vector3(1f, 0f, 0f);
        Press(KeyCode.Alpha8, 2f);

        // The player is kinematic, so it stays at the origin with its anchor 1 m up. The centre is
        // 0.3 m behind the anchor along forward (+x) and 1.4 m above it: (0,1,0) − (0.3,0,0) +
        // (0,1.4,0).
        Vector3 centre = new Vector3(-0.3f, 2.4f, 0f);
        LineRenderer[] strings = Object.FindObjectsOfType<LineRenderer>();
        string[] names = Tethered();
        for (int i = 0; i < names.Length; i++)
        {
            // Slot i turns 2.3999631 rad per index, widens by 0.03 m and rises by 0.12 m. For
            // example, slot 1 is at radius 0.31, 2.52 m up.
            float angle = i * 2.3999631f, radius = 0.28f + i * 0.03f;
            Vector3 orb = Body(names[i]).position;
            Near(centre + new Vector3(MathF.Cos(angle) * radius, i * 0.12f, MathF.Sin(angle) * radius), orb);
            Near(centre, strings[i].GetPosition(0));
            Near(orb, strings[i].GetPosition(1));
        }
    }

    [Fact]
    public void TetheredOrbsLiftThePlayerAndClampItsFall()
    {
        Rigidbody player = StartLevel();
        Press(KeyCode.Alpha8, 1f);

        player.position = new Vector3(0f, 100f, 0f);
        player.linearVelocity = new Vector3(0f, 0f, 0f);
        Engine.Frame();
        // Three orbs at 3.5 m/s² each work against gravity. Starting from rest, one frame gives
        // (−9.81 + 10.5) × 0.02 = 0.0138 m/s.
        Assert.Equal((Engine.Gravity + 3 * 3.5f) * Engine.Step, player.linearVelocity.y, 4);
        player.linearVelocity = new Vector3(0f, -20f, 0f);
        Engine.Frame();
        // With three orbs, the fall speed is clamped to −(1 + 5 × 0.6) = −4 m/s before the step
        // adds 0.0138, giving −3.9862 instead of about −20.
        Assert.Equal(-(1f + (8 - 3) * 0.6f) + (Engine.Gravity + 3 * 3.5f) * Engine.Step, player.linearVelocity.y, 4);

        for (int i = 0; i < 3; i++) Press(KeyCode.Alpha7, 0.1f);
        player.linearVelocity = new Vector3(0f, -20f, 0f);
        Engine.Frame();
        // With every orb released, there is no lift and no clamp: −20 − 9.81 × 0.02 = −20.1962.
        Assert.Equal(-20f + Engine.Gravity * Engine.Step, player.linearVelocity.y, 4);
    }
}
