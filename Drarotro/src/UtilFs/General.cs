/*
 * Small helpers shaped like F# library functions: the minimum of ten ints, a dictionary lookup
 * that returns a value option, and option fallbacks that take the fallback value as their first
 * argument.
 */
using System.Collections.Generic;
using Microsoft.FSharp.Core;

namespace UtilFs
{
    public static class General
    {
        public static int min10(int a, int b, int c, int d, int e, int f, int g, int h, int i, int j)
        {
            // Reduces in pairs: (a,b) with (c,d), then (e,f)+(g,h) with (i,j); the grouping does
            // not change the result, which is the smallest of all ten.
            return System.Math.Min(System.Math.Min(System.Math.Min(System.Math.Min(a, b), System.Math.Min(c, d)), System.Math.Min(System.Math.Min(e, f), System.Math.Min(g, h))), System.Math.Min(i, j));
        }

        public static FSharpValueOption<V> tryFindValue<K, V>(Dictionary<K, V> dict, K key)
        {
            // A missing key gives ValueNone instead of throwing.
            return dict.TryGetValue(key, out V value) ? FSharpValueOption<V>.NewValueSome(value) : FSharpValueOption<V>.None;
        }
    }

    public static class Option
    {
        /// <summary>FSharp.Core's argument order: option if it is Some, else ifNone.</summary>
        public static FSharpOption<T> orElse<T>(FSharpOption<T> ifNone, FSharpOption<T> option)
        {
            return OptionModule.OrElse(ifNone, option);
        }
    }

    public static class ValueOption
    {
        public static T getOrElse<T>(T defaultValue, FSharpValueOption<T> voption)
        {
            return Microsoft.FSharp.Core.ValueOption.DefaultValue(defaultValue, voption);
        }
    }
}
