/*
 * Builds the Android screens for a student's payments: listing the student's receipts, paying one
 * period, paying everything that is due at once, cancelling a receipt and moving a receipt to
 * another group. Targets and periods come from StudentPaymentService.GetTargets over Store, and
 * each screen shows balances from that read. Each write then runs inside WfCommitAsync, where the
 * target and period are read again and compared with what the user confirmed; a mismatch throws,
 * and the catch around the commit shows the message as an alert. Postings go through
 * WfPostStudentPayment and FinancialWorkflow, and each write is followed by an Audit entry.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using System.Text.Json;

namespace BraveVio.AndroidClient;

public partial class MainActivity : Activity
{
    /// <summary>
    /// Checks the payment permission first; when it is denied, only the message is shown and
    /// neither the button nor the receipt list is rendered.
    /// </summary>
    private async Task WfStudentPaymentPeriodsAsync(DataRecord student)
    {
        if (!WfPaymentPermission())
        {
            Text("ليست لديك صلاحية الدفع.");
            return;
        }
        // The returned task is discarded, so the click handler returns at once while the
        // total-payment flow builds its own screen.
        ActionButton("دفع إجمالي", () => { _ = WfStudentTotalPaymentAsync(student); });
        Text(Display(student) + "\n" + StudentPayments(student));
    }

    /// <summary>
    /// The student's receipts, newest first, found the way the reception desk finds them: by the
    /// student's Id, or by the name on receipts that carry no Id.
    /// </summary>
    private string StudentPayments(DataRecord student) => string.Join("\n", Store.GetRecords("student-payments")
        .Where(item => item["studentId"] == TabId(student) || item["student"].Equals(Display(student), StringComparison.OrdinalIgnoreCase))
        .OrderByDescending(item => DateTime.TryParse(item["date"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date) ? date.Date : DateTime.MinValue).ThenByDescending(item => item.Id)
        .Select(item => $"{item["date"]} • {item["receipt"]} • {item["group"]} • {TabMoney(FinancialWorkflow.Number(item["amount"]))} • {item["status"]}"));

    /// <summary>
    /// Records one payment of a period the way the desktop payment window does: the receipt is
    /// built by StudentPaymentService and posted with its cash box movement.
    /// </summary>
    private DataRecord WfPostStudentPayment(DataRecord student, StudentPaymentTarget target, StudentPaymentPeriod period, decimal amount, DateTime date, string note, int paidSessions, int joined)
    {
        // CreatePayment records the collector's display name, and collectorUser then adds the
        // login name before posting, so the stored receipt carries both.
        var payment = StudentPaymentService.CreatePayment(target, period, amount, date, note, PermissionRuntime.CurrentDisplayName, paidSessions, joined);
        payment["collectorUser"] = UserName;
        FinancialWorkflow.PostStudentPayment(Store, student, payment, "دفع التلميذ", target.Group);
        return payment;
    }

    /// <summary>
    /// Access is decided per module key and group, so the same group can be allowed under one
    /// module and refused under another.
    /// </summary>
    private bool WfPaymentTargetAllowed(StudentPaymentTarget target) => CanAccessGroup(target.ModuleKey, target.Group);

    /// <summary>
    /// Keeps only targets with at least one payable period; an empty list means nothing is owed,
    /// and callers use that to stop.
    /// </summary>
    private List<StudentPaymentTarget> WfStudentPaymentTargets(DataRecord student)
        => StudentPaymentService.GetTargets(Store, student).Where(t => t.Periods.Any(p => p.IsPayable)).ToList();

    /// <summary>
    /// Pays every payable period of every target in full and issues a separate receipt for each
    /// period, with all of the postings made inside a single commit callback.
    /// </summary>
    private async Task WfStudentTotalPaymentAsync(DataRecord student)
    {
        if (!WfPaymentPermission())
        {
            Alert("ليست لديك صلاحية الدفع.");
            return;
        }
        var targets = WfStudentPaymentTargets(student);
        // Exempt students are stopped here, before the body is cleared, so the previous screen
        // stays in view behind the alert.
        if (targets.Count == 0 || TabYes(student["exempt"])) { Alert("لا يوجد رصيد مستحق لهذا التلميذ."); return; }
        ClearBody("دفع إجمالي");
        // Takes a snapshot of (target, period) pairs; for example, two groups with two and one
        // payable periods give three pairs, which means three receipts.
        var payable = targets.SelectMany(t => t.Periods.Where(p => p.IsPayable).Select(p => (Target: t, Period: p))).ToList();
        // The total is summed from the snapshot and is what the user confirms, so each period is
        // later checked against this same Due value.
        decimal totalDue = payable.Sum(item => item.Period.Due);
        Text(Display(student) + $"\nالمستحق الحالي: {TabMoney(totalDue)} دج\nسيُحسَب كل فوج حسب طبيعته ويصدر لكل فترة وصل مرتبط بفوجها.").TextSize = 20;
        Confirm($"تأكيد دفع {TabMoney(totalDue)} دج على {payable.Count} فترة بوصولات منفصلة؟", async () =>
        {
            // Declared outside the commit so that the receipts posted inside it can be listed as
            // buttons after success.
            var receipts = new List<DataRecord>();
            try
            {
                // When the commit reports false, the flow ends here without showing the success
                // screen.
                if (!await WfCommitAsync(() =>
                {
                    foreach (var item in payable)
                    {
                        // Targets are read again for each pair, after the earlier pairs have been
                        // posted, and matched by group Id and module key. Any missing period,
                        // unpayable period or changed Due throws and ends the whole loop.
                        var current = StudentPaymentService.GetTargets(Store, student)
                            .FirstOrDefault(t => t.Group.Id == item.Target.Group.Id && t.ModuleKey == item.Target.ModuleKey);
                        var period = current?.Periods.FirstOrDefault(p => p.Key == item.Period.Key);
                        if (current is null || period is null || !period.IsPayable || period.Due != item.Period.Due)
                            throw new InvalidOperationException("تغير رصيد إحدى الفترات. راجع الاستحقاق ثم أعد المحاولة.");
                        // Pays the full Due as of today and marks the remaining sessions as paid,
                        // with a floor of zero; for example, 8 total and 3 paid gives 5. The
                        // joined value is fixed at 1.
                        receipts.Add(WfPostStudentPayment(student, current, period, period.Due, DateTime.Today, "دفع إجمالي من تطبيق أندرويد", Math.Max(0, period.TotalSessions - period.PaidSessions), 1));
                    }
                    // The audit amount is the snapshot total, which equals the posted sum because
                    // each Due was checked against it above.
                    Audit("دفع إجمالي", "student-payments", Display(student) + " • " + TabMoney(payable.Sum(item => item.Period.Due)));
                })) return;
            }
            catch (Exception ex) { Alert(ex.Message); return; }
            ClearBody("تم الدفع");
            Text($"تم ترحيل {receipts.Count} وصولات إلى دفتر الدفع والصندوق.");
            foreach (var receipt in receipts)
                ActionButton($"{receipt["receipt"]} • {receipt["group"]} • {TabMoney(FinancialWorkflow.Number(receipt["amount"]))}", () => ShowRecord("student-payments", receipt));
            ActionButton("ملف التلميذ", () => ShowStudentPayment(student));
        });
    }

    /// <summary>
    /// Screen for paying one period of one target, either in full or by sessions or joining day
    /// depending on the module. A live preview recalculates on each change, and the save step
    /// checks the period again inside a commit.
    /// </summary>
    private async Task WfStudentPaymentEntryAsync(DataRecord student, StudentPaymentTarget target)
    {
        ClearBody("دفع التلميذ");
        var periods = target.Periods.ToList();
        Text(Display(student) + "\n" + target.Type);
        if (periods.Count == 0) { Text("لا توجد فترات محسوبة لهذا الفوج."); return; }
        var periodSelect = Choices("الفترة / الجولة", periods.Select(p => p.Label + " • " + p.State).ToList());
        // Preselects the first period that is payable and due now, then the first payable one.
        // With neither, FindIndex gives -1, and Math.Max makes the selection index 0.
        int firstDue = periods.FindIndex(p => p.IsPayable && p.IsDueNow);
        if (firstDue < 0) firstDue = periods.FindIndex(p => p.IsPayable);
        periodSelect.SetSelection(Math.Max(0, firstDue));
        // Position 1 is the alternative mode only for "rotations" and "monthly-groups"; other
        // modules get a single option, so position 1 never occurs for them.
        var mode = Choices("طريقة احتساب الدفع", target.ModuleKey == "rotations" ? new[] { "دفع الباقي كاملاً", "دفع حسب عدد الحصص" }
            : target.ModuleKey == "monthly-groups" ? new[] { "دفع الشهر المحدد كاملاً", "احتساب شهر الانضمام حسب اليوم" } : new[] { "دفع الباقي كاملاً" });
        // Each input sits in its own container so its visibility can be switched as a whole; both
        // containers are always created and hidden for modules that don't use them.
        var sessionBox = new LinearLayout(this) { Orientation = Orientation.Vertical };
        sessionBox.LayoutDirection = LayoutDirection.Rtl;
        Body.AddView(sessionBox);
        var sessions = Input("عدد الحصص (للدفع حسب الحصص)", "1", "number", sessionBox);
        sessionBox.Visibility = target.ModuleKey == "rotations" ? ViewStates.Visible : ViewStates.Gone;
        var dayBox = new LinearLayout(this) { Orientation = Orientation.Vertical };
        dayBox.LayoutDirection = LayoutDirection.Rtl;
        Body.AddView(dayBox);
        // The default joining day is the day of the student's registrationDate parsed with
        // invariant culture, or "1" when that date doesn't parse.
        var day = Input("يوم الانضمام (1–31)", DateTime.TryParse(student["registrationDate"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var registered) ? registered.Day.ToString() : "1", "number", dayBox);
        dayBox.Visibility = target.ModuleKey == "monthly-groups" ? ViewStates.Visible : ViewStates.Gone;
        if (target.ModuleKey == "monthly-groups")
            Text("إلى يوم 7: كامل؛ إلى 15: 75%؛ إلى 21: 50%؛ بعده: 25%. يطرح المدفوع سابقاً.");
        var date = Input("تاريخ الدفع YYYY-MM-DD", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), "date");
        var note = Input("ملاحظة", "", "multiline");
        var summary = Text("");
        // Exempt or unpayable periods give 0. Session and day modes are always capped at Due, and
        // the day mode also subtracts what was already paid, with a floor of zero. Text that is
        // not a whole number falls through to the full Due.
        decimal Amount(StudentPaymentPeriod period)
        {
            if (!period.IsPayable || TabYes(student["exempt"])) return 0;
            if (mode.SelectedItemPosition == 1 && target.ModuleKey == "rotations" && WfWholeNumber(sessions.Text, out int n))
                return Math.Min(period.Due, StudentPaymentService.AmountForSessions(period.Tariff, n, Math.Max(1, period.TotalSessions)));
            if (mode.SelectedItemPosition == 1 && target.ModuleKey == "monthly-groups" && WfWholeNumber(day.Text, out int joinedDay))
                return Math.Min(period.Due, Math.Max(0, StudentPaymentService.MonthlyTariffByDay(period.Tariff, joinedDay) - period.Paid));
            return period.Due;
        }
        void Preview()
        {
            // Returns quietly when no valid period is selected, so the summary keeps its last
            // text.
            if (periodSelect.SelectedItemPosition < 0 || periodSelect.SelectedItemPosition >= periods.Count) return;
            var period = periods[periodSelect.SelectedItemPosition];
            decimal amount = Amount(period);
            summary.Text = $"التعريفة: {TabMoney(period.Tariff)}\nالمدفوع سابقاً: {TabMoney(period.Paid)}\nالباقي قبل الدفع: {TabMoney(period.Due)}\nالمبلغ المحتسب: {TabMoney(amount)}\nالباقي بعد الدفع: {TabMoney(Math.Max(0, period.Due - amount))}\nالحصص المنجزة: {period.CompletedSessions}/{period.TotalSessions} • المدفوعة: {period.PaidSessions}";
        }
        // Each input change recalculates the preview, and the call below fills it once before any
        // change.
        periodSelect.ItemSelected += (_, _) => Preview();
        mode.ItemSelected += (_, _) => Preview();
        sessions.TextChanged += (_, _) => Preview();
        day.TextChanged += (_, _) => Preview();
        Preview();
        ActionButton("حفظ الدفع وترحيله إلى الصندوق", () =>
        {
            if (!WfPaymentPermission()) { Alert("ليست لديك صلاحية الدفع."); return; }
            // WfDate rejects the date without an alert being raised here.
            if (!WfDate(date.Text, out var paidDate)) return;
            if (periodSelect.SelectedItemPosition < 0) { Alert("اختر الفترة."); return; }
            var period = periods[periodSelect.SelectedItemPosition];
            decimal amount = Amount(period);
            if (!period.IsPayable || amount <= 0) { Alert("لا يوجد مبلغ صالح للدفع لهذه الفترة."); return; }
            // Defaults: rotations mark all remaining sessions as paid, other modules mark none,
            // and joined is 1 unless the monthly check below replaces it.
            int paidSessions = target.ModuleKey == "rotations" ? Math.Max(0, period.TotalSessions - period.PaidSessions) : 0;
            int joined = 1;
            if (target.ModuleKey == "rotations" && mode.SelectedItemPosition == 1)
            {
                // In session mode the count must be between 1 and the remaining sessions; for
                // example, 10 total and 4 paid allows 1 to 6.
                if (!WfWholeNumber(sessions.Text, out paidSessions) || paidSessions < 1 || paidSessions > Math.Max(0, period.TotalSessions - period.PaidSessions))
                { Alert("عدد الحصص يتجاوز الحصص المتبقية أو ليس صحيحاً."); return; }
            }
            // The joining day is checked for monthly groups in both modes, so an invalid day
            // blocks even a full-month payment.
            if (target.ModuleKey == "monthly-groups")
            {
                if (!WfWholeNumber(day.Text, out joined) || joined < 1 || joined > 31)
                { Alert("يوم الانضمام يجب أن يكون بين 1 و31."); return; }
            }
            Confirm($"{Display(student)}\n{target.Name}\n{period.Label}\nالمبلغ: {TabMoney(amount)}", async () =>
            {
                try {
                    DataRecord? receipt = null;
                    if (!await WfCommitAsync(() =>
                    {
                        var currentTargets = StudentPaymentService.GetTargets(Store, student);
                        var current = currentTargets.FirstOrDefault(t => t.Group.Id == target.Group.Id && t.ModuleKey == target.ModuleKey);
                        var currentPeriod = current?.Periods.FirstOrDefault(p => p.Key == period.Key);
                        // Unlike the total flow, this check also compares Paid, because the amount
                        // was worked out from Due and Paid before confirmation.
                        if (current is null || currentPeriod is null || !currentPeriod.IsPayable || currentPeriod.Due != period.Due || currentPeriod.Paid != period.Paid)
                            throw new InvalidOperationException("تغير رصيد الفترة؛ افتح الدفع من جديد.");
                        // Posts the amount computed before confirmation against the period read
                        // again, with a null note stored as an empty string.
                        receipt = WfPostStudentPayment(student, current, currentPeriod, amount, paidDate, note.Text ?? "", paidSessions, joined);
                        Audit("دفع تلميذ", "student-payments", Display(student) + " • " + target.Name + " • " + period.Label + " • " + TabMoney(amount));
                    })) return;
                    // The receipt is printed only when the user has the extra permission for
                    // mandatory receipt printing; receipt is set here because the commit
                    // succeeded.
                    if (PermissionRuntime.HasAssignedExtra("mandatory-receipt-print"))
                        PrintRecords("وصل الدفع", RowDefinition("student-payments", [receipt!]), [receipt!]);
                    ShowRecord("student-payments", receipt!);
                } catch (Exception ex) { Alert(ex.Message); }
            });
        });
        ActionButton("إلغاء", () => ShowStudentPayment(student));
    }

    /// <summary>
    /// Cancels a receipt together with its cash movement and group payment, after a reason is
    /// given. Permission comes from the reception cancel action, or from the students module
    /// combined with the delete-receipt extra.
    /// </summary>
    private void WfCancelStudentPayment(DataRecord payment)
    {
        bool Allowed() => WfCanAction("reception", "إلغاء الدفع")
            || (Can(PermissionCatalog.ModuleKey("students")) && Can("extra:delete-receipt-from-payments"));
        ClearBody("إلغاء دفوعات التلاميذ");
        if (!Allowed()) { Text("صلاحية إلغاء الدفع غير متاحة."); return; }
        Text($"التلميذ: {payment["student"]}\nالفوج: {payment["group"]}\nالمبلغ: {payment["amount"]} دج\nسيُلغى الوصل وحركة الصندوق والدفعة التابعة للفوج مع حفظ السجل.");
        var reason = Input("سبب الإلغاء", "", "multiline");
        void ConfirmCancel()
        {
            // An empty or whitespace reason stops the flow before the confirmation dialog opens.
            if (string.IsNullOrWhiteSpace(reason.Text)) { Alert("اكتب سبب إلغاء الوصل."); return; }
            Confirm("تأكيد إلغاء الوصل " + payment["receipt"] + "؟", () => _ = CancelAsync());
        }
        async Task CancelAsync()
        {
            try
            {
                DataRecord? current = null;
                if (!await WfCommitAsync(() =>
                {
                    // Permission is checked again inside the commit because it may have changed
                    // while the screen was open.
                    if (!Allowed()) throw new InvalidOperationException("صلاحية إلغاء الدفع غير متاحة.");
                    // The receipt is read again by Id. A missing receipt, or a status that already
                    // contains the cancelled marker, throws so the same receipt is not cancelled
                    // twice.
                    current = Store.GetRecords("student-payments").FirstOrDefault(p => p.Id == payment.Id) ?? throw new InvalidOperationException("الوصل غير موجود في دفتر مدفوعات التلاميذ.");
                    if (current["status"].Contains("ملغ", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("الوصل ملغى بالفعل.");
                    FinancialWorkflow.CancelStudentPayment(Store, current, reason.Text.Trim());
                    Audit("إلغاء دفع", "student-payments", current["receipt"] + " • " + reason.Text.Trim());
                })) return;
                ShowRecord("student-payments", current!);
            }
            catch (Exception ex) { Alert(ex.Message); }
        }
        ActionButton("إلغاء الوصل وحركة الصندوق", ConfirmCancel);
        ActionButton("إلغاء", () => ShowRecord("student-payments", payment));
    }

    /// <summary>
    /// Moves an existing receipt to another of the student's payable groups without taking new
    /// money, limited to periods whose balance can hold the whole amount.
    /// </summary>
    private void WfTransferStudentPayment(DataRecord payment)
    {
        ClearBody("تحويل دفع إلى فوج آخر");
        // The student is found by comparing the invariant Id text with the receipt's studentId;
        // with no match, only the message is shown.
        var student = Store.GetRecords("students").FirstOrDefault(s => s.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) == payment["studentId"]);
        if (student is null) { Text("تعذر إيجاد التلميذ المرتبط بوصل الدفع."); return; }
        // The receipt's current group is excluded by comparing group Id text with the receipt's
        // groupId.
        var targets = WfStudentPaymentTargets(student).Where(t => t.Group.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) != payment["groupId"]).ToList();
        Text($"التلميذ: {Display(student)}\nالفوج الحالي: {payment["group"]}\nالمبلغ: {payment["amount"]} دج\nالتحويل يحافظ على حركة الصندوق ولا يقبض مبلغاً جديداً.");
        if (targets.Count == 0) { Text("لا توجد أفواج أخرى مرتبطة بالتلميذ يمكن تحويل الدفع إليها."); return; }
        var target = Choices("الفوج المستفيد", targets.Select(t => t.Type + " • " + t.Name).ToList());
        // A period qualifies only if its Due covers the whole receipt amount; for example, a 2000
        // receipt skips a period owing 1500 and keeps one owing 2500. Math.Max maps an unset
        // position of -1 to the first target.
        List<StudentPaymentPeriod> TargetPeriods()
        {
            var chosen = targets[Math.Max(0, target.SelectedItemPosition)];
            return chosen.Periods.Where(p => p.IsPayable && p.Due >= FinancialWorkflow.Number(payment["amount"])).ToList();
        }
        var transferPeriods = new List<StudentPaymentPeriod>();
        // Starts with a placeholder item, which RefreshPeriods replaces straight away.
        var periodSelect = Choices("الفترة المستفيدة", new[] { "اختر الفوج" });
        target.ItemSelected += (_, _) => RefreshPeriods();
        void RefreshPeriods()
        {
            // The list behind the spinner and its adapter are rebuilt together, so indexes in
            // periodSelect match transferPeriods. When the list is empty, the placeholder text is
            // shown instead.
            transferPeriods = TargetPeriods();
            periodSelect.Adapter = new ArrayAdapter<string>(this, global::Android.Resource.Layout.SimpleSpinnerDropDownItem,
                transferPeriods.Count == 0 ? new[] { "لا توجد فترة تستوعب كامل مبلغ الوصل" } : transferPeriods.Select(p => p.Label + " • الباقي: " + TabMoney(p.Due)).ToArray());
            periodSelect.SetSelection(0);
        }
        RefreshPeriods();
        ActionButton("تحويل الدفع", () =>
        {
            var selected = targets[Math.Max(0, target.SelectedItemPosition)];
            // An empty period list blocks the transfer, even though the spinner still shows the
            // placeholder item.
            if (transferPeriods.Count == 0)
            {
                Alert("اختر فوجاً وفترة تستوعب مبلغ الوصل كاملاً. لا يُنشئ التحويل رصيداً زائداً مجهول الفترة.");
                return;
            }
            var selectedPeriod = transferPeriods[Math.Max(0, periodSelect.SelectedItemPosition)];
            Confirm($"تحويل {payment["amount"]} دج إلى {selected.Name}\nالفترة: {selectedPeriod.Label}\nالدفعة: {payment["receipt"]}",
                // TransferPayment holds the commit: the receipt re-read by its Id, its status, the
                // target and period re-checked, then FinancialWorkflow.TransferStudentPayment.
                () => TransferPayment(student, p => p.Id == payment.Id, selected, selectedPeriod));
        });
        ActionButton("إلغاء", () => ShowRecord("student-payments", payment));
    }
}
