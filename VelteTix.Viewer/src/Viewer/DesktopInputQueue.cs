using System.Runtime.CompilerServices;

namespace VelteTix.Viewer;

// Input events can arrive in large bursts. A mouse move carries only
// the latest actionable pointer position, so successive moves are coalesced.
// Other events remain distinct; a non-move event beyond the capacity signals
// an overload and faults the queue, discarding what was pending.
internal sealed class DesktopInputQueue {
    // Maximum number of UTF-16 code units in a text event.
    private const int MaxTextLength = 64;

    private readonly int capacity;
    private readonly LinkedList<InputEvent> pending = new();
    private readonly object sync = new();
    private TaskCompletionSource changed = NewSignal();
    private bool completed, faulted;
    // When a text event's last unit is a high surrogate, it is held here
    // until it is paired with the next text event. A non-text event arriving
    // while one is held faults the queue.
    private char? highSurrogate;

    public DesktopInputQueue(int capacity = 256) {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        this.capacity = capacity;
    }

    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private void Wake() {
        var old = changed;
        changed = NewSignal();
        old.TrySetResult();
    }

    private bool Fail() {
        faulted = completed = true;
        pending.Clear();
        highSurrogate = null;
        Wake();
        return false;
    }

    public int Count { get { lock (sync) return pending.Count; } }

    // True once the queue has failed irrecoverably (overload, or a text event
    // split mid-surrogate). This state is permanent.
    public bool IsFaulted { get { lock (sync) return faulted; } }

    public bool TryWrite(InputEvent input) {
        ArgumentNullException.ThrowIfNull(input);
        lock (sync) {
            if (completed) return false;
            if (input.Kind == "text") return WriteText(input.Text ?? "");
            // Non-text event while a surrogate half is held: text must be one
            // contiguous event, so the pair is irrecoverably split here.
            if (highSurrogate is not null) return Fail();
            if (input.Kind == "move") {
                // Only move events coalesce, and only with the immediately
                // preceding move: button and wheel events are never dropped
                // regardless of how close together they arrive.
                if (pending.Last?.Value.Kind == "move") { pending.Last.Value = input; return true; }
            }
            // At capacity a move is rejected without faulting the queue.
            if (pending.Count == capacity) return input.Kind != "move" && Fail();
            pending.AddLast(input);
            Wake();
            return true;
        }
    }

    // Caller holds sync. Split oversized text into <=MaxTextLength-unit chunks
    // along UTF-16 boundaries, never inside a surrogate pair. Validation is
    // all-or-nothing: on any malformed surrogate the queue faults before
    // anything is queued.
    private bool WriteText(string text) {
        if (text.Length == 0) return true;
        if (text.Length > MaxTextLength) return Fail();
        // A held high surrogate from the previous text event pairs with this
        // event's first unit.
        var combined = highSurrogate is {} h ? h + text : text;
        var end = combined.Length;
        char? held = null;
        for (var i = 0; i < combined.Length; i++) {
            var ch = combined[i];
            if (char.IsLowSurrogate(ch)) return Fail();
            if (!char.IsHighSurrogate(ch)) continue;
            // High surrogate as the last unit can't pair within this event;
            // hold it for the next one instead of faulting.
            if (i + 1 == combined.Length) { end--; held = ch; break; }
            if (!char.IsLowSurrogate(combined[i + 1])) return Fail();
            i++;
        }
        var available = combined[..end];
        // Coalesce with a trailing text entry once, then re-chunk the whole
        // joined string.
        var coalesce = pending.Last?.Value.Kind == "text";
        var input = (coalesce ? pending.Last!.Value.Text : "") + available;
        var chunks = new List<string>(((input.Length - 1) / MaxTextLength) + 1);
        for (var start = 0; start < input.Length;) {
            var length = Math.Min(MaxTextLength, input.Length - start);
            if (char.IsHighSurrogate(input[start + length - 1])) length--;
            chunks.Add(input[start..(start + length)]);
            start += length;
        }
        if (pending.Count - (coalesce ? 1 : 0) + chunks.Count > capacity) return Fail();
        if (coalesce) pending.RemoveLast();
        foreach (var chunk in chunks) pending.AddLast(new InputEvent("text", 0, 0, 0, false, chunk));
        highSurrogate = held;
        if (chunks.Count > 0) Wake();
        // A text event that only held a lone surrogate (nothing available
        // yet) was still accepted: it didn't fault.
        return true;
    }

    public async IAsyncEnumerable<InputEvent> ReadAllAsync([EnumeratorCancellation] CancellationToken ct = default) {
        while (true) {
            ct.ThrowIfCancellationRequested();
            InputEvent? input = null;
            Task? wait = null;
            bool done;
            lock (sync) {
                var first = pending.First;
                if (first is not null) { input = first.Value; pending.RemoveFirst(); }
                else if (!completed) wait = changed.Task;
                done = completed && input is null;
            }
            if (done) yield break;
            if (input is not null) { yield return input; continue; }
            await wait!.WaitAsync(ct).ConfigureAwait(false);
        }
    }

    public void Complete() {
        lock (sync) {
            completed = true;
            pending.Clear();
            highSurrogate = null;
            Wake();
        }
    }
}
