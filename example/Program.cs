// The loader's part, and no more: finds the plug-ins in the built mod's assembly, starts each on the
// loader's GameObject (so its Awake runs), runs a few frames (Update) and destroys it (OnDestroy).
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

Assembly mod = Assembly.Load("ShipBuildMod");
GameObject manager = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(manager);
foreach (Type type in mod.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
{
    Console.WriteLine($"Loading [{type.GetCustomAttribute<BepInPlugin>().Name}]");
    manager.AddComponent(type);
}

EngineHost.RunFrames(3, 0.02f);
Object.Destroy(manager);
Console.WriteLine("Plug-ins unloaded.");
