/*
 * Builds an editor window in code, with one row per attribute: a label showing the key and a text
 * box holding its value. The text boxes are kept by key. The OK action from DialogButtons copies
 * their texts back into the view model's dictionary, and Cancel leaves that dictionary as it was.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Acad_Tool
{
    // Attribute editor: one labelled text box a tag; OK writes the texts back into the model
    public class ATE : Window
    {
        public ATE(ATE_ViewModel viewModel)
        {
            Title = "Attribute Editor";
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            Grid grid = new Grid { Margin = new Thickness(10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });

            Dictionary<string, TextBox> boxes = new Dictionary<string, TextBox>();
            foreach (string key in viewModel.Attributes.Keys)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // The row just added is the last one, so its index is the row count minus one.
                int row = grid.RowDefinitions.Count - 1;

                Label label = new Label { Content = key };
                Grid.SetRow(label, row);
                grid.Children.Add(label);

                TextBox box = new TextBox { Text = viewModel.Attributes[key], Margin = new Thickness(2) };
                Grid.SetRow(box, row);
                Grid.SetColumn(box, 1);
                grid.Children.Add(box);
                boxes.Add(key, box);
            }

            StackPanel root = new StackPanel();
            root.Children.Add(grid);
            root.Children.Add(DialogButtons.Create(this, () =>
            {
                // The loop runs over the local box map, not over Attributes, so writing Attributes
                // values inside it does not disturb the enumeration.
                foreach (KeyValuePair<string, TextBox> pair in boxes)
                {
                    viewModel.Attributes[pair.Key] = pair.Value.Text;
                }
            }));
            Content = root;
        }
    }
}
