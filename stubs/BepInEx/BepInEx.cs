// Plain stand-in for BepInEx 5: the plug-in base class, its attribute, the folder paths and the
// one HarmonyX member that Lib.Harmony lacks. The host program (example/) loads the plug-in.
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
        public string Name { get; }
    }
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() { Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name); }
        protected Logging.ManualLogSource Logger { get; }
    }
    /// <summary>BepInEx/ and BepInEx/config/ under the game folder, which is the current directory here.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get { return Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"); } }
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
    }
}
namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogError(object data) { Console.Error.WriteLine("[Error  :" + source + "] " + data); }
    }
}
namespace HarmonyLib
{
    public static class HarmonyX
    {
        /// <summary>HarmonyX's member: removes every patch that this instance's id made.</summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
