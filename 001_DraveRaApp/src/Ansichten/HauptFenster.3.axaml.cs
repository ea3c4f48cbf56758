using Avalonia.Controls;

namespace DraveRa.App.Ansichten;

public partial class HauptFenster : Window
{
}
