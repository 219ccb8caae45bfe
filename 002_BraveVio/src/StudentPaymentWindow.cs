using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BraveVio;

/// <summary>
/// Cash payment of a student: the group or course, its period (round or month), the way the amount
/// is counted, then posting through FinancialWorkflow.PostStudentPayment into the collector's cash
/// box. Several periods can be paid before the window closes; CreatedPayments lists every receipt
/// posted, and the dialog result is true once there is one.
/// </summary>
internal sealed class StudentPaymentWindow : Window
{
    internal List<DataRecord> CreatedPayments { get; } = [];
    internal bool PrintRequested { get; private set; }

    internal StudentPaymentWindow(Window owner, DataStore store, DataRecord student, string sourceLabel, long preferredGroupId = 0)
        : this(owner, store, student, sourceLabel, preferredGroupId, "", "", 0)
    {
    }

    /// <summary>
    /// The full form, used to settle a late payment: the group and period are preselected, the note
    /// starts with the source reference, and a full payment is capped at the outstanding amount.
    /// </summary>
    internal StudentPaymentWindow(Window owner, DataStore store, DataRecord student, string sourceLabel, long preferredGroupId,
        string periodKey, string sourceReference, decimal outstanding)
    {
        Owner = owner; Icon = owner.Icon; Width = 720; Height = 680; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft; Background = Brushes.White;
        Title = "دفع التلميذ: " + WorkspaceUi.Display(student);
        var targets = StudentPaymentService.GetTargets(store, student).ToList();
        var form = new StackPanel { Margin = new Thickness(18) };
        form.Children.Add(WorkspaceUi.Label(Title, 20, FontWeights.SemiBold, WorkspaceUi.BrushOf("#FF087F8C")));
        ComboBox Choice(string label)
        {
            form.Children.Add(WorkspaceUi.Label(label, 13, FontWeights.SemiBold));
            var combo = new ComboBox { Height = 36 };
            form.Children.Add(combo);
            return combo;
        }
        TextBox Input(string label, string text, Panel parent)
        {
            parent.Children.Add(WorkspaceUi.Label(label, 13, FontWeights.SemiBold));
            var box = new TextBox { Height = 34, Text = text, VerticalContentAlignment = VerticalAlignment.Center };
            parent.Children.Add(box);
            return box;
        }
        var targetChoice = Choice("الفوج / الدورة");
        var periodChoice = Choice("الفترة / الجولة");
        var modeChoice = Choice("طريقة احتساب الدفع");
        var sessionBox = new StackPanel();
        var sessions = Input("عدد الحصص (للدفع حسب الحصص)", "1", sessionBox);
        form.Children.Add(sessionBox);
        var dayBox = new StackPanel();
        // The join day starts at the day of the student's registration date, or 1.
        var day = Input("يوم الانضمام (1–31)", DateTime.TryParse(student["registrationDate"], out var registered) ? registered.Day.ToString(CultureInfo.InvariantCulture) : "1", dayBox);
        dayBox.Children.Add(WorkspaceUi.Label("إلى يوم 7: كامل؛ إلى 15: 75%؛ إلى 21: 50%؛ بعده: 25%. يطرح المدفوع سابقاً.", 11, null, WorkspaceUi.BrushOf("#FF65727A")));
        form.Children.Add(dayBox);
        form.Children.Add(WorkspaceUi.Label("تاريخ الدفع", 13, FontWeights.SemiBold));
        var date = new DatePicker { Height = 36, SelectedDate = DateTime.Today };
        form.Children.Add(date);
        var note = Input("ملاحظة", sourceReference, form);
        var print = new CheckBox { Content = "طباعة الوصل بعد الدفع", Margin = new Thickness(0, 10, 0, 4), FontSize = 14 };
        form.Children.Add(print);
        var summary = WorkspaceUi.Label("", 13, null, WorkspaceUi.BrushOf("#FF25323A"));
        form.Children.Add(WorkspaceUi.Card(summary, new Thickness(0, 8, 0, 8), WorkspaceUi.BrushOf("#FFF3F5F6")));
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        form.Children.Add(actions);
        Content = new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        StudentPaymentTarget? Target() => targetChoice.SelectedIndex >= 0 && targetChoice.SelectedIndex < targets.Count ? targets[targetChoice.SelectedIndex] : null;
        StudentPaymentPeriod? Period() => Target() is { } target && periodChoice.SelectedIndex >= 0 && periodChoice.SelectedIndex < target.Periods.Count ? target.Periods[periodChoice.SelectedIndex] : null;
        // The amount for the current choices: 0 for a period that is not payable or an exempt
        // student. A partial amount (by sessions for rotations, by join day for monthly groups) never
        // exceeds what the period still owes; unparsable input falls back to the full due.
        decimal Amount(StudentPaymentTarget target, StudentPaymentPeriod period)
        {
            if (!period.IsPayable || student["exempt"].Equals("نعم", StringComparison.OrdinalIgnoreCase) || student["exempt"].Equals("true", StringComparison.OrdinalIgnoreCase)) return 0;
            if (modeChoice.SelectedIndex == 1 && target.ModuleKey == "rotations" && int.TryParse(sessions.Text, out var count))
                return Math.Min(period.Due, StudentPaymentService.AmountForSessions(period.Tariff, count, Math.Max(1, period.TotalSessions)));
            if (modeChoice.SelectedIndex == 1 && target.ModuleKey == "monthly-groups" && int.TryParse(day.Text, out var joined))
                return Math.Min(period.Due, Math.Max(0, StudentPaymentService.MonthlyTariffByDay(period.Tariff, joined) - period.Paid));
            return outstanding > 0 ? Math.Min(period.Due, outstanding) : period.Due;
        }
        void Preview()
        {
            if (Target() is not { } target || Period() is not { } period)
            {
                summary.Text = targets.Count == 0 ? "التلميذ غير مسجل في أي فوج أو دورة." : "اختر الفترة.";
                return;
            }
            var amount = Amount(target, period);
            summary.Text = $"التعريفة: {period.Tariff:N2} دج\nالمدفوع سابقاً: {period.Paid:N2} دج\nالباقي قبل الدفع: {period.Due:N2} دج\nالمبلغ المحتسب: {amount:N2} دج\nالباقي بعد الدفع: {Math.Max(0, period.Due - amount):N2} دج\nالحصص المنجزة: {period.CompletedSessions}/{period.TotalSessions} • المدفوعة: {period.PaidSessions}";
        }
        void ShowPeriods(string preferredPeriod)
        {
            var target = Target();
            var periods = target?.Periods ?? [];
            periodChoice.ItemsSource = periods.Select(period => $"{period.Label} • {period.State} • {period.Due:N2} دج").ToList();
            // The requested period wins; otherwise the first payable period that is due now, then
            // the first payable one.
            var index = periods.ToList().FindIndex(period => preferredPeriod.Length > 0 && (period.Key.Equals(preferredPeriod, StringComparison.OrdinalIgnoreCase) || period.Month.Equals(preferredPeriod, StringComparison.OrdinalIgnoreCase)));
            if (index < 0) index = periods.ToList().FindIndex(period => period.IsPayable && period.IsDueNow);
            if (index < 0) index = periods.ToList().FindIndex(period => period.IsPayable);
            periodChoice.SelectedIndex = periods.Count == 0 ? -1 : Math.Max(0, index);
            modeChoice.ItemsSource = target?.ModuleKey switch
            {
                "rotations" => new[] { "دفع الباقي كاملاً", "دفع حسب عدد الحصص" },
                "monthly-groups" => new[] { "دفع الشهر المحدد كاملاً", "احتساب شهر الانضمام حسب اليوم" },
                _ => new[] { "دفع الباقي كاملاً" }
            };
            modeChoice.SelectedIndex = 0;
            sessionBox.Visibility = target?.ModuleKey == "rotations" ? Visibility.Visible : Visibility.Collapsed;
            dayBox.Visibility = target?.ModuleKey == "monthly-groups" ? Visibility.Visible : Visibility.Collapsed;
            Preview();
        }
        targetChoice.ItemsSource = targets.Select(target => $"{target.Type} • {target.Name} • المستحق الآن {target.DueNow:N2} دج").ToList();
        targetChoice.SelectionChanged += (_, _) => ShowPeriods("");
        periodChoice.SelectionChanged += (_, _) => Preview();
        modeChoice.SelectionChanged += (_, _) => Preview();
        sessions.TextChanged += (_, _) => Preview();
        day.TextChanged += (_, _) => Preview();
        var preferred = targets.FindIndex(target => target.Group.Id == preferredGroupId);
        targetChoice.SelectedIndex = targets.Count == 0 ? -1 : Math.Max(0, preferred);
        ShowPeriods(periodKey);

        void Warn(string message) => MessageBox.Show(this, message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        actions.Children.Add(WorkspaceUi.ActionButton("✓ حفظ الدفع وترحيله إلى الصندوق", "#FF4D9D78", (_, _) =>
        {
            if (Target() is not { } target || Period() is not { } period) { Warn("اختر الفوج والفترة."); return; }
            var amount = Amount(target, period);
            if (!period.IsPayable || amount <= 0) { Warn("لا يوجد مبلغ صالح للدفع لهذه الفترة."); return; }
            // A full payment of a rotation pays every session still unpaid; other kinds record no
            // sessions.
            var paidSessions = target.ModuleKey == "rotations" ? Math.Max(0, period.TotalSessions - period.PaidSessions) : 0;
            if (target.ModuleKey == "rotations" && modeChoice.SelectedIndex == 1 &&
                (!int.TryParse(sessions.Text, out paidSessions) || paidSessions < 1 || paidSessions > Math.Max(0, period.TotalSessions - period.PaidSessions)))
            { Warn("عدد الحصص يتجاوز الحصص المتبقية أو ليس صحيحاً."); return; }
            var joined = 1;
            if (target.ModuleKey == "monthly-groups" && (!int.TryParse(day.Text, out joined) || joined < 1 || joined > 31))
            { Warn("يوم الانضمام يجب أن يكون بين 1 و31."); return; }
            // The period is read again from the store: the amount was counted from what the user saw,
            // so a balance that has changed since must not be paid from it.
            var current = StudentPaymentService.BuildPeriods(store, student, target.ModuleKey, target.Group, target.Fee).FirstOrDefault(item => item.Key == period.Key);
            if (current is null || !current.IsPayable || current.Due != period.Due || current.Paid != period.Paid) { Warn("تغير رصيد الفترة؛ افتح الدفع من جديد."); return; }
            var payment = StudentPaymentService.CreatePayment(target, period, amount, date.SelectedDate ?? DateTime.Today, note.Text, PermissionRuntime.CurrentDisplayName, paidSessions, joined);
            payment["collectorUser"] = PermissionRuntime.CurrentUser;
            var posted = FinancialWorkflow.PostStudentPayment(store, student, payment, sourceLabel, target.Group);
            CreatedPayments.Add(payment);
            PrintRequested |= print.IsChecked == true;
            // The paid target's periods are rebuilt, so the next payment starts from the new balance.
            var index = targetChoice.SelectedIndex;
            targets[index] = target with { Periods = StudentPaymentService.BuildPeriods(store, student, target.ModuleKey, target.Group, target.Fee) };
            ShowPeriods(period.Key);
            summary.Text = (posted ? $"✓ سُجل الوصل {payment["receipt"]} بمبلغ {amount:N2} دج في الصندوق {payment["cashbox"]}." : $"سُجل الوصل {payment["receipt"]} بحالة: {payment["status"]}") + "\n\n" + summary.Text;
        }, 300));
        var close = WorkspaceUi.ActionButton("إغلاق", "#FF777C82", (_, _) => Close(), 120);
        close.IsCancel = true;
        actions.Children.Add(close);
        // However the window closes, a posted payment makes the result true, so the caller audits
        // and prints what was created.
        Closing += (_, _) => { if (CreatedPayments.Count > 0) DialogResult = true; };
    }
}
