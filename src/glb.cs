/*
 * Shared state. DB is the settings store, read from Setting.txt beside the executable.
 * RandomSortList returns the items of a list in random order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SELDABEX
{
    static class glb
    {
        public static ClsSettingDB DB = new ClsSettingDB(Path.Combine(Path.GetDirectoryName(typeof(glb).Assembly.Location), "Setting.txt"));
        static Random rd = new Random();

        public static List<T> RandomSortList<T>(List<T> ListT)
        {
            List<T> rest = new List<T>(ListT);
            List<T> sorted = new List<T>();
            while (rest.Count > 0)
            {
                int i = rd.Next(rest.Count);
                sorted.Add(rest[i]);
                rest.RemoveAt(i);
            }
            return sorted;
        }
    }
}
