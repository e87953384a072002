// Plain stand-in of the Unity engine: only the members that the plug-in uses. StartCoroutine runs
// a routine to its end at once, each "yield return null" standing for one frame of
// Time.unscaledDeltaTime. The host (example/) sets Application.dataPath.
using System;
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            while (routine.MoveNext())
            {
            }
            return new Coroutine();
        }
    }

    public sealed class Coroutine
    {
    }

    public static class Time
    {
        public static float unscaledDeltaTime => 1f / 60f;
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Application
    {
        public static string dataPath { get; set; }
    }

    public class Sprite
    {
        public string name { get; set; }
    }
}
