/*
 * A window built in code: an empty panel for the caller's controls sits above the shared OK/Cancel
 * row.
 */
using System.Windows;
using System.Windows.Controls;

namespace Acad_Tool
{
    // Attribute layer visibility: the caller fills LayerPanel with check boxes
    public class ATTV : Window
    {
        /// <summary>
        /// The property initializer creates this panel before the constructor body runs, so the
        /// constructor can place it in the layout.
        /// </summary>
        public Panel LayerPanel { get; } = new StackPanel { Margin = new Thickness(10) };

        public ATTV()
        {
            Title = "Attribute Layers";
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            StackPanel root = new StackPanel();
            root.Children.Add(LayerPanel);
            root.Children.Add(DialogButtons.Create(this, () => { }));
            Content = root;
        }
    }
}
