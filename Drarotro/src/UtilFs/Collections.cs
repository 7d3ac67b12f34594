using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using Drarotro.Scheduling;
using Microsoft.FSharp.Core;

namespace UtilFs.Collections
{
    /// <summary>
    /// An array indexed by one kind of id. Equality and hashing go over the contents, so records
    /// holding these arrays compare by value under F# generic equality.
    /// </summary>
    [Serializable]
    public sealed class TypedIndexArray<T> : IStructuralEquatable
    {
        public readonly T[] rawArrayUnsafe;

        public TypedIndexArray(T[] rawArrayUnsafe)
        {
            this.rawArrayUnsafe = rawArrayUnsafe;
        }

        public bool Equals(object other, IEqualityComparer comp)
        {
            return other is TypedIndexArray<T> array
                && ((IStructuralEquatable)rawArrayUnsafe).Equals(array.rawArrayUnsafe, comp);
        }

        public int GetHashCode(IEqualityComparer comp)
        {
            return ((IStructuralEquatable)rawArrayUnsafe).GetHashCode(comp);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj, LanguagePrimitives.GenericEqualityComparer);
        }

        public override int GetHashCode()
        {
            return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }
    }

    public static class TIArray
    {
        /// <summary>A new array with the same elements (a shallow copy).</summary>
        public static TypedIndexArray<T> copy<T>(TypedIndexArray<T> array)
        {
            return new TypedIndexArray<T>((T[])array.rawArrayUnsafe.Clone());
        }
    }

    public static class Temporary
    {
        /// <summary>
        /// Copies the elements into the destination's own array; throws if it is shorter.
        /// </summary>
        public static void copyTo<T>(TypedIndexArray<T> source, TypedIndexArray<T> destination)
        {
            source.rawArrayUnsafe.AsSpan().CopyTo(destination.rawArrayUnsafe);
        }

        /// <summary>
        /// Activity inputs are mutable, so their values are copied into the destination's own
        /// objects (new ones where it has none); later writes to either side stay on that side.
        /// </summary>
        public static void copyTo(TypedIndexArray<ActivityInputs> source, TypedIndexArray<ActivityInputs> destination)
        {
            ActivityInputs[] src = source.rawArrayUnsafe;
            ActivityInputs[] dst = destination.rawArrayUnsafe;
            if (dst.Length < src.Length)
            {
                throw new ArgumentException("destination is shorter than source");
            }
            for (int i = 0; i < src.Length; i++)
            {
                ActivityInputs from = src[i];
                if (from == null)
                {
                    dst[i] = null;
                }
                else if (dst[i] == null || ReferenceEquals(dst[i], from))
                {
                    dst[i] = new ActivityInputs(from.id, from.calendarId, from.predsOffset_activityType, from.succsOffset, from.exists_activityConstraint, from.remainingDuration, from.actualStartR, from.actualFinishR, from.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt);
                }
                else
                {
                    ActivityInputs to = dst[i];
                    to.id = from.id;
                    to.calendarId = from.calendarId;
                    to.predsOffset_activityType = from.predsOffset_activityType;
                    to.succsOffset = from.succsOffset;
                    to.exists_activityConstraint = from.exists_activityConstraint;
                    to.remainingDuration = from.remainingDuration;
                    to.actualStartR = from.actualStartR;
                    to.actualFinishR = from.actualFinishR;
                    to.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt = from.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt;
                }
            }
        }
    }

    /// <summary>
    /// A growable list whose backing array is rented from the shared array pool; Dispose gives it
    /// back. buf holds count elements in use.
    /// </summary>
    public sealed class PooledResizeArray<T> : IDisposable
    {
        public T[] buf;
        public int count;

        public PooledResizeArray(int initialCapacity = 16)
        {
            buf = ArrayPool<T>.Shared.Rent(initialCapacity);
            count = 0;
        }

        public int Count => count;

        public void Add(T item)
        {
            if (count == buf.Length)
            {
                T[] larger = ArrayPool<T>.Shared.Rent(buf.Length * 2);
                Array.Copy(buf, larger, count);
                ArrayPool<T>.Shared.Return(buf);
                buf = larger;
            }
            buf[count] = item;
            count++;
        }

        void IDisposable.Dispose()
        {
            if (buf != null)
            {
                ArrayPool<T>.Shared.Return(buf);
                buf = null;
                count = 0;
            }
        }
    }

    public static class Seq
    {
        /// <summary>The first chooser result that is ValueSome, or ValueNone.</summary>
        public static FSharpValueOption<U> tryPickv<T, U>(FSharpFunc<T, FSharpValueOption<U>> chooser, IEnumerable<T> source)
        {
            foreach (T item in source)
            {
                FSharpValueOption<U> result = chooser.Invoke(item);
                if (result.IsSome)
                {
                    return result;
                }
            }
            return FSharpValueOption<U>.None;
        }
    }
}
