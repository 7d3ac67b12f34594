using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FSharp.Core;

namespace Da.Cs.Shared
{
    /// <summary>
    /// Runs work a short delay after it is asked for, once per key: work asked for again under the
    /// same key before its delay has passed replaces the waiting work, so a burst of edits ends in
    /// one run with the last of them. Work under different keys runs independently.
    /// </summary>
    public sealed class Debouncer
    {
        private sealed class Entry
        {
            internal Func<CancellationToken, Task<Unit>> work;
            internal bool isStarted;
            internal Task task;
        }

        private readonly TimeSpan delay;
        private readonly object gate = new object();
        private readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>();
        private CancellationTokenSource cancellation = new CancellationTokenSource();

        public Debouncer(TimeSpan delay)
        {
            this.delay = delay;
        }

        /// <summary>
        /// Asks for the work under the key; the task ends when the work that runs for this request
        /// (this or a later one under the key) has run, or was cancelled.
        /// </summary>
        public Task TryExecute(Func<CancellationToken, Task<Unit>> work, int key)
        {
            lock (gate)
            {
                if (entries.TryGetValue(key, out Entry waiting) && !waiting.isStarted)
                {
                    waiting.work = work;
                    return waiting.task;
                }
                var entry = new Entry { work = work };
                CancellationToken token = cancellation.Token;
                Task previous = waiting == null ? Task.CompletedTask : waiting.task;
                entry.task = run(entry, previous, token);
                entries[key] = entry;
                return entry.task;
            }
        }

        private async Task run(Entry entry, Task previous, CancellationToken token)
        {
            try
            {
                await Task.Delay(delay, token).ConfigureAwait(false);
                // Work under one key never runs twice at once.
                await Task.WhenAny(previous).ConfigureAwait(false);
                Func<CancellationToken, Task<Unit>> work;
                lock (gate)
                {
                    entry.isStarted = true;
                    work = entry.work;
                }
                await work(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
        }

        /// <summary>All work asked for so far: ends when each has run or was cancelled, faults when one failed.</summary>
        public Task Processing
        {
            get
            {
                lock (gate)
                {
                    var tasks = new List<Task>();
                    foreach (Entry entry in entries.Values)
                    {
                        tasks.Add(entry.task);
                    }
                    return Task.WhenAll(tasks);
                }
            }
        }

        /// <summary>Cancels the work that waits and tells the work that runs to stop.</summary>
        public void Cancel()
        {
            lock (gate)
            {
                cancellation.Cancel();
                cancellation = new CancellationTokenSource();
                entries.Clear();
            }
        }

        /// <summary>Forgets the work that has ended, with its outcome.</summary>
        public void ClearIdle()
        {
            lock (gate)
            {
                var ended = new List<int>();
                foreach (KeyValuePair<int, Entry> kv in entries)
                {
                    if (kv.Value.task.IsCompleted)
                    {
                        ended.Add(kv.Key);
                    }
                }
                foreach (int key in ended)
                {
                    entries.Remove(key);
                }
            }
        }
    }
}
