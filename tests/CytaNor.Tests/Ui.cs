using System.Reflection;

namespace CytaNor.Tests;

/// <summary>
/// Runs test bodies on an STA thread with a Windows Forms message loop, reaches the forms'
/// private members as the program's own handlers do, and answers the message boxes they show.
/// </summary>
internal static class Ui
{
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>Texts of the message boxes answered so far, newest last.</summary>
    public static readonly List<string> Dialogs = new();

    /// <summary>Answer given to the next message boxes.</summary>
    public static DialogResult Answer = DialogResult.Yes;

    /// <summary>Called once for each other dialog that opens, to fill it in and close it.</summary>
    public static Action<Form>? OnDialog;

    private static readonly HashSet<Form> Seen = new();

    // One STA thread for every Run: Mono's WindowsFormsSynchronizationContext posts to a control made
    // on the first thread that used it, so awaits in handlers resume only on that thread.
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new();
    private static readonly Thread UiThread = StartUiThread();

    private static Thread StartUiThread()
    {
        var thread = new Thread(() => { foreach (var work in Work.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    public static void Run(Action body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var watcher = new System.Windows.Forms.Timer { Interval = 100 };
            watcher.Tick += (s, e) => AnswerMessageBoxes();
            watcher.Start();
            try { body(); }
            catch (Exception ex) { error = ex; }
            finally
            {
                watcher.Dispose();
                OnDialog = null;
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
                done.Set();
            }
        });
        done.Wait();
        if (error != null) throw new Exception(error.Message, error);
    }

    /// <summary>Pumps messages until the condition holds; false when the time ran out.</summary>
    public static bool Until(Func<bool> condition, double seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    public static void Wait(double seconds) => Until(() => false, seconds);

    public static T Get<T>(object target, string name)
    {
        var type = target.GetType();
        var field = type.GetField(name, Any);
        if (field != null) return (T)field.GetValue(target)!;
        return (T)type.GetProperty(name, Any)!.GetValue(target)!;
    }

    public static void Set(object target, string name, object? value)
        => target.GetType().GetField(name, Any)!.SetValue(target, value);

    public static object? Call(object target, string name, params object?[] args)
    {
        var method = target.GetType().GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length);
        return method.Invoke(target, args);
    }

    private static void AnswerMessageBoxes()
    {
        foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
        {
            if (!form.Visible || !form.Modal || !Seen.Add(form)) continue;
            if (!form.GetType().FullName!.Contains("MessageBoxForm"))
            {
                OnDialog?.Invoke(form);
                continue;
            }
            Dialogs.Add((string)form.GetType().GetField("msgbox_text", Any)!.GetValue(form)!);
            form.DialogResult = Answer;
        }
    }
}
