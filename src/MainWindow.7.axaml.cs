using Avalonia.Controls;

namespace PriveVex;

public partial class MainWindow : Window
{
}
