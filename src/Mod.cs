using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using MelonLoader;

[assembly: MelonInfo(typeof(Sydania.Waterpark.Mod), "TT Interactive", "1.0.0", "Sydania")]

namespace Sydania.Waterpark;

/// <summary>
/// The MelonLoader entry: reads the config, starts the gift listener and, on the game's thread, runs
/// the keys and at most one queued world boost per frame. Unity is reached by reflection only.
/// </summary>
public sealed class Mod : MelonMod
{
    // Relative to the game folder, which is the working directory.
    private const string ConfigPath = "UserData/TTInteractive.cfg";
    private const string LogPath = "UserData/TTInteractive.log";
    private static readonly Type Input = Type.GetType("UnityEngine.Input, UnityEngine.InputLegacyModule", true)!;
    private static readonly MethodInfo GetKeyDown = Input.GetMethod("GetKeyDown", new[] { typeof(string) })!;
    private static readonly MethodInfo GetKey = Input.GetMethod("GetKey", new[] { typeof(string) })!;
    private readonly CancellationTokenSource stop = new();
    private Settings settings = new();
    private RollingLog log = null!;
    private Bridge bridge = null!;
    private ParkStatus park = null!;
    private Task listener = Task.CompletedTask;

    public override void OnInitializeMelon()
    {
        var warnings = new List<string>();
        settings = Settings.Parse(File.Exists(ConfigPath) ? File.ReadAllLines(ConfigPath) : Array.Empty<string>(), warnings.Add);
        log = new RollingLog(LogPath, settings.LogLevel);
        warnings.ForEach(log.Write);
        bridge = new Bridge(settings, log.Write);
        park = new ParkStatus();
        listener = Task.Run(() => bridge.RunAsync(stop.Token));
    }

    public override void OnUpdate()
    {
        if (Key(GetKeyDown, settings.TestKey)) bridge.Test();
        if (Key(GetKeyDown, settings.PanicKey)) bridge.Panic();
        if (Key(GetKeyDown, "F6"))
            log.Write(Key(GetKey, "left shift") || Key(GetKey, "right shift") ? park.CaptureOpen() : park.CaptureClosed());
        bridge.Drain(Boost);
    }

    public override void OnDeinitializeMelon()
    {
        stop.Cancel();
        // Waiting lets the listener's last line reach the log.
        listener.Wait();
    }

    // Unity's key names are lowercase, such as "f8".
    private static bool Key(MethodInfo method, string key) => (bool)method.Invoke(null, new object[] { key.ToLowerInvariant() })!;

    private string Boost()
    {
        if (!park.IsOpen(out var reason)) return "boosted nothing: " + reason;
        var rigidbody = Type.GetType("UnityEngine.Rigidbody, UnityEngine.PhysicsModule", true)!;
        var find = Type.GetType("UnityEngine.Object, UnityEngine.CoreModule", true)!.GetMethods()
            .Single(m => m.Name == "FindObjectsOfType" && !m.IsGenericMethod && m.GetParameters().Length == 1);
        var cast = typeof(Il2CppObjectBase).GetMethod("TryCast")!.MakeGenericMethod(rigidbody);
        var boosted = 0;
        foreach (var found in (IEnumerable)find.Invoke(null, new object[] { Il2CppType.From(rigidbody) })!)
        {
            dynamic? body = cast.Invoke(found, null);
            if (body is null || (bool)body.isKinematic) continue;
            var velocity = body.velocity;
            var speed = (float)velocity.magnitude;
            if (speed <= 0.1f) continue;
            // Scaling the velocity keeps its direction and adds BoostMps to its speed.
            body.velocity = velocity * ((speed + settings.BoostMps) / speed);
            boosted++;
        }
        return FormattableString.Invariant($"boosted {boosted} bodies by {settings.BoostMps} m/s");
    }
}
