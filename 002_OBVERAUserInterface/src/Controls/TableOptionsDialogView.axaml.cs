using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.Diagnostics.CodeAnalysis;

namespace OBVERA.UserInterface.Controls;

public class TableOptionsDialogView : UserControl {

    public TableOptionsDialogView() {
        InitializeComponent();
    }

    [ExcludeFromCodeCoverage]
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.2.1.0")]
    public void InitializeComponent(bool loadXaml = true) {
        if (loadXaml) {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
