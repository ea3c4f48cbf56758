/*
 * Builds the Avalonia item templates for the window's lists in code rather than markup. Each
 * static field wraps a builder method, so every list item or items panel gets a fresh control
 * tree. The controls bind by name to properties of the item they display, such as Text, VonMir or
 * Befehl, and take colours and icons from resource observables.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace DraveRa.App.Ansichten;

public partial class HauptFenster : Window
{
    /// <summary>Die Vorlagen der Listen im Fenster, aus den Bauteilen unten.</summary>
    public static readonly IDataTemplate ChatVorlage = new FuncDataTemplate<object>((_, _) => ZeilenVorlagen.ChatNachricht());
    /// <summary>
    /// An items-panel template rather than a data template: each call returns a new horizontal
    /// StackPanel for a list of buttons.
    /// </summary>
    public static readonly ITemplate<Panel?> KnopfReihe = new FuncTemplate<Panel?>(() => ZeilenVorlagen.Knopfreihe());
    public static readonly IDataTemplate AntwortVorlage = new FuncDataTemplate<object>((_, _) => ZeilenVorlagen.Aktionsknopf());
    public static readonly IDataTemplate LesezeichenVorlage = new FuncDataTemplate<object>((_, _) => ZeilenVorlagen.Listenzeile());
    public static readonly IDataTemplate FeldVorlage = new FuncDataTemplate<object>((_, _) => BaueFeldVorlage());

    private static class ZeilenVorlagen
    {
        /// <summary>Vorlage fuer eine Chat-Nachricht (Nutzer, Assistent oder Hinweis).</summary>
        public static Control ChatNachricht()
        {
            // All three children share one Panel cell. The item's VonMir, VonClaude and Taetigkeit
            // flags decide which of them is visible.
            var panel = new Panel { Margin = new Thickness(0, 0, 0, 8) };

            // Right alignment plus a 28-unit left margin keeps the user's bubble on the right and
            // stops it from spanning the full width.
            var nutzerBlase = new Border
            {
                Padding = new Thickness(10, 7, 10, 7),
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(28, 0, 0, 0)
            };
            panel.Children.Add(nutzerBlase);
            nutzerBlase.Bind(Visual.IsVisibleProperty, new Binding("VonMir"));
            // The brush is looked up from this control's place in the tree and follows later
            // resource changes, such as a theme switch.
            RessourceBinden(nutzerBlase, Border.BackgroundProperty, "Tinte");
            var nutzerText = new SelectableTextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5
            };
            nutzerBlase.Child = nutzerText;
            nutzerText.Bind(TextBlock.TextProperty, new Binding("Text"));
            RessourceBinden(nutzerText, TextBlock.ForegroundProperty, "Mint");

            var assistentKarte = new Border
            {
                Padding = new Thickness(10, 7, 10, 7),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 16, 0)
            };
            panel.Children.Add(assistentKarte);
            assistentKarte.Bind(Visual.IsVisibleProperty, new Binding("VonClaude"));
            assistentKarte.Classes.Add("karte");
            // Toggles the "warnung" style class while the item's Fehler value is true, so styles
            // can mark failed replies. The "karte" class stays on permanently.
            assistentKarte.BindClass("warnung", new Binding("Fehler"), null!);
            var assistentText = new SelectableTextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5
            };
            assistentKarte.Child = assistentText;
            assistentText.Bind(TextBlock.TextProperty, new Binding("Text"));

            var hinweis = new TextBlock();
            panel.Children.Add(hinweis);
            hinweis.Bind(Visual.IsVisibleProperty, new Binding("Taetigkeit"));
            hinweis.Bind(TextBlock.TextProperty, new Binding("Text"));
            hinweis.Classes.Add("klein");
            hinweis.Classes.Add("grau");

            return panel;
        }

        /// <summary>Waagrechtes Items-Panel fuer Knopfreihen.</summary>
        public static Panel Knopfreihe()
        {
            var stapel = new StackPanel();
            // Uses template priority, so a local value set on the panel later still takes
            // precedence over these defaults.
            stapel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            stapel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
            return stapel;
        }

        /// <summary>Vorlage fuer einen Aktionsknopf.</summary>
        public static Control Aktionsknopf()
        {
            var knopf = new Button();
            knopf.Bind(ContentControl.ContentProperty, new Binding("Text"));
            knopf.Bind(Button.CommandProperty, new Binding("Befehl"));
            knopf.BindClass("haupt", new Binding("Haupt"), null!);
            return knopf;
        }

        /// <summary>Vorlage fuer eine bearbeitbare Listenzeile.</summary>
        public static Control Listenzeile()
        {
            var zeile = new DockPanel();
            // Einzug must yield a Thickness, which lets rows be indented individually.
            zeile.Bind(Layoutable.MarginProperty, new Binding("Einzug"));

            var entfernen = new Button();
            zeile.Children.Add(entfernen);
            // DockPanel places right-docked children in the order they are added. The remove
            // button therefore sits at the far right, the action button sits to its left, and the
            // last child, the text box, fills the remaining space.
            DockPanel.SetDock(entfernen, Dock.Right);
            entfernen.Classes.Add("symbol");
            entfernen.Bind(Button.CommandProperty, new Binding("Loeschen"));
            ToolTip.SetTip(entfernen, "Entfernen");
            var korb = new PathIcon
            {
                Width = 14,
                Height = 14
            };
            entfernen.Content = korb;
            RessourceBinden(korb, PathIcon.DataProperty, "IconKorb");

            // A fixed width keeps the text box edges aligned across rows, whatever the length of
            // SeiteText.
            var aktion = new Button { Width = 56 };
            zeile.Children.Add(aktion);
            DockPanel.SetDock(aktion, Dock.Right);
            aktion.Classes.Add("text");
            aktion.Bind(ContentControl.ContentProperty, new Binding("SeiteText"));
            aktion.Bind(Button.CommandProperty, new Binding("Gehen"));

            var eingabe = new TextBox { Margin = new Thickness(0, 0, 0, 6) };
            zeile.Children.Add(eingabe);
            // The Text property of a TextBox binds two-way by default, so edits are written back
            // to the item's Titel.
            eingabe.Bind(TextBox.TextProperty, new Binding("Titel"));

            return zeile;
        }

        /// <summary>
        /// Binds a property to a resource key, resolved from the target control, so the value
        /// updates whenever that resource changes.
        /// </summary>
        private static void RessourceBinden(Control ziel, AvaloniaProperty eigenschaft, string schluessel)
            => ziel.Bind(eigenschaft, ziel.GetResourceObservable(schluessel));
    }
}
