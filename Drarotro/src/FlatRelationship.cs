/*
 * An immutable value holding a predecessor id, successor id, relationship type and lag, with value
 * equality, ordering and hashing over those four fields. Ordering is lexicographic in the order
 * pred, succ, relType, lag. Equality checks the same four fields, so equal values also compare as
 * zero. The structural overloads ignore their IComparer or IEqualityComparer argument and call the
 * plain CompareTo or Equals.
 */
using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using Microsoft.FSharp.Core;

namespace Drarotro
{
    /// <summary>
    /// A relationship between a predecessor and a successor
    /// </summary>
    [Serializable, Struct]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public readonly struct FlatRelationship :
        IEquatable<FlatRelationship>,
        IStructuralEquatable,
        IComparable<FlatRelationship>,
        IComparable,
        IStructuralComparable
    {
        internal readonly int _pred;
        internal readonly int _succ;
        internal readonly RelationshipType _relType;
        internal readonly int _lag;

        /// <summary>The predecessor task id</summary>
        [CompilationMapping(SourceConstructFlags.Field, 0)]
        public int pred => _pred;

        /// <summary>The successor task id</summary>
        [CompilationMapping(SourceConstructFlags.Field, 1)]
        public int succ => _succ;

        /// <summary>The type of relationship</summary>
        [CompilationMapping(SourceConstructFlags.Field, 2)]
        public RelationshipType relType => _relType;

        /// <summary>The lag the successor should have after the predecessor</summary>
        [CompilationMapping(SourceConstructFlags.Field, 3)]
        public int lag => _lag;

        /// <param name="pred">The predecessor task id</param>
        /// <param name="succ">The successor task id</param>
        /// <param name="relType">The type of relationship</param>
        /// <param name="lag">The lag the successor should have after the predecessor</param>
        [DynamicDependency(
            DynamicallyAccessedMemberTypes.PublicFields
            | DynamicallyAccessedMemberTypes.NonPublicFields
            | DynamicallyAccessedMemberTypes.PublicProperties
            | DynamicallyAccessedMemberTypes.NonPublicProperties,
            typeof(FlatRelationship))]
        public FlatRelationship(int pred, int succ, RelationshipType relType, int lag)
        {
            _pred = pred;
            _succ = succ;
            _relType = relType;
            _lag = lag;
        }

        public override string ToString()
        {
            // The plus flag in F#'s "%+A" structured format also prints non-public members of the
            // record.
            var format = new PrintfFormat<FSharpFunc<FlatRelationship, string>, Unit, string, string, FlatRelationship>("%+A");
            return ExtraTopLevelOperators.PrintFormatToString(format).Invoke(this);
        }

        private static int CompareInts(int left, int right)
        {
            // Returns exactly 1, 0 or -1 from two boolean tests instead of subtracting, which
            // cannot overflow. For example, left 3 and right 7 give 0 - 1 = -1.
            return (left > right ? 1 : 0) - (left < right ? 1 : 0);
        }

        public int CompareTo(FlatRelationship obj)
        {
            // Each later field is compared only when all earlier fields are equal, so pred
            // dominates and lag breaks the final tie.
            int result = CompareInts(_pred, obj._pred);
            if (result != 0)
            {
                return result;
            }

            result = CompareInts(_succ, obj._succ);
            if (result != 0)
            {
                return result;
            }

            result = CompareInts((int)_relType, (int)obj._relType);
            if (result != 0)
            {
                return result;
            }

            return CompareInts(_lag, obj._lag);
        }

        public int CompareTo(object obj)
        {
            // An argument that is not a FlatRelationship throws InvalidCastException at the
            // unboxing cast, and a null argument throws NullReferenceException.
            return CompareTo((FlatRelationship)obj);
        }

        public int CompareTo(object obj, IComparer comp)
        {
            // The comparer is not used, so this result is always the same as the plain field
            // order.
            return CompareTo((FlatRelationship)obj);
        }

        public int GetHashCode(IEqualityComparer comp)
        {
            int hash = 0;
            // Each step mixes one field into the running hash with shifts and an added constant,
            // in reverse order, so pred is mixed in last. In C#'s default unchecked context,
            // overflow wraps. For example, the first step with lag 5 gives -1640531527 + 5 =
            // -1640531522.
            hash = -1640531527 + (_lag + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + ((int)_relType + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (_succ + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (_pred + ((hash << 6) + (hash >> 2)));
            return hash;
        }

        public override int GetHashCode()
        {
            return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }

        public bool Equals(FlatRelationship obj, IEqualityComparer comp)
        {
            return Equals(obj);
        }

        public bool Equals(object obj, IEqualityComparer comp)
        {
            // A null or another type returns false instead of throwing, unlike CompareTo(object).
            if (obj is FlatRelationship other)
            {
                return Equals(other, comp);
            }
            return false;
        }

        public bool Equals(FlatRelationship obj)
        {
            return _pred == obj._pred
                && _succ == obj._succ
                && _relType == obj._relType
                && _lag == obj._lag;
        }

        public override bool Equals(object obj)
        {
            if (obj is FlatRelationship other)
            {
                return Equals(other);
            }
            return false;
        }
    }
}
