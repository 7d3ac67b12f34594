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
    /// One activity of the virtual network: hal is its kind in bits 24 and up (0 an activity, 1 the
    /// lag of a relationship, 2 the constraint of an activity, 3 its external early start, 4 its
    /// resume date) and the index of its source (activity or relationship) in the low 24 bits.
    /// </summary>
    [Serializable]
    public readonly struct VirtualActivity : IEquatable<VirtualActivity>
    {
        public VirtualActivity(int hal)
        {
            this.hal = hal;
        }

        public int hal { get; }

        public bool Equals(VirtualActivity other) => hal == other.hal;

        public override bool Equals(object obj) => obj is VirtualActivity other && Equals(other);

        public override int GetHashCode() => hal;
    }

    /// <summary>
    /// One relationship of the virtual network, from the virtual activity hao to the virtual
    /// activity hap. han is the relationship of the schedule it stands for (both halves of a
    /// relationship with a lag stand for it), or -1 when it links a constraint, external early
    /// start or resume date (hao) to its activity (hap). haq is its type: FS and SS bind the start
    /// of hap, FF and SF its finish.
    /// </summary>
    [Serializable]
    public readonly struct VirtualRelationship : IEquatable<VirtualRelationship>
    {
        public VirtualRelationship(int han, int hao, int hap, Drarotro.RelationshipType haq)
        {
            this.han = han;
            this.hao = hao;
            this.hap = hap;
            this.haq = haq;
        }

        public int han { get; }
        public int hao { get; }
        public int hap { get; }
        public Drarotro.RelationshipType haq { get; }

        public bool Equals(VirtualRelationship other) => han == other.han && hao == other.hao && hap == other.hap && haq == other.haq;

        public override bool Equals(object obj) => obj is VirtualRelationship other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(han, hao, hap, haq);
    }

    /// <summary>
    /// The network of the arrows analysis: the activities of the schedule first (virtual activity
    /// i is activity i), then one virtual activity for each relationship with a lag, and one for
    /// each constraint, external early start and resume date that any snapshot has, so that one
    /// network serves every snapshot of a dataset. har counts the activities (hat), has the
    /// relationships (haw).
    /// </summary>
    [Serializable]
    public sealed class VirtualNetworkSnapshot : IEquatable<VirtualNetworkSnapshot>
    {
        public VirtualNetworkSnapshot(int har, int has, TypedIndexArray<VirtualActivity> hat, TypedIndexArray<VirtualRelationship> haw)
        {
            this.har = har;
            this.has = has;
            this.hat = hat;
            this.haw = haw;
        }

        public int har { get; }
        public int has { get; }
        public TypedIndexArray<VirtualActivity> hat { get; }
        public TypedIndexArray<VirtualRelationship> haw { get; }

        public bool Equals(VirtualNetworkSnapshot obj, IEqualityComparer comp)
        {
            return obj != null
                && har == obj.har
                && has == obj.has
                && hat.Equals(obj.hat, comp)
                && haw.Equals(obj.haw, comp);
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
            return HashCode.Combine(har, has, hat.GetHashCode(comp), haw.GetHashCode(comp));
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
