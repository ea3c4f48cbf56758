/*
 * Base for observable models. Setze stores a field and raises PropertyChanged with the caller's
 * member name, but only when the value differs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DraveRa.App.Modelle;

public abstract class Beobachtbar : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Setze<T>(ref T feld, T wert, [CallerMemberName] string? name = null)
    {
        // An unchanged value returns false and raises no event.
        if (EqualityComparer<T>.Default.Equals(feld, wert)) return false;
        feld = wert;
        Geaendert(name);
        return true;
    }

    protected void Geaendert([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
