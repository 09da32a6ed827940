namespace VelteTix.Viewer.Tests;

/// <summary>
/// One message-loop thread for every form a test drives, as the Viewer has one. Modal dialogs that a job opens
/// (ShowDialog, message boxes) are handed to <see cref="Answer"/>, which the test sets before the action.
/// </summary>
internal static class UiThread
{
    private static readonly Control marshal;
    private static readonly System.Windows.Forms.Timer dialogTimer;
    private static readonly List<string> seen = new();

    /// <summary>Called for each new modal form; returns true once it has answered it.</summary>
    internal static Func<Form, bool>? Answer;

    /// <summary>Texts of the modal forms (message boxes included) shown since the last Run started.</summary>
    internal static IReadOnlyList<string> Seen { get { lock (seen) return seen.ToArray(); } }

    /// <summary>
    /// Starts one STA thread with a message loop. It returns only once the marshalling control has
    /// a handle, because BeginInvoke needs one.
    /// </summary>
    static UiThread()
    {
        Control? created = null;
        System.Windows.Forms.Timer? timer = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            created = new Control();
            created.CreateControl();
            _ = created.Handle;
            // A job blocked in ShowDialog cannot answer its own dialog, so the loop polls for
            // modal forms every 100 ms.
            timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) => AnswerDialogs();
            timer.Start();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        marshal = created!;
        dialogTimer = timer!;
    }

    private static readonly HashSet<Form> answered = new();

    /// <summary>
    /// Runs on the UI thread from the timer, so `answered` needs no lock.
    /// </summary>
    private static void AnswerDialogs()
    {
        foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
        {
            // A form the answer has not handled yet is recorded again on each tick.
            if (!form.Modal || answered.Contains(form)) continue;
            lock (seen) seen.Add(form.Text + ": " + Said(form) + " " + string.Join(" ", form.Controls.Cast<Control>().Select(c => c.Text)));
            if (Answer?.Invoke(form) == true) answered.Add(form);
        }
        // Drops closed forms so the set does not grow.
        answered.RemoveWhere(f => f.IsDisposed);
    }

    /// <summary>A message box's text (Mono's box draws it itself, so it is no control's Text), else the form's caption.</summary>
    internal static string Said(Form box) => box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(box) as string ?? box.Text;

    /// <summary>Runs work on the UI thread and waits for it (and its awaits) to finish.</summary>
    internal static T Run<T>(Func<Task<T>> work, int seconds = 60)
    {
        lock (seen) seen.Clear();
        var done = new TaskCompletionSource<T>();
        // The work and its awaits continue on the UI thread. Only the calling test thread blocks.
        marshal.BeginInvoke(new Action(async () =>
        {
            try { done.SetResult(await work()); }
            catch (Exception error) { done.SetException(error); }
        }));
        if (!done.Task.Wait(TimeSpan.FromSeconds(seconds))) throw new TimeoutException("The UI work did not finish.");
        // GetResult rethrows the original exception rather than an AggregateException.
        return done.Task.GetAwaiter().GetResult();
    }

    internal static void Run(Func<Task> work, int seconds = 60) => Run(async () => { await work(); return true; }, seconds);

    // Exact one-argument forms, so that an async lambda never binds to Run<T>(Func<T>) with T = Task.
    internal static T Run<T>(Func<Task<T>> work) => Run(work, 60);

    internal static void Run(Func<Task> work) => Run(work, 60);

    internal static T Run<T>(Func<T> work) => Run(() => Task.FromResult(work()), 60);

    /// <summary>Lets the loop run (events, timers, BeginInvoke) until the condition holds.</summary>
    internal static async Task Until(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // Awaiting Delay on the UI thread hands control back to the loop between checks.
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition did not come true.");
            await Task.Delay(50);
        }
    }
}

/// <summary>What the test classes share (imported into every test file).</summary>
internal static class Helpers
{
    /// <summary>
    /// Depth first, with each control before its children.
    /// </summary>
    internal static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>Presses a button by its text; false when there is none (another test's dialog).</summary>
    internal static bool Press(Control parent, string text)
    {
        // "&" marks a mnemonic in button text and is ignored.
        var button = All(parent).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == text);
        button?.PerformClick();
        return button is not null;
    }

    internal static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>The Server stand-in's login as the tests start it.</summary>
    internal static Login Access(string mode, string password = "pw1") => new("ann", password, mode, 1, "zalderen", false, "permit", "key", null, false);
}
