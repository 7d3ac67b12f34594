using System;
using System.Collections.Generic;
using System.Reflection;

namespace Da.UtilFsCandidates
{
    public static class SimpleUnionCaseReflection
    {
        /// <summary>
        /// The cases of a union whose cases have no fields: its static properties of its own type,
        /// in the order of their tags.
        /// </summary>
        public static T[] AllCases<T>()
        {
            var cases = new List<T>();
            foreach (PropertyInfo property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                if (property.PropertyType == typeof(T))
                {
                    cases.Add((T)property.GetValue(null));
                }
            }
            PropertyInfo tag = typeof(T).GetProperty("Tag");
            cases.Sort((a, b) => ((int)tag.GetValue(a)).CompareTo((int)tag.GetValue(b)));
            return cases.ToArray();
        }
    }
}
