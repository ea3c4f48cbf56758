/*
 * Builds, in code, the control tree for one form field, with every binding resolving against the
 * DataContext the field is placed under. It has a header row with a label and a side hint, then
 * four editors, each shown or hidden by its own flag on that context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace DraveRa.App.Ansichten;

public partial class HauptFenster : Window
{
    private static Control BaueFeldVorlage()
    {
        var feld = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 0, 0, 12)
        };

        var kopf = new DockPanel();
        feld.Children.Add(kopf);

        // Added first and docked right so that the label, added last, takes the remaining width,
        // since a DockPanel fills with its last child by default.
        var hinweis = new TextBlock();
        kopf.Children.Add(hinweis);
        DockPanel.SetDock(hinweis, Dock.Right);
        hinweis.Bind(TextBlock.TextProperty, new Binding("SeiteText"));
        hinweis.Classes.Add("klein");
        hinweis.Classes.Add("grau");

        var bezeichnung = new TextBlock();
        kopf.Children.Add(bezeichnung);
        bezeichnung.Bind(TextBlock.TextProperty, new Binding("Beschriftung"));
        bezeichnung.Classes.Add("stark");

        var einzeilig = new TextBox();
        feld.Children.Add(einzeilig);
        einzeilig.Bind(TextBox.TextProperty, new Binding("Wert"));
        einzeilig.Bind(Visual.IsVisibleProperty, new Binding("IstEinzeilig"));
        einzeilig.Bind(TextBox.IsReadOnlyProperty, new Binding("NurLesen"));

        var mehrzeilig = new TextBox();
        feld.Children.Add(mehrzeilig);
        // Binds the same Wert as the single-line box, and the two visibility flags decide which
        // box shows it.
        mehrzeilig.Bind(TextBox.TextProperty, new Binding("Wert"));
        mehrzeilig.Bind(Visual.IsVisibleProperty, new Binding("IstMehrzeilig"));
        mehrzeilig.Bind(TextBox.IsReadOnlyProperty, new Binding("NurLesen"));
        mehrzeilig.AcceptsReturn = true;
        mehrzeilig.TextWrapping = TextWrapping.Wrap;
        mehrzeilig.MinHeight = 72;

        var kontrollkasten = new CheckBox();
        feld.Children.Add(kontrollkasten);
        kontrollkasten.Bind(CheckBox.IsCheckedProperty, new Binding("Angekreuzt"));
        kontrollkasten.Bind(Visual.IsVisibleProperty, new Binding("IstAnkreuzen"));
        // The leading ! negates NurLesen, so this control is disabled when the field is read-only,
        // where the text boxes use IsReadOnly instead.
        kontrollkasten.Bind(InputElement.IsEnabledProperty, new Binding("!NurLesen"));
        kontrollkasten.Content = "angekreuzt";

        var auswahl = new ComboBox();
        feld.Children.Add(auswahl);
        auswahl.Bind(ItemsControl.ItemsSourceProperty, new Binding("Optionen"));
        auswahl.Bind(ComboBox.SelectedItemProperty, new Binding("Gewaehlt"));
        auswahl.Bind(Visual.IsVisibleProperty, new Binding("IstAuswahl"));
        auswahl.Bind(InputElement.IsEnabledProperty, new Binding("!NurLesen"));
        auswahl.PlaceholderText = "bitte wählen";

        return feld;
    }
}
