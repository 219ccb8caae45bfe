/*
 * These screens of the Android client register a student into an active group or course, move a
 * student receipt to another group and period, and pay teachers and employees. Each screen builds
 * its input controls, shows a live preview computed from the store, and asks for confirmation. The
 * write then runs inside WfCommitAsync, where permissions, the current state of the records and
 * the amounts are checked again before the financial workflow posts and an audit entry is written.
 * Any exception is shown through Alert; after a successful commit the new or updated record is
 * opened with ShowRecord.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text.Json;

namespace BraveVio.AndroidClient;

public partial class MainActivity : Activity
{
    /// <summary>
    /// Moves an existing receipt, found with isPayment, to the group and period the user chose. All
    /// state is re-read inside the commit rather than trusted from the screen. The receipt must
    /// still exist and not be cancelled, and the chosen target must still be among the student's
    /// targets, matched by module key and group id.
    /// </summary>
    async void TransferPayment(DataRecord student, Func<DataRecord, bool> isPayment, StudentPaymentTarget selected, StudentPaymentPeriod selectedPeriod)
    {
        try
        {
            // Assigned inside the commit lambda so the receipt read there can be opened once the
            // commit succeeds.
            DataRecord? current = null;
            if (!await WfCommitAsync(() =>
            {
                if (!WfCanAction("reception", "تحويل الدفع")) throw new InvalidOperationException("صلاحية تحويل الدفع غير متاحة.");
                current = Store.GetRecords("student-payments").FirstOrDefault(isPayment)
                    ?? throw new InvalidOperationException("الوصل غير موجود.");
                // Any status containing this stem counts as cancelled, whatever its full wording.
                if (current["status"].Contains("ملغ", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("الوصل ملغى.");
                var allowed = StudentPaymentService.GetTargets(Store, student);
                var target = allowed.FirstOrDefault(t => t.ModuleKey == selected.ModuleKey && t.Group.Id == selected.Group.Id)
                    ?? throw new InvalidOperationException("الفوج المستفيد لم يعد مرتبطاً بالتلميذ.");
                // The period must still be payable and must have at least the receipt amount due.
                // For example, a 3000 receipt against a period with 2500 due is refused, while
                // 2500 due against a 2500 receipt passes.
                var period = target.Periods.FirstOrDefault(p => p.Key == selectedPeriod.Key && p.IsPayable && p.Due >= FinancialWorkflow.Number(current["amount"]))
                    ?? throw new InvalidOperationException("الفترة المستفيدة لم تعد تستوعب مبلغ الوصل. راجع الرصيد.");
                if (!FinancialWorkflow.TransferStudentPayment(Store, current, target.Group, target.ModuleKey,
                        "تحويل من تطبيق أندرويد", period))
                    throw new InvalidOperationException("تعذر تحويل الدفع.");
                Audit("تحويل دفع", "student-payments", $"{current["receipt"]} • {target.Name}");
            })) return;
            ShowRecord("student-payments", current!);
        }
        catch (Exception exception) { Alert(exception.Message); }
    }

    /// <summary>Registers the student into one of the active groups or courses this account can open.</summary>
    private void ShowRegistration(DataRecord student) => Screen("تسجيل • " + Display(student), () =>
        RegisterCurrentStudent(student, TabGroupKeys.Where(key => Can("module:" + key)).SelectMany(key => Rows(key).Where(WfActive).Select(group => (key, group))).ToList()), true);

    /// <summary>The teacher's groups; each opens the pay form over its periods (rounds, months or the whole course).</summary>
    private void ShowTeacherPayroll(DataRecord teacher) => Screen("أجر الأستاذ • " + Display(teacher), () =>
    {
        // The period list depends on the module. Rotations get one entry per distinct roundNumber,
        // labelled with the round text of that round's first row. Monthly groups get one entry per
        // month row, keyed by monthKey. Any other module gets the single whole-course entry. The
        // list is built when this screen is drawn and handed to the pay form as is.
        foreach (var option in TeacherCompensationService.GroupsForTeacher(Store, teacher))
        {
            List<(string Key, string Label)> periods = option.ModuleKey == "rotations" ? RotationRoundService.Build(Store, option.Group).GroupBy(row => row["roundNumber"]).Select(group => (group.Key, group.First()["round"])).ToList()
                : option.ModuleKey == "monthly-groups" ? MonthlyGroupPeriodService.Build(Store, option.Group).Select(row => (row["monthKey"], row["month"])).ToList()
                : [("course", "كامل الدورة")];
            ActionButton(WfGroupLabel(option.ModuleKey) + " • " + Display(option.Group), () => Screen("أجر الأستاذ • " + Display(option.Group), () => RecordSalaryPayment(option.ModuleKey, option.Group, teacher, periods), true));
        }
    }, true);

    /// <summary>
    /// The fixed salary is parsed once from the employee record when the screen opens and is passed
    /// to the form as a plain number.
    /// </summary>
    private void ShowEmployeePayroll(DataRecord employee) => Screen("راتب الموظف • " + Display(employee), () => RecordSalary(employee, FinancialWorkflow.Number(employee["salary"])), true);

    /// <summary>
    /// Offers the given module/group pairs, then collects the fee, discount and date, previewing
    /// the net fee as the user types.
    /// </summary>
    void RegisterCurrentStudent(DataRecord student, List<(string moduleKey, DataRecord group)> targets)
    {
        // With no active group or course the form is not built, and only the hint is shown.
        if (targets.Count == 0)
        {
            Text("أنشئ فوجاً أو دورة نشطة قبل التسجيل.");
            return;
        }
        var target = Choices("الفوج / الدورة", targets.Select(t => $"{WfGroupLabel(t.moduleKey)} • {Display(t.group)}").ToList());
        // The fee starts from the registrationFee setting, or 500 when that setting is absent.
        var fee = Input("رسوم التسجيل", Store.Data.Settings.GetValueOrDefault("registrationFee", "500"), "number");
        var discount = Input("التخفيض", "0", "number");
        // The store keeps the setting as an empty text until one is chosen; empty means today.
        string defaultDate = Store.Data.Settings.GetValueOrDefault("registrationDate") is { Length: > 0 } setDate ? setDate : DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var date = Input("تاريخ التسجيل YYYY-MM-DD", defaultDate, "date");
        var summary = Text("");
        // The preview clamps the net amount at zero, so a 500 fee with a 600 discount shows 0; the
        // confirm button refuses that case separately.
        void Preview() => summary.Text = "صافي رسوم التسجيل: " + TabMoney(Math.Max(0,
            FinancialWorkflow.Number(fee.Text ?? "") - FinancialWorkflow.Number(discount.Text ?? "")));
        fee.TextChanged += (_, _) => Preview();
        discount.TextChanged += (_, _) => Preview();
        Preview();
        ActionButton("تأكيد التسجيل ودفع الرسوم", () =>
        {
            if (!WfCanAction("registrations", "تسجيل") && !WfCanAction("reception", "تسجيل/تلميذ جديد"))
            { Alert("ليست لديك صلاحية التسجيل."); return; }
            if (!WfAmount(fee.Text, out var amount, false) || !WfAmount(discount.Text, out var deducted, true)) return;
            // The net fee must stay strictly positive. A 500 fee with a 500 discount is refused,
            // while a 499 discount leaves 1.
            if (deducted >= amount) { Alert("يجب أن يبقى صافي الرسوم أكبر من صفر."); return; }
            if (!WfDate(date.Text, out var registrationDate)) return;
            // SelectedItemPosition can be -1 when nothing is selected; Math.Max turns that into
            // the first target.
            var choice = targets[Math.Max(0, target.SelectedItemPosition)];
            Confirm($"تسجيل {Display(student)} في {Display(choice.group)}\nرسوم: {TabMoney(amount)}\nتخفيض: {TabMoney(deducted)}\nصافي: {TabMoney(amount - deducted)}", async () =>
            {
                try {
                    RegistrationWorkflowResult? result = null;
                    if (!await WfCommitAsync(() =>
                {
                    // Unless the allowDoubleRegistration setting is on, any existing registration
                    // linked to the student blocks a new one. The check runs inside the commit so
                    // it sees registrations made after the screen opened.
                    if (!WfSettingBool("allowDoubleRegistration") && Store.GetRelated(student.Id, "student-registration", "registrations", true).Count > 0)
                    {
                        throw new InvalidOperationException("تم تسجيل هذا التلميذ بالفعل.");
                    }
                    // The group list is re-read, so a group that was deactivated or removed after
                    // the form opened is refused.
                    if (!Rows(choice.moduleKey).Any(g => g.Id == choice.group.Id && WfActive(g)))
                    {
                        throw new InvalidOperationException("الفوج لم يعد نشطاً أو لم يعد متاحاً.");
                    }
                    WfCollectionBox("registrations");
                    // The registration is created from the stored student record, not the copy
                    // captured when the screen was built.
                    var currentStudent = Store.GetRecords("students").FirstOrDefault(s => s.Id == student.Id)
                        ?? throw new InvalidOperationException("ملف التلميذ غير موجود.");
                    result = RegistrationWorkflow.Create(Store, currentStudent, choice.group, choice.moduleKey, amount, deducted,
                        registrationDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), UserName, "تطبيق أندرويد");
                    // The registration only counts as done when a payment came back and the
                    // registration is marked paid; otherwise the commit is aborted with an error.
                    if (result?.Payment is null || result.Registration["paymentStatus"] != "مدفوع")
                        throw new InvalidOperationException("تعذر اعتماد التسجيل ورسومه. راجع صندوق التحصيل.");
                    Audit("تسجيل تلميذ", "registrations", $"{Display(student)} • {Display(choice.group)} • {TabMoney(result.NetAmount)}");
                })) return;
                ShowRecord("registrations", result!.Registration);
                    }
                    catch (Exception exception){ Alert(exception.Message);}
            });
        });
        // Leaves without writing and returns to the student's record.
        ActionButton("إلغاء", () => ShowRecord("students", student));
    }

    /// <summary>
    /// Shows the teacher's computed pay for the chosen period and pays out only the outstanding
    /// remainder.
    /// </summary>
    void RecordSalaryPayment(string moduleKey, DataRecord group, DataRecord teacher, List<(string Key, string Label)> periods)
    {
        var period = Choices("فترة الأجر", periods.Select(p => p.Label).ToList());
        var summary = Text("");
        void RefreshSummary()
        {
            // The calculation runs again on every period change, so the summary always matches the
            // selected period.
            var preview = TeacherCompensationService.Calculate(Store, moduleKey, group, teacher, periods[Math.Max(0, period.SelectedItemPosition)].Key, periods[Math.Max(0, period.SelectedItemPosition)].Label);
            summary.Text = $"الأستاذ: {Display(teacher)}\nالمعيار: {preview.Criterion}\nالحصص الصحيحة: {preview.ValidSessionCount}/{preview.SessionCount}\nالتلاميذ المحتسبون: {preview.StudentCount}\nحضور: {preview.PresentCount} • غياب: {preview.AbsentCount}\nالمستحق: {TabMoney(preview.Expected)}\nالمدفوع: {TabMoney(preview.Paid)}\nالباقي الذي سيصرف: {TabMoney(preview.Outstanding)}\n{preview.Note}";
        }
        period.ItemSelected += (_, _) => RefreshSummary(); RefreshSummary();
        ActionButton("صرف الأجر المحتسب من صندوق الرواتب", () =>
        {
            if (!WfCanAction("teachers", "دفع")) { Alert("ليست لديك صلاحية صرف الأجر."); return; }
            // The amount is recalculated at click time rather than taken from the preview text,
            // and the confirm dialog shows this value.
            var calculated = TeacherCompensationService.Calculate(Store, moduleKey, group, teacher, periods[Math.Max(0, period.SelectedItemPosition)].Key, periods[Math.Max(0, period.SelectedItemPosition)].Label);
            if (calculated.Outstanding <= 0) { Alert("لا يوجد استحقاق متبقٍ لهذه الفترة."); return; }
            Confirm($"صرف {TabMoney(calculated.Outstanding)} للأستاذ {Display(teacher)}\n{Display(group)} • {calculated.PeriodLabel}", async () =>
            {
                try
                {
                    DataRecord? payment = null;
                    if (!await WfCommitAsync(() =>
                    {
                        if (!WfCanAction("teachers", "دفع") || !CanAccessGroup(moduleKey, group))
                            throw new InvalidOperationException("صلاحية الصرف أو الفوج غير متاحة.");
                        // The recalculation uses the same period key and label that were
                        // confirmed. If the outstanding amount changed in the meantime, for
                        // example because another payment was posted, the payout is refused
                        // instead of paying a different sum.
                        var current = TeacherCompensationService.Calculate(Store, moduleKey, group, teacher, calculated.PeriodKey, calculated.PeriodLabel);
                        if (current.Outstanding != calculated.Outstanding) throw new InvalidOperationException("تغير رصيد أجر الأستاذ. راجع المبلغ ثم أعد المحاولة.");
                        WfSalaryBox(current.Outstanding);
                        payment = TeacherCompensationService.Post(Store, current, UserName);
                        if (payment is null) throw new InvalidOperationException("تعذر ترحيل أجر الأستاذ إلى صندوق الرواتب.");
                        Audit("صرف أجر أستاذ", "teachers:دفعات الأساتذة", $"{Display(teacher)} • {Display(group)} • {current.PeriodLabel} • {TabMoney(current.Outstanding)}");
                    })) return;
                    ShowRecord("teachers:دفعات الأساتذة", payment!);
                }
                catch (Exception exception) { Alert(exception.Message); }
            });
        });
        // Cancel returns to the teacher's group list.
        ActionButton("إلغاء", () => ShowTeacherPayroll(teacher));
    }

    /// <summary>
    /// Pays whatever is still unpaid of a fixed monthly salary for a month typed as YYYY-MM.
    /// </summary>
    void RecordSalary(DataRecord employee, decimal salary)
    {
        var month = Input("شهر الراتب YYYY-MM", DateTime.Today.ToString("yyyy-MM", CultureInfo.InvariantCulture), "text");
        var summary = Text("");
        // The digits are normalised with WfAsciiDigits before parsing. Text that is not a valid
        // year-month counts as nothing paid, so while typing the preview shows the full salary as
        // remaining.
        decimal PaidForMonth(string key)
        {
            key = WfAsciiDigits(key);
            return DateTime.TryParseExact(key, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                ? EmployeePayrollService.CalculateMonthly(Store, employee, key).Paid
                : 0;
        }
        void Preview()
        {
            decimal paid = PaidForMonth(month.Text ?? "");
            summary.Text = $"الراتب الثابت: {TabMoney(salary)}\nالمدفوع لهذه الفترة: {TabMoney(paid)}\nالباقي: {TabMoney(Math.Max(0, salary - paid))}";
        }
        month.TextChanged += (_, _) => Preview(); Preview();
        ActionButton("صرف المتبقي من الراتب", () =>
        {
            // The same normalisation as the preview, so the checked key matches the one shown in
            // the confirmation.
            string key = WfAsciiDigits(month.Text);
            if (!DateTime.TryParseExact(key, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            { Alert("اكتب الشهر بالشكل YYYY-MM، مثل 2026-10."); return; }
            // For example, a salary of 40000 with 15000 already paid leaves 25000. Overpayment
            // clamps to 0, which the next check rejects.
            decimal outstanding = Math.Max(0, salary - PaidForMonth(key));
            if (outstanding <= 0)
            { Alert("تم سداد راتب هذه الفترة بالكامل."); return; }
            Confirm($"صرف {TabMoney(outstanding)} للموظف {Display(employee)} عن شهر {key}", async () =>
            {
                try
                {
                    DataRecord? payment = null;
                    // The amount shown in the confirm goes along only as a check: PostEmployeeSalary
                    // recalculates the month and refuses the payout when it no longer matches.
                    if (!await WfCommitAsync(() => payment = PostEmployeeSalary(employee, key, outstanding))) return;
                    ShowRecord("employees:الدفعات", payment!);
                }
                catch (Exception exception) { Alert(exception.Message); }
            });
        });
        // Cancel returns to the employee's record without writing.
        ActionButton("إلغاء", () => ShowRecord("employees", employee));
    }
}
