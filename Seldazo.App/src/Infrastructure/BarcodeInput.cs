using System.Windows;
using System.Windows.Controls;

namespace Seldazo.App.Infrastructure;

/// <summary>
/// إدخال الباركود: أي جهاز قراءة موصّل بالـUSB بيكتب الباركود في الخانة النشطة
/// حروف زي الكيبورد و«Enter» في الآخر (وده الشائع جدًا). الخصائص دي بتخلّي المستخدم يقرا
/// في الخانة ويكمّل شغله من نفس المكان:
/// • <b>EnterMovesNext</b> — الـEnter بينقلك للحقل اللي بعده.
/// • <b>CameraTarget</b>   — زر بجانب الخانة بيفتح نافذة مسح الكاميرا ويملا الخانة.
/// • <b>CameraThen</b>     — أمر يشتغل بعد وصول قراءة (زي إنه يضيف الصنف للفاتورة).
/// </summary>
public static class BarcodeInput
{
    public static readonly DependencyProperty EnterMovesNextProperty =
        DependencyProperty.RegisterAttached("EnterMovesNext", typeof(bool), typeof(BarcodeInput),
            new PropertyMetadata(false, OnEnterMovesNext));

    public static bool GetEnterMovesNext(DependencyObject d) => (bool)d.GetValue(EnterMovesNextProperty);
    public static void SetEnterMovesNext(DependencyObject d, bool v) => d.SetValue(EnterMovesNextProperty, v);

    private static void OnEnterMovesNext(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox tb) return;
        // Removing before adding keeps exactly one handler when the value is set repeatedly.
        tb.PreviewKeyDown -= MoveNextOnEnter;
        if ((bool)e.NewValue) tb.PreviewKeyDown += MoveNextOnEnter;
    }

    private static void MoveNextOnEnter(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter || sender is not TextBox tb)
            return;
        // Marking the key handled keeps the scanner's trailing Enter from reaching other handlers,
        // such as a default button.
        e.Handled = true;
        // The binding source gets the text before focus leaves, even for bindings that do not
        // update on every keystroke.
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        tb.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
    }

    // ---------------- الكاميرا ----------------
    public static readonly DependencyProperty CameraTargetProperty =
        DependencyProperty.RegisterAttached("CameraTarget", typeof(TextBox), typeof(BarcodeInput),
            new PropertyMetadata(null, OnCameraTarget));

    public static readonly DependencyProperty CameraThenProperty =
        DependencyProperty.RegisterAttached("CameraThen", typeof(System.Windows.Input.ICommand), typeof(BarcodeInput),
            new PropertyMetadata(null));

    public static TextBox? GetCameraTarget(DependencyObject d) => (TextBox?)d.GetValue(CameraTargetProperty);
    public static void SetCameraTarget(DependencyObject d, TextBox? v) => d.SetValue(CameraTargetProperty, v);
    public static System.Windows.Input.ICommand? GetCameraThen(DependencyObject d) => (System.Windows.Input.ICommand?)d.GetValue(CameraThenProperty);
    public static void SetCameraThen(DependencyObject d, System.Windows.Input.ICommand? v) => d.SetValue(CameraThenProperty, v);

    private static void OnCameraTarget(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not System.Windows.Controls.Primitives.ButtonBase b) return;
        // Here too, removing before adding keeps a single Click handler. A null target detaches
        // it.
        b.Click -= OnCameraClick;
        if (e.NewValue != null) b.Click += OnCameraClick;
    }

    private static void OnCameraClick(object sender, RoutedEventArgs e)
    {
        var b = (System.Windows.Controls.Primitives.ButtonBase)sender;
        var tb = GetCameraTarget(b);
        if (tb == null) return;
        // The scan window is modal, so this blocks until it closes.
        var code = CameraScanWindow.Scan(Window.GetWindow(b));
        if (code == null) return;   // النافذة اتقفلت من غير قراءة
        Fill(tb, code, GetCameraThen(b));
    }

    /// <summary>يملا حقل الباركود بقراءة (كاميرا أو جهاز): يكتب الباركود، يشغّل الأمر
    /// المرفق (إضافة الصنف مثلاً)، وإلا ينتقل للحقل اللي بعده لو الـEnter-تنقل مفعّل.</summary>
    public static void Fill(TextBox tb, string code, System.Windows.Input.ICommand? then)
    {
        tb.Text = code;
        tb.CaretIndex = code.Length;
        // The source is pushed before the command runs, so the command sees the scanned value.
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        if (then != null)
        {
            // A command that cannot execute is skipped silently. Focus still returns to the field
            // so the next scan lands there.
            if (then.CanExecute(null)) then.Execute(null);
            tb.Focus();
        }
        else if (GetEnterMovesNext(tb))
            tb.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
        else tb.Focus();
    }
}
