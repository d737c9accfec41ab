using Avalonia.Controls;

namespace VectorSlate.App;

public sealed partial class MainView : UserControl {
}
