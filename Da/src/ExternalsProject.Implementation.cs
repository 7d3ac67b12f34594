using System;
using System.Collections;
using System.Diagnostics;
using Microsoft.FSharp.Core;

namespace Da
{
  public static partial class ExternalsProject
  {
    /// <summary>
    /// Record of a file's path, size and optional content hash; equality, ordering and hashing all
    /// use these three fields, so a hash added later changes all three results.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class FileBytesInfo : IEquatable<FileBytesInfo>, IStructuralEquatable, IComparable<FileBytesInfo>, IComparable, IStructuralComparable
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal string _path;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal long _size;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpValueOption<ulong> _hash;
      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public string path
      {
        [DebuggerNonUserCode]
        get
        {
          return _path;
        }
      }
      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public long size
      {
        [DebuggerNonUserCode]
        get
        {
          return _size;
        }
      }
      [CompilationMapping(SourceConstructFlags.Field, 2)]
      public FSharpValueOption<ulong> hash
      {
        [DebuggerNonUserCode]
        get
        {
          return _hash;
        }
        [DebuggerNonUserCode]
        set
        {
          _hash = value;
        }
      }
      [System.Diagnostics.CodeAnalysis.DynamicDependency(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(FileBytesInfo))]
      public FileBytesInfo(string path, long size, FSharpValueOption<ulong> hash)
      {
        _path = path;
        _size = size;
        _hash = hash;
      }
      public override string ToString()
      {
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<FileBytesInfo, string>>(new PrintfFormat<FSharpFunc<FileBytesInfo, string>, Unit, string, string, FileBytesInfo>("%+A")).Invoke(this);
      }
      public int CompareTo(FileBytesInfo obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            int a;
            IComparer b = LanguagePrimitives.GenericComparer;
            // Ordinal comparison keeps ordering culture-independent and consistent with the
            // ordinal string.Equals used for equality; only the sign of the result matters to
            // callers.
            a = string.CompareOrdinal(_path, obj._path);
            if (a < 0)
            {
              return a;
            }
            if (a > 0)
            {
              return a;
            }
            b = LanguagePrimitives.GenericComparer;
            int c;
            long d = _size;
            long e = obj._size;
            // Yields -1, 0 or 1 without subtracting, so sizes at opposite ends of the long range
            // cannot overflow the result.
            c = (d > e ? 1 : 0) - (d < e ? 1 : 0);
            if (c < 0)
            {
              return c;
            }
            if (c > 0)
            {
              return c;
            }
            b = LanguagePrimitives.GenericComparer;
            FSharpValueOption<ulong> f = _hash;
            FSharpValueOption<ulong> g = obj._hash;
            // Reached only when path and size tie, so the hash breaks ties last; how an absent
            // hash orders against a present one is left to FSharpValueOption's comparison.
            return f.CompareTo(g, b);
          }
          return 1;
        }
        if (obj != null)
        {
          return -1;
        }
        return 0;
      }
      public int CompareTo(object obj)
      {
        // A non-FileBytesInfo argument throws InvalidCastException here; a null argument gives 1.
        return CompareTo((FileBytesInfo)obj);
      }
      public int CompareTo(object obj, IComparer comp)
      {
        FileBytesInfo a = (FileBytesInfo)obj;
        if (this != null)
        {
          if ((FileBytesInfo)obj != null)
          {
            int b = string.CompareOrdinal(_path, a._path);
            if (b < 0)
            {
              return b;
            }
            if (b > 0)
            {
              return b;
            }
            int c;
            long d = _size;
            long e = a._size;
            c = (d > e ? 1 : 0) - (d < e ? 1 : 0);
            if (c < 0)
            {
              return c;
            }
            if (c > 0)
            {
              return c;
            }
            FSharpValueOption<ulong> f = _hash;
            FSharpValueOption<ulong> g = a._hash;
            return f.CompareTo(g, comp);
          }
          return 1;
        }
        if ((FileBytesInfo)obj != null)
        {
          return -1;
        }
        return 0;
      }
      public int GetHashCode(IEqualityComparer comp)
      {
        if (this != null)
        {
          int a = 0;
          // Each field is folded in with a fixed constant plus shifted copies of the running
          // value, in the order hash, size, path; the order is part of the result, so changing it
          // changes every hash code.
          int e = -1640531527;
          FSharpValueOption<ulong> b = _hash;
          a = e + (b.GetHashCode(comp) + (a << 6) + (a >> 2));
          int f = -1640531527;
          long c = _size;
          // Folds the 64-bit size into 32 bits by XORing its high and low halves, e.g. size
          // 0x1_0000_0001 gives 1 ^ 1 = 0.
          a = f + (((int)c ^ (int)(c >> 32)) + (a << 6) + (a >> 2));
          int g = -1640531527;
          string d = _path;
          int i;
          if (d == null)
          {
            i = 0;
          }
          else
          {
            // String.GetHashCode is randomized per process on .NET 6, so these hash codes must not
            // be persisted or compared across runs.
            i = d.GetHashCode();
          }
          a = g + (i + (a << 6) + (a >> 2));
          return a;
        }
        return 0;
      }
      public sealed override int GetHashCode()
      {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }
      public bool Equals(FileBytesInfo obj, IEqualityComparer comp)
      {
        if (this != null)
        {
          if (obj != null)
          {
            if (string.Equals(_path, obj._path))
            {
              if (_size == obj._size)
              {
                FSharpValueOption<ulong> a = _hash;
                FSharpValueOption<ulong> b = obj._hash;
                return a.Equals(b, comp);
              }
              return false;
            }
            return false;
          }
          return false;
        }
        // Unreachable in practice since this is never null in C#; it mirrors the null-equals-null
        // rule of the comparison methods.
        return !(obj != null);
      }
      public bool Equals(object obj, IEqualityComparer comp)
      {
        FileBytesInfo a = obj as FileBytesInfo;
        // Any other type, or null, compares unequal rather than throwing, unlike
        // CompareTo(object).
        if (a != null)
        {
          return Equals(a, comp);
        }
        return false;
      }
      public bool Equals(FileBytesInfo obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            if (string.Equals(_path, obj._path))
            {
              if (_size == obj._size)
              {
                // Uses the ER equality semantics, matching the comparer-free Equals overload
                // rather than whatever comparer a caller passes to the other overload.
                return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(_hash, obj._hash);
              }
              return false;
            }
            return false;
          }
          return false;
        }
        return !(obj != null);
      }
      public sealed override bool Equals(object obj)
      {
        FileBytesInfo a = obj as FileBytesInfo;
        if (a != null)
        {
          return Equals(a);
        }
        return false;
      }
    }
  }
}
