using System.Windows;
using System.Windows.Controls;

namespace FennoRa;

/// <summary>The end-user licence agreement: its text, shipped beside the program, and a window to read it in.</summary>
internal static class Eula
{
    /// <summary>The agreement's file, relative to the program's folder (the working directory).</summary>
    public static readonly string FileName = Path.Combine("assets", "eula.txt");

    /// <summary>The agreement's text, or a line saying where it should be when the file is missing.</summary>
    public static string Text() =>
        File.Exists(FileName) ? File.ReadAllText(FileName) : "The licence agreement (" + FileName + ") is missing from this installation.";

    /// <summary>Shows the text in a window over the owner to read; Close ends it. No caller asks the reader to accept, so accept changes nothing.</summary>
    public static void Show(Window owner, string text, bool accept)
    {
        Window? dlg = null;
        var body = new TextBox
        {
            Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Ui.Res("Card"), Foreground = Ui.Res("Text"), Padding = new Thickness(12),
        };
        var buttons = Ui.Row(Ui.Btn("Close", () => dlg!.Close(), "Ghost"));
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(buttons, Dock.Bottom);
        dlg = new Window
        {
            Title = "FennoRa licence agreement", Width = 720, Height = 640, Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Ui.Res("Bg"), Content = new DockPanel { Margin = new Thickness(16), Children = { buttons, body } },
        };
        dlg.ShowDialog();
    }
}
