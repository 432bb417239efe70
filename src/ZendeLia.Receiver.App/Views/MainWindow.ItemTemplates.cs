using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ZendeLia.Receiver.App.Views {
    public partial class MainWindow : Window {

        /// <summary>
        /// Builds one row for an ActiveTransferItem. The bindings name its properties as strings,
        /// so renaming a property leaves that field empty without any build error.
        /// </summary>
        private static Control BuildActiveTransferItem() {
            var grid = new Grid {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                RowSpacing = 8
            };

            var titlePanel = new StackPanel {
                Spacing = 2
            };

            // Colours are ARGB hex; the leading 0xFF makes them fully opaque.
            var nameText = new TextBlock {
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFF17202Au),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("FileName"));
            // The name is cut with an ellipsis, so the tooltip is the only place the full path
            // shows in this row.
            nameText.Bind(ToolTip.TipProperty, new Binding("FullPath"));
            titlePanel.Children.Add(nameText);

            var statusText = new TextBlock();
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            statusText.Classes.Add("caption");
            titlePanel.Children.Add(statusText);

            grid.Children.Add(titlePanel);

            var percentText = new TextBlock {
                Foreground = new ImmutableSolidColorBrush(0xFF4F5C6Du),
                FontWeight = FontWeight.Bold
            };
            Grid.SetColumn(percentText, 1);
            percentText.Bind(TextBlock.TextProperty, new Binding("ProgressText"));
            grid.Children.Add(percentText);

            // The 0 to 100 range means ProgressPercent is a percentage. A value of 42.5 fills
            // 42.5% of the bar, whereas a 0 to 1 fraction would barely show.
            var progressBar = new ProgressBar {
                Minimum = 0,
                Maximum = 100,
                Height = 7
            };
            Grid.SetRow(progressBar, 1);
            // Spanning both columns puts the bar across the full width, under both the name and
            // the percent text.
            Grid.SetColumnSpan(progressBar, 2);
            progressBar.Bind(ProgressBar.ValueProperty, new Binding("ProgressPercent"));
            grid.Children.Add(progressBar);

            // The bottom margin of 7 spaces the rows apart inside the list.
            return new Border {
                Background = new ImmutableSolidColorBrush(0xFFFFFFFFu),
                BorderBrush = new ImmutableSolidColorBrush(0xFFE2E6EAu),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 7),
                Child = grid
            };
        }

        /// <summary>
        /// Builds one row for a ReceivedFileItem, with name and time on top and size and path
        /// below.
        /// </summary>
        private static Control BuildReceivedFileItem() {
            var grid = new Grid {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                RowSpacing = 4,
                ColumnSpacing = 16
            };

            var nameText = new TextBlock {
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFF27313Du),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("FileName"));
            nameText.Bind(ToolTip.TipProperty, new Binding("FullPath"));
            grid.Children.Add(nameText);

            var timeText = new TextBlock();
            Grid.SetColumn(timeText, 1);
            timeText.Bind(TextBlock.TextProperty, new Binding("ReceivedAtText"));
            timeText.Classes.Add("caption");
            grid.Children.Add(timeText);

            var detailsPanel = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 10
            };
            Grid.SetRow(detailsPanel, 1);

            var sizeText = new TextBlock();
            sizeText.Bind(TextBlock.TextProperty, new Binding("SizeText"));
            sizeText.Classes.Add("caption");
            detailsPanel.Children.Add(sizeText);

            // MaxWidth caps long paths so they trim with an ellipsis instead of widening the row.
            // The tooltip still holds the full path.
            var pathText = new TextBlock {
                MaxWidth = 520,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            pathText.Bind(TextBlock.TextProperty, new Binding("FullPath"));
            pathText.Classes.Add("caption");
            pathText.Bind(ToolTip.TipProperty, new Binding("FullPath"));
            detailsPanel.Children.Add(pathText);

            grid.Children.Add(detailsPanel);

            return new Border {
                Background = new ImmutableSolidColorBrush(0xFFFFFFFFu),
                BorderBrush = new ImmutableSolidColorBrush(0xFFE5E8ECu),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(11),
                Margin = new Thickness(0, 0, 0, 7),
                Child = grid
            };
        }
    }
}
