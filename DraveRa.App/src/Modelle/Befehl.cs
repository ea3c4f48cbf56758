/*
 * Wraps sync or async work, with or without a parameter, as one ICommand that awaits it and sends
 * any failure except OutOfMemoryException to the log and a shared handler.
 */
using System.Windows.Input;

namespace DraveRa.App.Modelle;

public sealed class Befehl : ICommand
{
    private readonly Func<object?, Task> _ausfuehren;
    private readonly Func<bool>? _erlaubt;

    /// <summary>
    /// Static, so one handler serves every command; when it is null, errors are only logged.
    /// </summary>
    public static Action<Exception>? UnerwarteterFehler;

    public Befehl(Action ausfuehren, Func<bool>? erlaubt = null)
        : this(_ => { ausfuehren(); return Task.CompletedTask; }, erlaubt) { }

    public Befehl(Func<Task> ausfuehren, Func<bool>? erlaubt = null)
        : this(_ => ausfuehren(), erlaubt) { }

    public Befehl(Action<object?> ausfuehren, Func<bool>? erlaubt = null)
        : this(p => { ausfuehren(p); return Task.CompletedTask; }, erlaubt) { }

    public Befehl(Func<object?, Task> ausfuehren, Func<bool>? erlaubt = null)
    {
        _ausfuehren = ausfuehren;
        _erlaubt = erlaubt;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// Without a predicate the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _erlaubt?.Invoke() ?? true;

    public async void Execute(object? parameter)
    {
        try
        {
            await _ausfuehren(parameter);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Fehlerprotokoll.Schreibe("Knopf", ex);
            UnerwarteterFehler?.Invoke(ex);
        }
    }

    /// <summary>
    /// Call after the predicate's inputs change; nothing else raises CanExecuteChanged.
    /// </summary>
    public void NeuPruefen() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
