using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorraTra.Core.Versioning;
using DorraTra.Platform;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls
{
    /// <summary>
    /// Standard "About" dialog shared by the product family. Surfaces the app name, version,
    /// description, links, details and a copyright line in a consistent modal window.
    /// </summary>
    public sealed class FlowAboutDialog : FlowWindow
    {
        // Guards against re-entering the settings navigator while it is opening the about page.
        [ThreadStatic] private static bool _routing;

        /// <summary>
        /// Private, so instances come only from Show. Each optional section is added only when its
        /// input is present, so empty inputs leave no blank gaps.
        /// </summary>
        private FlowAboutDialog(
            string appName,
            string version,
            string description,
            IEnumerable<FlowAboutLink> links,
            ImageSource icon,
            string copyright,
            IEnumerable<FlowAboutDetail> details)
        {
            // A blank name gives the window the generic info title. The header text below uses
            // appName ?? "" instead, so a whitespace name shows as blank text.
            Title = string.IsNullOrWhiteSpace(appName) ? FlowStrings.InfoTitle : appName;
            Width = 420;
            // Width is fixed at 420 and only height follows content. MinHeight 180 keeps a sparse
            // dialog from collapsing.
            SizeToContent = SizeToContent.Height;
            MinHeight = 180;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowMaximizeButton = false;
            ShowMinimizeButton = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var root = new Grid();
            // Row 0 takes all remaining height for the body. Row 1 sizes to the footer so the
            // close button stays at the bottom.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var body = new StackPanel { Margin = new Thickness(24, 22, 24, 20) };

            var header = new StackPanel { Orientation = Orientation.Horizontal };
            if (icon is not null)
            {
                header.Children.Add(new System.Windows.Controls.Image
                {
                    Source = icon,
                    Width = 40,
                    Height = 40,
                    Margin = new Thickness(0, 0, 14, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    SnapsToDevicePixels = true
                });
            }

            var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titleStack.Children.Add(new TextBlock
            {
                Text = appName ?? string.Empty,
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brush("TextPrimaryBrush", System.Windows.Media.Brushes.Black),
                TextWrapping = TextWrapping.Wrap
            });
            // Show replaces only a null version with AppVersion.Display. An empty or whitespace
            // string passes through and is hidden here.
            if (!string.IsNullOrWhiteSpace(version))
            {
                titleStack.Children.Add(new TextBlock
                {
                    Text = version,
                    FontSize = 12,
                    Margin = new Thickness(0, 2, 0, 0),
                    Foreground = Brush("TextSecondaryBrush", System.Windows.Media.Brushes.Gray)
                });
            }
            header.Children.Add(titleStack);

            body.Children.Add(header);

            if (!string.IsNullOrWhiteSpace(description))
            {
                body.Children.Add(new TextBlock
                {
                    Text = description,
                    Margin = new Thickness(0, 14, 0, 0),
                    Foreground = Brush("TextSecondaryBrush", System.Windows.Media.Brushes.DimGray),
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 20
                });
            }

            if (details is not null)
            {
                var detailStack = new StackPanel();
                // Tracks whether any non-null entry was seen. For example, details = [null, null]
                // builds no rows, so no empty bordered box is added.
                bool any = false;
                foreach (var d in details)
                {
                    if (d is null) continue;
                    any = true;

                    var row = new Grid
                    {
                        Margin = new Thickness(0, 0, 0, 4)
                    };
                    // The label column sizes to its text. The value column takes the rest and is
                    // right-aligned and wrapping, so long values break into lines instead of
                    // pushing the label off.
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    var keyText = new TextBlock
                    {
                        Text = d.Label,
                        FontSize = 11,
                        Foreground = Brush("TextDisabledBrush", Brush("TextSecondaryBrush", System.Windows.Media.Brushes.Gray))
                    };

                    var valText = new TextBlock
                    {
                        Text = d.Value,
                        FontSize = 11,
                        Foreground = Brush("TextPrimaryBrush", System.Windows.Media.Brushes.Black),
                        HorizontalAlignment = HorizontalAlignment.Right,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Right,
                        Margin = new Thickness(12, 0, 0, 0)
                    };

                    Grid.SetColumn(keyText, 0);
                    Grid.SetColumn(valText, 1);
                    row.Children.Add(keyText);
                    row.Children.Add(valText);
                    detailStack.Children.Add(row);
                }

                if (any)
                {
                    var detailsBorder = new Border
                    {
                        Background = Brush("SurfaceSubtleBrush", System.Windows.Media.Brushes.Transparent),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(14, 10, 14, 6),
                        Margin = new Thickness(0, 16, 0, 0),
                        Child = detailStack
                    };
                    body.Children.Add(detailsBorder);
                }
            }

            if (links is not null)
            {
                var linksPanel = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
                bool hasLinks = false;
                foreach (var link in links)
                {
                    // Entries without a URL are dropped entirely. A missing label falls back to
                    // showing the URL itself as button text.
                    if (link is null || string.IsNullOrWhiteSpace(link.Url)) continue;
                    hasLinks = true;
                    var linkButton = new FlowButton
                    {
                        Content = string.IsNullOrWhiteSpace(link.Label) ? link.Url : link.Label,
                        Variant = FlowButtonVariant.Ghost,
                        Margin = new Thickness(0, 0, 8, 0),
                        Padding = new Thickness(8, 4, 8, 4)
                    };
                    // The URL is read once while building, so each button opens the value it had
                    // when the dialog was built.
                    var url = link.Url!; // captured for the closure below
                    linkButton.Click += (_, _) => OpenUrl(url);
                    linksPanel.Children.Add(linkButton);
                }
                // The panel's top margin would leave a gap, so it is added only when at least one
                // link survived filtering.
                if (hasLinks) body.Children.Add(linksPanel);
            }

            if (!string.IsNullOrWhiteSpace(copyright))
            {
                body.Children.Add(new TextBlock
                {
                    Text = copyright,
                    Margin = new Thickness(0, 16, 0, 0),
                    FontSize = 11,
                    Foreground = Brush("TextTertiaryBrush", Brush("TextSecondaryBrush", System.Windows.Media.Brushes.Gray)),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            Grid.SetRow(body, 0);
            root.Children.Add(body);

            // Both fallbacks are transparent, so without theme resources the footer shows only its
            // button.
            var footer = new Border
            {
                Background = Brush("SurfaceSubtleBrush", Brushes.Transparent),
                BorderBrush = Brush("BorderSubtleBrush", Brushes.Transparent),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(20, 12, 20, 12)
            };
            var okButton = new FlowButton
            {
                Content = FlowStrings.Close,
                Variant = FlowButtonVariant.Secondary,
                IsDefault = true,
                IsCancel = true,
                HorizontalAlignment = HorizontalAlignment.Right,
                MinWidth = 84
            };
            okButton.Click += (_, _) => Close();
            // Setting the gray hue makes the FlowArea role brushes on this window point at the
            // AreaGray… resources, and they inherit down to all content.
            FlowArea.SetHue(this, FlowAreaHue.Gray);
            footer.Child = okButton;
            Grid.SetRow(footer, 1);
            root.Children.Add(footer);

            Content = root;
            // A tunnelling handler on the window sees Enter and Escape before the focused child
            // does, so these keys close the dialog wherever focus is.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Escape)
                {
                    Close();
                }
            };
        }

        /// <summary>
        /// Reads application-wide resources only. Without a current application, a missing key or a
        /// non-brush value, the fallback is returned.
        /// </summary>
        private static System.Windows.Media.Brush Brush(string key, System.Windows.Media.Brush fallback) =>
            Application.Current?.TryFindResource(key) as System.Windows.Media.Brush ?? fallback;

        private static void OpenUrl(string url)
        {
            // The success result is discarded, so a URL that fails to open gives no feedback.
            Platform.Shell.ShellLauncher.TryOpenUrl(url, out _);
        }

        /// <summary>
        /// Show the About modal. Caller supplies product-level metadata; everything is optional except
        /// the application name. Links and details are rendered only when their collection is non-null.
        /// <paramref name="version"/> defaults to <c>AppVersion.Display</c> when omitted.
        /// </summary>
        public static void Show(
            string appName,
            string? version = null,
            string? description = null,
            IEnumerable<FlowAboutLink>? links = null,
            ImageSource? icon = null,
            string? copyright = null,
            IEnumerable<FlowAboutDetail>? details = null,
            Window? owner = null)
        {
            // An explicit owner wins. Otherwise the helper picks one, which may be null.
            var resolvedOwner = owner ?? FlowDialogHelpers.ResolveOwner();

            // A registered settings navigator shows its own about page instead of this dialog.
            if (!_routing && DorraTra.UI.Services.FlowSettingsNavigator.IsRegistered)
            {
                // The flag is raised before TryOpen so a re-entrant Show from the navigator goes
                // straight to the built-in dialog. The finally clears it even if TryOpen throws.
                _routing = true;
                try
                {
                    // Only a true result suppresses the dialog. A false result falls through and
                    // shows the built-in window.
                    if (DorraTra.UI.Services.FlowSettingsNavigator.TryOpen(resolvedOwner, "about"))
                    {
                        return;
                    }
                }
                finally
                {
                    _routing = false;
                }
            }

            version ??= Core.Versioning.AppVersion.Display;
            // The object initializer runs after the constructor, so this overrides the
            // constructor's CenterOwner. A null owner switches to CenterScreen, because
            // CenterOwner has nothing to centre on.
            var dialog = new FlowAboutDialog(appName, version, description, links, icon, copyright, details)
            {
                Owner = resolvedOwner,
                WindowStartupLocation = resolvedOwner is null
                    ? WindowStartupLocation.CenterScreen
                    : WindowStartupLocation.CenterOwner
            };
            // ShowDialog blocks the caller until the dialog closes. Show returns nothing, since
            // the only action is Close.
            dialog.ShowDialog();
        }
    }
}
