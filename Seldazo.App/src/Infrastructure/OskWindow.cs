/*
 * A modal touch keyboard that edits a TextBox in place. Open moves the caret to the end, shows the
 * keyboard as a dialog owned by the field's window, and then gives focus back to the field. Each
 * key button runs an edit action (Insert, Back or clear) on the target's text and selection, then
 * copies the target's text into a read-only preview. _mode picks the Arabic, English or numeric
 * layout. The switch keys change _mode and call Render, which rebuilds every key row from scratch.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Seldazo.Core.Localization;
using Brushes = System.Windows.Media.Brushes;

namespace Seldazo.App.Infrastructure;

/// <summary>
/// Touch on-screen keyboard (Arabic / English / numeric). Tap a field → this
/// pops up and streams keystrokes into it — works on the touch screen without
/// a physical keyboard.
/// </summary>
public sealed class OskWindow : Window
{
    /// <summary>
    /// Each string is one key and is inserted exactly as written, so a key can insert more than one
    /// character.
    /// </summary>
    private static readonly string[][] Ar =
    {
        new[] { "ض","ص","ث","ق","ف","غ","ع","ه","خ","ح","ج","د" },
        new[] { "ش","س","ي","ب","ل","ا","ت","ن","م","ك","ط" },
        new[] { "ئ","ء","ؤ","ر","لا","ى","ة","و","ز","ظ","ذ","أ","إ" },
    };
    private static readonly string[][] En =
    {
        new[] { "q","w","e","r","t","y","u","i","o","p" },
        new[] { "a","s","d","f","g","h","j","k","l" },
        new[] { "z","x","c","v","b","n","m","@","." },
    };
    /// <summary>
    /// Four rows of three keys; Render adds the backspace to the end of the last row.
    /// </summary>
    private static readonly string[][] Num =
    {
        new[] { "1","2","3" }, new[] { "4","5","6" }, new[] { "7","8","9" },
        new[] { "+","0","-" },
    };

    private static readonly Brush KeyBg = new SolidColorBrush(Color.FromRgb(244, 246, 249));
    private static readonly Brush FnBg = new SolidColorBrush(Color.FromRgb(59, 74, 92));
    private static readonly Brush PanelBg = new SolidColorBrush(Color.FromRgb(29, 39, 51));
    private static readonly Brush DoneBg = new SolidColorBrush(Color.FromRgb(15, 138, 126));

    /// <summary>
    /// The field being edited; every key action writes into its Text, and the preview only mirrors
    /// it.
    /// </summary>
    private readonly TextBox _target;
    private readonly TextBox _preview = new();
    private readonly StackPanel _keys = new();
    /// <summary>
    /// Render's switch treats any value other than "num" or "en" as Arabic.
    /// </summary>
    private string _mode;   // ar | en | num

    public static void Open(TextBox target, bool numeric = false, string? label = null)
    {
        // With the caret at the end, the first tap appends instead of inserting wherever the caret
        // was left.
        target.CaretIndex = target.Text.Length;
        // Shown modally; the OSK centres over the field's window
        // (WindowStartupLocation is set in the constructor).
        var osk = new OskWindow(target, numeric, label);
        // Owner parents the OSK to the field's window.
        osk.Owner = Window.GetWindow(target);
        // ShowDialog blocks until the keyboard closes, so the refocus below runs only after
        // editing ends.
        osk.ShowDialog();
        // Give keyboard focus back to the field with the caret at the end.
        target.Focus();
        target.CaretIndex = target.Text.Length;
    }

    private OskWindow(TextBox target, bool numeric, string? label)
    {
        _target = target;
        // A numeric request wins; otherwise the UI language picks the letter layout.
        _mode = numeric ? "num"
              : L.IsEnglish ? "en"
              : "ar";

        Title = L.T("كيبورد على الشاشة");
        WindowStyle = WindowStyle.ToolWindow;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = PanelBg;
        FlowDirection = FlowDirection.LeftToRight; // the key rows are laid LTR

        // Read-only preview of the field's text.
        _preview.Text = target.Text;
        _preview.IsReadOnly = true;
        _preview.FontSize = 24;
        _preview.FontWeight = FontWeights.Bold;
        _preview.Height = 50;
        _preview.Padding = new Thickness(10, 4, 10, 4);
        _preview.VerticalContentAlignment = VerticalAlignment.Center;
        // Not focusable and read-only, so it can't be typed into; MakeKey's click handler is what
        // updates it.
        _preview.Focusable = false;
        // Show the text the way it reads: Arabic RTL, English and numbers LTR.
        _preview.FlowDirection = numeric ? FlowDirection.LeftToRight
            : (L.IsEnglish ? FlowDirection.LeftToRight : FlowDirection.RightToLeft);

        var info = new TextBlock { Text = label ?? "", Foreground = new SolidColorBrush(Color.FromRgb(159, 179, 200)),
            FontSize = 15, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // Without a label the TextBlock is left out, and the preview, as the DockPanel's last
        // child, fills the whole header.
        if (!string.IsNullOrEmpty(label))
        {
            DockPanel.SetDock(info, Dock.Left);
            header.Children.Add(info);
        }
        header.Children.Add(_preview);

        var root = new StackPanel { Margin = new Thickness(14) };
        root.Children.Add(header);
        root.Children.Add(_keys);
        Content = root;

        Render();

        // ENTER and ESC always close the keyboard.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.Escape or Key.Enter)
            {
                Close();
                e.Handled = true; // don't let the field insert the keystroke
            }
        };
    }

    // ---------- key builders ----------
    private Button MakeKey(string text, Action act, Brush? bg = null, double width = 74, double fontSize = 26)
    {
        // Keys are not focusable, so tapping them doesn't move focus. A key with no background
        // gets the light key colour and black text; any other key gets white text.
        var b = new Button
        {
            Content = text,
            Width = width,
            Height = _mode == "num" ? 72 : 62,
            Margin = new Thickness(4),
            FontSize = fontSize,
            FontWeight = FontWeights.Bold,
            Background = bg ?? KeyBg,
            Foreground = bg is null ? Brushes.Black : Brushes.White,
            BorderThickness = new Thickness(0),
            Focusable = false,
            Cursor = Cursors.Hand,
        };
        // The preview is refreshed after every action, including clear and mode switches.
        b.Click += (_, _) => { act(); _preview.Text = _target.Text; };
        return b;
    }

    private StackPanel Row() => new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };

    private void Render()
    {
        // Called again on every mode switch, so the old rows must be removed before the new layout
        // is built.
        _keys.Children.Clear();

        if (_mode != "num")
        {
            // letters (Ar/En) get a top number row
            var numRow = Row();
            // The foreach variable is fresh on each pass, so each lambda inserts its own digit.
            foreach (var d in "1234567890")
                numRow.Children.Add(MakeKey(d.ToString(), () => Insert(d.ToString()), width: 74, fontSize: 26));
            numRow.Children.Add(MakeKey("⌫", Back, FnBg, width: 110, fontSize: 22));
            _keys.Children.Add(numRow);
        }

        var layout = _mode switch
        {
            "num" => Num,
            "en" => En,
            _ => Ar,
        };
        for (int i = 0; i < layout.Length; i++)
        {
            var r = Row();
            foreach (var ch in layout[i])
                r.Children.Add(MakeKey(ch, () => Insert(ch), width: _mode == "num" ? 110 : 74, fontSize: _mode == "num" ? 30 : 26));
            // the numeric pad carries its backspace at the end of the last row
            if (_mode == "num" && i == layout.Length - 1)
                r.Children.Add(MakeKey("⌫", Back, FnBg, width: 110, fontSize: 24));
            _keys.Children.Add(r);
        }

        // Bottom action row
        var bottom = Row();
        if (_mode != "num")
        {
            // The label names the other language, and a tap toggles between ar and en.
            bottom.Children.Add(MakeKey(_mode == "ar" ? "EN" : "ع", () => { _mode = _mode == "ar" ? "en" : "ar"; Render(); }, FnBg, width: 90, fontSize: 20));
            bottom.Children.Add(MakeKey("123", () => { _mode = "num"; Render(); }, FnBg, width: 90, fontSize: 20));
            bottom.Children.Add(MakeKey(L.T("مسافة"), () => Insert(" "), width: 330, fontSize: 20));
            bottom.Children.Add(MakeKey("،", () => Insert("، "), width: 74));
            bottom.Children.Add(MakeKey("-", () => Insert("-"), width: 74));
        }
        else
        {
            // Leaving the numeric pad returns to the UI language's layout, not to the letter
            // layout used before.
            bottom.Children.Add(MakeKey("ع / EN", () => { _mode = L.IsEnglish ? "en" : "ar"; Render(); }, FnBg, width: 140, fontSize: 20));
        }
        bottom.Children.Add(MakeKey(L.T("مسح"), () => _target.Text = "", FnBg, width: 100, fontSize: 20));
        bottom.Children.Add(MakeKey(L.T("تم ✓"), Close, DoneBg, width: 140, fontSize: 22));
        _keys.Children.Add(bottom);
    }

    // ---------- edit ----------
    private void Insert(string s)
    {
        // The start is clamped to the text length. For example, with "abc" and "b" selected (start
        // 1, length 1), Remove gives "ac", Insert of "x" gives "axc", and the caret ends at 2.
        int pos = System.Math.Min(_target.SelectionStart, _target.Text.Length);
        int len = _target.SelectionLength;
        // The Min keeps the removal count from running past the end of the text.
        string text = _target.Text.Remove(pos, System.Math.Min(len, _target.Text.Length - pos));
        text = text.Insert(pos, s);
        _target.Text = text;
        _target.CaretIndex = pos + s.Length;
    }

    private void Back()
    {
        int pos = System.Math.Min(_target.SelectionStart, _target.Text.Length);
        // A selection is deleted and the caret stays at its start. Otherwise the character before
        // the caret is removed: "abc" with the caret at 3 becomes "ab" with the caret at 2. At
        // position 0 nothing changes.
        if (_target.SelectionLength > 0)
        {
            _target.Text = _target.Text.Remove(pos, _target.SelectionLength);
        }
        else if (pos > 0)
        {
            _target.Text = _target.Text.Remove(pos - 1, 1);
            pos--;
        }
        _target.CaretIndex = pos;
    }
}
