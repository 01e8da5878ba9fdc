using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GalveLix;

/// <summary>One quick action: an icon, a label, the tooltip and the handler.</summary>
public sealed record NavAction(int Glyph, string Label, string Tip, System.Action Run, string? Aid = null);

/// <summary>
/// The user panel that folds out of the nav bar: who is signed in, then the
/// quick actions in a two-column grid, then sign out on its own row.
/// </summary>
public static class NavUserPanel
{
    /// <summary>Icon glyph at the given size and colour.</summary>
    private static TextBlock Ic(int cp, double size, Brush color) => new()
    {
        Text = ((char)cp).ToString(),
        FontFamily = Theme.Fa, FontSize = size, Foreground = color,
        Width = 18, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Sign out is added last and takes a full row.
    /// </summary>
    public static Border Build(FrameworkElement avatar, string name, string meta,
                               IReadOnlyList<NavAction> actions, NavAction logout)
    {
        // Three blocks stack top to bottom: the identity header, a one-pixel rule, then the action
        // grid.
        var panel = new StackPanel();

        // Identity first: the picture and the words side by side, the name
        // above and the meta line beneath it.
        var head = new Grid { Margin = new Thickness(4, 2, 4, 8) };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // This overwrites whatever margin the caller gave the avatar element.
        avatar.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetColumn(avatar, 0);
        head.Children.Add(avatar);

        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(new TextBlock
        {
            Text = name, FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = Theme.NAVINK, TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = name,
        });
        words.Children.Add(new TextBlock
        {
            Text = meta, FontSize = 10.5, Foreground = Theme.NAVINK3,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        Grid.SetColumn(words, 1);
        head.Children.Add(words);
        panel.Children.Add(head);

        panel.Children.Add(new Border
        {
            Height = 1, Background = Theme.NAVLINE,
            Margin = new Thickness(2, 0, 2, 4),
        });

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // A copy, so the caller's list is never changed and sign out always has the last index.
        // With no actions, sign out sits alone on row 0.
        var all = new List<NavAction>(actions) { logout };
        int row = 0, col = 0;
        for (int i = 0; i < all.Count; i++)
        {
            bool last = i == all.Count - 1;

            // Sign out claims its own row; an action that would otherwise sit
            // alone on a row spans both columns.
            bool wide = last || (col == 0 && i == all.Count - 2);
            if (last && col == 1) { row++; col = 0; }

            // Rows are added only as placement reaches them, and they are Auto so each one fits
            // its tiles.
            while (grid.RowDefinitions.Count <= row)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var tile = Tile(all[i], last);
            Grid.SetRow(tile, row);
            Grid.SetColumn(tile, col);
            if (wide) Grid.SetColumnSpan(tile, 2);
            grid.Children.Add(tile);

            // A wide tile or one in the right column ends the row. For 3 actions: r0 c0, r0 c1, r1
            // spanning, then sign out on r2.
            if (wide || col == 1) { row++; col = 0; } else col = 1;
        }
        panel.Children.Add(grid);

        // Own glass behind the list, one notch rounder than a tile so the two
        // read as nested rather than two buttons with different radii.
        return new Border
        {
            CornerRadius = new CornerRadius(Theme.R_MD),
            Padding = new Thickness(6, 8, 6, 6),
            Margin = new Thickness(0, 10, 0, 0),
            Background = Brushes.Transparent,
            BorderBrush = Theme.NAVLINE, BorderThickness = new Thickness(1),
            Child = panel,
        };
    }

    private static Border Tile(NavAction a, bool isLogout)
    {
        var ic = Ic(a.Glyph, 12.5, Theme.NAVINK2);
        var lb = new TextBlock
        {
            Text = a.Label, FontSize = 12, Foreground = Theme.NAVINK2,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(5, 0, 0, 0),
        };
        var tile = new Border
        {
            CornerRadius = new CornerRadius(System.Math.Max(4, Theme.R_SM)),
            Padding = new Thickness(6, 7, 6, 7), Margin = new Thickness(2),
            Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = a.Tip,
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { ic, lb } },
            Focusable = true,
        };
        // The extra 4 on top sets sign out apart from the grid above it.
        if (isLogout) tile.Margin = new Thickness(2, 4, 2, 2);

        tile.MouseEnter += (_, _) => { tile.Background = Theme.NAVHOVER; lb.Foreground = Theme.NAVINK; ic.Foreground = Theme.NAVACC; };
        // Leave must restore exactly the colours set at construction, or a tile stays lit after
        // the pointer passes.
        tile.MouseLeave += (_, _) => { tile.Background = Brushes.Transparent; lb.Foreground = Theme.NAVINK2; ic.Foreground = Theme.NAVINK2; };

        // Runs on release, not press. Handled keeps the click from bubbling to ancestors.
        tile.MouseLeftButtonUp += (_, e) => { e.Handled = true; a.Run(); };
        tile.KeyDown += (_, e) =>
        {
            // Focusable tiles let Enter and Space run the same action as a click.
            if (e.Key == Key.Return || e.Key == Key.Space) { e.Handled = true; a.Run(); }
        };
        // The tooltip doubles as the accessible name.
        AutomationProperties.SetName(tile, a.Tip);
        if (a.Aid != null) Ax.Aid(tile, a.Aid);
        return tile;
    }
}
