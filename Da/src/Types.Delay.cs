using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using UtilFs.Collections;

/// <summary>The types of the delay calculation: the virtual network and cancellable runs.</summary>
public static partial class Types
{
    /// <summary>
    /// One activity of the virtual network: kindAndSource is its kind in bits 24 and up (0 an activity, 1 the
    /// lag of a relationship, 2 the constraint of an activity, 3 its external early start, 4 its
    /// resume date) and the index of its source (activity or relationship) in the low 24 bits.
    /// </summary>
    [Serializable]
    public readonly struct VirtualActivity : IEquatable<VirtualActivity>
    {
        public VirtualActivity(int kindAndSource)
        {
            this.kindAndSource = kindAndSource;
        }

        public int kindAndSource { get; }

        public bool Equals(VirtualActivity other) => kindAndSource == other.kindAndSource;

        public override bool Equals(object obj) => obj is VirtualActivity other && Equals(other);

        public override int GetHashCode() => kindAndSource;
    }

    /// <summary>
    /// One relationship of the virtual network, from predecessor to successor (virtual activity
    /// ids). sourceRelationship is the relationship of the schedule it stands for (both halves of a
    /// relationship with a lag stand for it), or -1 when it links a constraint, external early
    /// start or resume date to its activity. relationshipType is its type: FS and SS bind the
    /// successor's start, FF and SF its finish.
    /// </summary>
    [Serializable]
    public readonly struct VirtualRelationship : IEquatable<VirtualRelationship>
    {
        public VirtualRelationship(int sourceRelationship, int predecessor, int successor, Drarotro.RelationshipType relationshipType)
        {
            this.sourceRelationship = sourceRelationship;
            this.predecessor = predecessor;
            this.successor = successor;
            this.relationshipType = relationshipType;
        }

        public int sourceRelationship { get; }
        public int predecessor { get; }
        public int successor { get; }
        public Drarotro.RelationshipType relationshipType { get; }

        public bool Equals(VirtualRelationship other) => sourceRelationship == other.sourceRelationship && predecessor == other.predecessor && successor == other.successor && relationshipType == other.relationshipType;

        public override bool Equals(object obj) => obj is VirtualRelationship other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(sourceRelationship, predecessor, successor, relationshipType);
    }

    /// <summary>
    /// The network of the arrows analysis: the activities of the schedule first (virtual activity
    /// i is activity i), then one virtual activity for each relationship with a lag, and one for
    /// each constraint, external early start and resume date that any snapshot has, so that one
    /// network serves every snapshot of a dataset. activityCount and relationshipCount are the
    /// numbers of its activities and relationships.
    /// </summary>
    [Serializable]
    public sealed class VirtualNetworkSnapshot : IEquatable<VirtualNetworkSnapshot>
    {
        public VirtualNetworkSnapshot(int activityCount, int relationshipCount, TypedIndexArray<VirtualActivity> activities, TypedIndexArray<VirtualRelationship> relationships)
        {
            this.activityCount = activityCount;
            this.relationshipCount = relationshipCount;
            this.activities = activities;
            this.relationships = relationships;
        }

        public int activityCount { get; }
        public int relationshipCount { get; }
        public TypedIndexArray<VirtualActivity> activities { get; }
        public TypedIndexArray<VirtualRelationship> relationships { get; }

        public bool Equals(VirtualNetworkSnapshot obj, IEqualityComparer comp)
        {
            return obj != null
                && activityCount == obj.activityCount
                && relationshipCount == obj.relationshipCount
                && activities.Equals(obj.activities, comp)
                && relationships.Equals(obj.relationships, comp);
        }

        public bool Equals(VirtualNetworkSnapshot obj)
        {
            return Equals(obj, LanguagePrimitives.GenericEqualityComparer);
        }

        public override bool Equals(object obj)
        {
            return obj is VirtualNetworkSnapshot other && Equals(other);
        }

        public int GetHashCode(IEqualityComparer comp)
        {
            return HashCode.Combine(activityCount, relationshipCount, activities.GetHashCode(comp), relationships.GetHashCode(comp));
        }

        public override int GetHashCode()
        {
            return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }
    }

    /// <summary>The result of a run that can be cancelled: Completed with its value, or Cancelled.</summary>
    [Serializable]
    public abstract class Cancellable<T>
    {
        public static class Tags
        {
            public const int Completed = 0;
            public const int Cancelled = 1;
        }

        private Cancellable()
        {
        }

        public abstract int Tag { get; }

        public bool IsCompleted => Tag == Tags.Completed;
        public bool IsCancelled => Tag == Tags.Cancelled;

        public static Cancellable<T> NewCompleted(T item) => new Completed(item);

        public static Cancellable<T> Cancelled { get; } = new CancelledCase();

        [Serializable]
        public sealed class Completed : Cancellable<T>
        {
            internal Completed(T item)
            {
                this.item = item;
            }

            public T item { get; }

            public override int Tag => Tags.Completed;
        }

        [Serializable]
        private sealed class CancelledCase : Cancellable<T>
        {
            public override int Tag => Tags.Cancelled;
        }
    }

    /// <summary>
    /// The calculation that runs now, if any: a new session cancels the one before it, and
    /// TryCancelCurrentSession cancels the running one.
    /// </summary>
    public sealed class CancellableSession
    {
        private CancellationTokenSource current;

        /// <summary>Cancels the running session, if any, and starts a new one.</summary>
        public CancellationTokenSource StartNewSession()
        {
            var source = new CancellationTokenSource();
            var previous = Interlocked.Exchange(ref current, source);
            previous?.Cancel();
            return source;
        }

        /// <summary>Ends the session when it is still the current one.</summary>
        public void EndSession(CancellationTokenSource source)
        {
            Interlocked.CompareExchange(ref current, null, source);
        }

        /// <summary>Cancels the running session; false when none runs.</summary>
        public bool TryCancelCurrentSession()
        {
            var source = Interlocked.Exchange(ref current, null);
            if (source == null)
            {
                return false;
            }
            source.Cancel();
            return true;
        }
    }

    /// <summary>
    /// Starts a new session of the given one and runs the work in it on a thread-pool thread: Cancelled when the
    /// session is cancelled (the work throws OperationCanceledException on its token), else
    /// Completed with the work's value.
    /// </summary>
    public static FSharpAsync<Cancellable<T>> runCancellable<T>(CancellableSession session, Func<CancellationToken, T> work)
    {
        CancellationTokenSource source = session.StartNewSession();
        return FSharpAsync.AwaitTask(Task.Run(() =>
        {
            try
            {
                return Cancellable<T>.NewCompleted(work(source.Token));
            }
            catch (OperationCanceledException) when (source.IsCancellationRequested)
            {
                return Cancellable<T>.Cancelled;
            }
            finally
            {
                session.EndSession(source);
            }
        }));
    }
}
