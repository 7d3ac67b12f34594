/*
 * Defines FileBytesInfo, an F# record that pairs a file path and byte size with an optional 64-bit
 * hash, and gives it structural equality, ordering and hashing over those three fields. Ordering
 * compares path (ordinal), then size, then hash, and returns at the first field that differs.
 * Equality checks the same fields in the same order. The hash code mixes hash, size and path. Only
 * hash has a setter, and it feeds every comparison, so setting it changes how an existing record
 * compares and hashes.
 */
using System;
using System.Collections;
using System.Diagnostics;
using Microsoft.FSharp.Core;

namespace Da
{
  public static partial class ExternalsProject
  {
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
        // The "%+A" format prints the record structurally, with its field names and values.
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<FileBytesInfo, string>>(new PrintfFormat<FSharpFunc<FileBytesInfo, string>, Unit, string, string, FileBytesInfo>("%+A")).Invoke(this);
      }
      public int CompareTo(FileBytesInfo obj)
      {
        // In an instance call this is never null, so this branch always runs; the null-this path
        // mirrors the static null ordering, in which null sorts before any record.
        if (this != null)
        {
          if (obj != null)
          {
            // Ordinal comparison uses UTF-16 code values with no culture rules, so "B" sorts
            // before "a".
            int pathOrder = string.CompareOrdinal(_path, obj._path);
            if (pathOrder < 0)
            {
              return pathOrder;
            }
            if (pathOrder > 0)
            {
              return pathOrder;
            }
            long thisSize = _size;
            long otherSize = obj._size;
            // Yields the sign of the size difference without subtracting, so two extreme long
            // values cannot overflow; sizes 5 and 9 give 0 - 1 = -1.
            int sizeOrder = (thisSize > otherSize ? 1 : 0) - (thisSize < otherSize ? 1 : 0);
            if (sizeOrder < 0)
            {
              return sizeOrder;
            }
            if (sizeOrder > 0)
            {
              return sizeOrder;
            }
            IComparer comparer = LanguagePrimitives.GenericComparer;
            FSharpValueOption<ulong> thisHash = _hash;
            FSharpValueOption<ulong> otherHash = obj._hash;
            // Hash decides the order only when both path and size tie.
            return thisHash.CompareTo(otherHash, comparer);
          }
          // A non-null record sorts after a null one.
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
        // Throws InvalidCastException when obj is not a FileBytesInfo; a null obj casts to null
        // and returns 1.
        return CompareTo((FileBytesInfo)obj);
      }
      /// <summary>
      /// Same order as the typed overload, except that the hash is compared with the caller's
      /// comparer instead of GenericComparer.
      /// </summary>
      public int CompareTo(object obj, IComparer comp)
      {
        FileBytesInfo other = (FileBytesInfo)obj;
        if (this != null)
        {
          if (other != null)
          {
            int pathOrder = string.CompareOrdinal(_path, other._path);
            if (pathOrder < 0)
            {
              return pathOrder;
            }
            if (pathOrder > 0)
            {
              return pathOrder;
            }
            long thisSize = _size;
            long otherSize = other._size;
            int sizeOrder = (thisSize > otherSize ? 1 : 0) - (thisSize < otherSize ? 1 : 0);
            if (sizeOrder < 0)
            {
              return sizeOrder;
            }
            if (sizeOrder > 0)
            {
              return sizeOrder;
            }
            FSharpValueOption<ulong> thisHash = _hash;
            FSharpValueOption<ulong> otherHash = other._hash;
            return thisHash.CompareTo(otherHash, comp);
          }
          return 1;
        }
        if (other != null)
        {
          return -1;
        }
        return 0;
      }
      public int GetHashCode(IEqualityComparer comp)
      {
        if (this != null)
        {
          int hashCode = 0;
          // Each field is folded in as constant + fieldHash + (acc << 6) + (acc >> 2), in the
          // order hash, size, path, so the fields affect the result in different ways.
          int hashConstant = -1640531527;
          FSharpValueOption<ulong> thisHash = _hash;
          hashCode = hashConstant + (thisHash.GetHashCode(comp) + (hashCode << 6) + (hashCode >> 2));
          int sizeConstant = -1640531527;
          long thisSize = _size;
          // Folds the 64-bit size into 32 bits by XORing its low and high halves. A size of 2^32
          // becomes 0 ^ 1 = 1.
          hashCode = sizeConstant + (((int)thisSize ^ (int)(thisSize >> 32)) + (hashCode << 6) + (hashCode >> 2));
          int pathConstant = -1640531527;
          string thisPath = _path;
          int pathHashCode;
          if (thisPath == null)
          {
            pathHashCode = 0;
          }
          else
          {
            // On .NET Core, string hash codes differ between process runs, so this result is only
            // stable within one process.
            pathHashCode = thisPath.GetHashCode();
          }
          hashCode = pathConstant + (pathHashCode + (hashCode << 6) + (hashCode >> 2));
          return hashCode;
        }
        return 0;
      }
      public sealed override int GetHashCode()
      {
        // Uses the same generic equality comparer that Equals relies on, which keeps equal records
        // on equal hash codes.
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }
      public bool Equals(FileBytesInfo obj, IEqualityComparer comp)
      {
        if (this != null)
        {
          if (obj != null)
          {
            // string.Equals is ordinal and case-sensitive, which matches the ordinal ordering in
            // CompareTo.
            if (string.Equals(_path, obj._path))
            {
              if (_size == obj._size)
              {
                FSharpValueOption<ulong> thisHash = _hash;
                FSharpValueOption<ulong> otherHash = obj._hash;
                // Passes the caller's comparer down to the hash. Two ValueNone values are equal,
                // and two ValueSome values are equal when their numbers match.
                return thisHash.Equals(otherHash, comp);
              }
              return false;
            }
            return false;
          }
          return false;
        }
        // Two nulls count as equal.
        return !(obj != null);
      }
      public bool Equals(object obj, IEqualityComparer comp)
      {
        // A null obj or one of another type gives false rather than throwing.
        FileBytesInfo other = obj as FileBytesInfo;
        if (other != null)
        {
          return Equals(other, comp);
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
                // Compares the optional hashes structurally, so it agrees with the comparer-based
                // overload for ulong values.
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
        // Unlike CompareTo(object), a mismatched type returns false and does not throw.
        FileBytesInfo other = obj as FileBytesInfo;
        if (other != null)
        {
          return Equals(other);
        }
        return false;
      }
    }
  }
}
