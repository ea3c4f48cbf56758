/*
 * Drives the real main window headlessly through one long scenario. A three-page PDF is opened,
 * then the test checks the title, the thumbnail list, paging by keyboard, Ctrl-click selection,
 * dropping a file before the first thumbnail, the busy state that blocks drop marks, reordering by
 * dragging a thumbnail, and the prompt on closing with unsaved changes. Each step relies on the
 * page order and selection left by the step before it, so the steps cannot be reordered freely.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.VisualTree;
using DraveRa.App;
using DraveRa.App.Ansichten;
using DraveRa.App.Modelle;

namespace DraveRa.Tests.App;

public class FensterTest
{
    [AvaloniaFact]
    public async Task Das_Fenster_zeigt_ein_PDF_und_folgt_Tasten_und_Miniaturen()
    {
        using var u = new Umgebung();
        var fenster = new HauptFenster();
        // This HauptVm gets a DateiDienst bound to this window rather than the fake dialogs, and a
        // data folder inside the temporary folder that disposing the Umgebung deletes.
        var vm = new HauptVm(new DateiDienst(fenster), new Datenordner(Path.Combine(u.Ordner, "fenster")));
        fenster.DataContext = vm;
        fenster.Show();
        await vm.DateienOeffnenAsync([u.Datei("probe.pdf", Kern.Probe.Pdf("A", "B", "C"))], zuletzt: true);
        // Thumbnail images arrive asynchronously, so the test waits until all three pages have one
        // before it looks at their controls.
        await Umgebung.Warten(() => vm.Seiten.All(s => s.Bild is not null));

        Assert.Equal("probe.pdf", fenster.Title);
        var miniaturen = fenster.FindControl<ItemsControl>("Miniaturen")!;
        Assert.Equal(3, miniaturen.ItemCount);

        // Right arrow moves from page 0 to page 1, which is why the back button must now be
        // enabled.
        fenster.KeyPress(Key.Right, RawInputModifiers.None, PhysicalKey.ArrowRight, null);
        Assert.Equal(1, vm.AktuelleSeite);
        Assert.True(fenster.GetVisualDescendants().OfType<Button>().Single(b => b.Command == vm.SeiteZurueck).IsEffectivelyEnabled);

        var dritte = miniaturen.ContainerFromIndex(2)!;
        // The point is the horizontal centre of the third thumbnail, 40 pixels below its top.
        // Clicking there with Control makes page 2 current and leaves pages 1 and 2 selected, so
        // Ctrl-click adds to the page that was already current.
        var mitte = dritte.TranslatePoint(new Point(dritte.Bounds.Width / 2, 40), fenster)!.Value;
        fenster.MouseDown(mitte, MouseButton.Left, RawInputModifiers.Control);
        fenster.MouseUp(mitte, MouseButton.Left, RawInputModifiers.Control);
        Assert.Equal(2, vm.AktuelleSeite);
        Assert.Equal([1, 2], vm.Auswahl());

        // A PDF dropped on the first thumbnail is inserted before it.
        var datei = await fenster.StorageProvider.TryGetFileFromPathAsync(new Uri(u.Datei("x.pdf", Kern.Probe.Pdf("X"))));
        var daten = new DataTransfer();
        daten.Add(DataTransferItem.CreateFile(datei!));
        var erste = miniaturen.ContainerFromIndex(0)!.TranslatePoint(new Point(20, 10), fenster)!.Value;
        // The drag sends DragEnter and DragOver before Drop, all at the same point near the top
        // left of the first container.
        fenster.DragDrop(erste, RawDragEventType.DragEnter, daten, DragDropEffects.Copy);
        fenster.DragDrop(erste, RawDragEventType.DragOver, daten, DragDropEffects.Copy);
        fenster.DragDrop(erste, RawDragEventType.Drop, daten, DragDropEffects.Copy);
        // Both the new page count and Frei are awaited, so the insertion has finished before the
        // page texts are read.
        await Umgebung.Warten(() => vm.Seiten.Count == 4 && vm.Frei);
        Assert.Equal(["X", "A", "B", "C"], Kern.Probe.Texte(vm.Dok!.Daten));
        // The insertion clears the selection, and its count goes from the header.
        Assert.DoesNotContain(fenster.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "2 Seiten gewählt");

        // While a job runs, dragging over the thumbnails sets no insertion mark.
        var beschaeftigt = typeof(HauptVm).GetProperty(nameof(HauptVm.Beschaeftigt))!;
        // Reflection sets the flag directly, so the window behaves as if a job were running
        // without starting one.
        beschaeftigt.SetValue(vm, true);
        fenster.DragDrop(erste, RawDragEventType.DragEnter, daten, DragDropEffects.Copy);
        fenster.DragDrop(erste, RawDragEventType.DragOver, daten, DragDropEffects.Copy);
        Assert.DoesNotContain(vm.Seiten, s => s.Marke);
        // DragLeave ends this drag before the flag is cleared, so no open drag carries over into
        // the reorder step.
        fenster.DragDrop(erste, RawDragEventType.DragLeave, daten, DragDropEffects.Copy);
        beschaeftigt.SetValue(vm, false);

        // Dragging the first thumbnail below the last moves that page to the end.
        var von = miniaturen.ContainerFromIndex(0)!.TranslatePoint(new Point(60, 60), fenster)!.Value;
        var letzte = miniaturen.ContainerFromIndex(3)!;
        var nach = letzte.TranslatePoint(new Point(60, letzte.Bounds.Height - 5), fenster)!.Value;
        fenster.MouseDown(von, MouseButton.Left);
        fenster.MouseMove(new Point(von.X, von.Y + 20));
        fenster.MouseMove(nach);
        fenster.MouseUp(nach, MouseButton.Left);
        // The first page reading "A" shows that X has left the front, and Frei shows that the move
        // has completed.
        await Umgebung.Warten(() => vm.Frei && Kern.Probe.Texte(vm.Dok!.Daten)[0] == "A");
        Assert.Equal(["A", "B", "C", "X"], Kern.Probe.Texte(vm.Dok!.Daten));

        // Closing with unsaved changes asks first and keeps the window.
        vm.Dok!.MarkiereGeaendert();
        fenster.Close();
        await Umgebung.Warten(() => vm.Frage is not null);
        Assert.True(fenster.IsVisible);
        // The answer at index 1 lets the close go through, after which the window is hidden.
        vm.Frage!.Antworten[1].Befehl.Execute(null);
        await Umgebung.Warten(() => !fenster.IsVisible);
        // This view model was built here rather than by the Umgebung, so it is disposed by hand.
        vm.Dispose();
    }
}
