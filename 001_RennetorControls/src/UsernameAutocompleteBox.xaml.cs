/*
 * Suggests members from ItemsSource whose username contains the trimmed typed text, showing up to
 * 15 ranked matches in a popup list. Typing clears any confirmed SelectedMember and refills
 * _matches. Choosing a row by Enter or by mouse goes through Choose, which writes the username
 * into the box, sets SelectedMember and raises MemberChosen. The _suppressTextChanged flag is
 * shared by Clear, Choose, Box_TextChanged and the SelectedMember callback, so that text written
 * by code does not re-filter. It also stops the control's own clearing of SelectedMember from
 * wiping what the user typed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Rennetor.Shared.Models;

namespace Rennetor.Controls;

/// <summary>
/// A username TextBox with a popup listing members whose username contains what
/// has been typed so far. Keyboard: Down/Up moves through the list, Enter picks
/// the highlighted member and Escape closes the list.
/// </summary>
public partial class UsernameAutocompleteBox : UserControl
{
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable<Member>),
            typeof(UsernameAutocompleteBox), new PropertyMetadata(null));

    /// <summary>The members to suggest from; set by the owner.</summary>
    public IEnumerable<Member>? ItemsSource
    {
        get => (IEnumerable<Member>?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public static readonly DependencyProperty SelectedMemberProperty =
        DependencyProperty.Register(nameof(SelectedMember), typeof(Member),
            typeof(UsernameAutocompleteBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedMemberChanged));

    /// <summary>The confirmed member, or null while the text is unconfirmed.</summary>
    public Member? SelectedMember
    {
        get => (Member?)GetValue(SelectedMemberProperty);
        set => SetValue(SelectedMemberProperty, value);
    }

    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string),
            typeof(UsernameAutocompleteBox),
            new PropertyMetadata("Search username...", OnPlaceholderChanged));

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public static readonly RoutedEvent MemberChosenEvent =
        EventManager.RegisterRoutedEvent(nameof(MemberChosen), RoutingStrategy.Bubble,
            typeof(RoutedEventHandler), typeof(UsernameAutocompleteBox));

    /// <summary>Raised when a member is picked from the suggestion list.</summary>
    public event RoutedEventHandler MemberChosen
    {
        add => AddHandler(MemberChosenEvent, value);
        remove => RemoveHandler(MemberChosenEvent, value);
    }

    /// <summary>
    /// Backs MatchList and is replaced on every unsuppressed text change; the popup is open only
    /// while it has items.
    /// </summary>
    private readonly ObservableCollection<Member> _matches = [];
    private bool _suppressTextChanged;

    public UsernameAutocompleteBox()
    {
        InitializeComponent();
        MatchList.ItemsSource = _matches;
        // A default value raises no change callback, so the initial placeholder text has to be
        // copied here.
        PlaceholderText.Text = Placeholder;
    }

    private static void OnPlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((UsernameAutocompleteBox)d).PlaceholderText.Text = (string?)e.NewValue;
    }

    private static void OnSelectedMemberChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (UsernameAutocompleteBox)d;
        // An outside reset to null empties the box. The control's own clearing in Box_TextChanged
        // sets the flag first, so the typed text survives.
        if (e.NewValue is null && !box._suppressTextChanged)
            box.Clear();
    }

    /// <summary>Empties the text, the suggestions and the selection.</summary>
    public void Clear()
    {
        // The flag keeps this text write from re-filtering or touching SelectedMember in
        // Box_TextChanged.
        _suppressTextChanged = true;
        Box.Text = string.Empty;
        _suppressTextChanged = false;
        _matches.Clear();
        MatchPopup.IsOpen = false;
        PlaceholderText.Visibility = Visibility.Visible;
        // When SelectedMember was set, this assignment makes OnSelectedMemberChanged call Clear
        // once more. In that second call SelectedMember is already null, so the recursion stops.
        if (SelectedMember is not null)
            SelectedMember = null;
    }

    private void Box_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Placeholder visibility is updated before the suppression check, so it follows
        // programmatic text changes too.
        PlaceholderText.Visibility = Box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_suppressTextChanged)
            return;

        // Typed text is unconfirmed, so the earlier selection no longer applies.
        if (SelectedMember is not null)
        {
            _suppressTextChanged = true;
            SelectedMember = null;
            _suppressTextChanged = false;
        }

        _matches.Clear();
        // Whitespace-only input trims to empty, which yields no matches and closes the popup.
        var text = Box.Text.Trim();
        // Rank exact, then prefix, then other substring matches, and cap the
        // list at 15 usernames.
        if (text.Length > 0 && ItemsSource != null)
        {
            foreach (var member in ItemsSource
                         .Where(m => m.Username.Contains(text, StringComparison.OrdinalIgnoreCase))
                         .OrderBy(m => MatchRank(m.Username, text))
                         .ThenBy(m => m.Username, StringComparer.OrdinalIgnoreCase)
                         .Take(15))
            {
                _matches.Add(member);
            }
        }

        // Highlighting the first row lets Enter pick the best-ranked match without any arrow key.
        MatchPopup.IsOpen = _matches.Count > 0;
        if (MatchPopup.IsOpen)
            MatchList.SelectedIndex = 0;
    }

    /// <summary>
    /// For text "ali": "Ali" ranks 0 (exact, case ignored), "alice" ranks 1 (prefix), "khalid"
    /// ranks 2 (inner substring).
    /// </summary>
    private static int MatchRank(string username, string text)
    {
        if (username.Equals(text, StringComparison.OrdinalIgnoreCase))
            return 0;
        return username.StartsWith(text, StringComparison.OrdinalIgnoreCase) ? 1 : 2;
    }

    private void Box_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While the list is closed, every key keeps its normal TextBox behaviour.
        if (!MatchPopup.IsOpen)
            return;

        switch (e.Key)
        {
            case Key.Down:
                // The popup is open only when _matches is non-empty, so Count - 1 is at least 0
                // and Down stops at the last row.
                MatchList.SelectedIndex = Math.Min(MatchList.SelectedIndex + 1, _matches.Count - 1);
                MatchList.ScrollIntoView(MatchList.SelectedItem);
                e.Handled = true;
                break;
            case Key.Up:
                MatchList.SelectedIndex = Math.Max(MatchList.SelectedIndex - 1, 0);
                MatchList.ScrollIntoView(MatchList.SelectedItem);
                e.Handled = true;
                break;
            case Key.Enter:
                // Pick the highlighted row.
                if (MatchList.SelectedItem is Member member)
                    Choose(member);
                e.Handled = true;
                break;
            case Key.Escape:
                MatchPopup.IsOpen = false;
                e.Handled = true;
                break;
        }
    }

    private void MatchItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The member comes from the clicked row's DataContext, so a click works without the
        // keyboard highlight.
        if (sender is ListBoxItem item && item.DataContext is Member member)
            Choose(member);
    }

    private void Box_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        MatchPopup.IsOpen = false;
    }

    private void Choose(Member member)
    {
        // Without the flag, Box_TextChanged would re-filter and reopen the popup for the chosen
        // username.
        _suppressTextChanged = true;
        Box.Text = member.Username;
        _suppressTextChanged = false;
        PlaceholderText.Visibility = Visibility.Collapsed;
        _matches.Clear();
        MatchPopup.IsOpen = false;
        // Set after the text so the suppressed text change cannot clear it, and before the event
        // so handlers can read it.
        SelectedMember = member;
        RaiseEvent(new RoutedEventArgs(MemberChosenEvent, this));
    }
}
