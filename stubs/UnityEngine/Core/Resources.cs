// Stand-in for UnityEngine (Unity engine): Resources, returning the assets the start registered under a path.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        /// <summary>Makes obj what Resources.Load(path) returns (the start's part: a prefab or asset "in a Resources folder").</summary>
        public static void Register(string path, Object obj) { assets[path] = obj; }
        public static Object Load(string path) { Object o; return assets.TryGetValue(path, out o) ? o : null; }
        public static Object Load(string path, Type type) { Object o = Load(path); return type.IsInstanceOfType(o) ? o : null; }
        public static T Load<T>(string path) where T : Object { return Load(path) as T; }
        /// <summary>
        /// A no-op here; Unity's frees assets and returns an AsyncOperation.
        /// </summary>
        public static void UnloadUnusedAssets() { }
        internal static void Reset() { assets.Clear(); }
    }
}
