using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace BraveVio;

/// <summary>
/// Builds the registration workspace from the shared store, a module definition and an audit
/// callback that receives an action title and a detail string.
/// </summary>
internal static class RegistrationWorkspaces
{
    /// <summary>
    /// The result is a right-to-left TabControl with two tabs: the registration list and a grid of
    /// students who have no registration. The local functions Register and RefreshNonRegistered
    /// share the nonRegistered collection, and each path that changes registrations ends by
    /// rebuilding it.
    /// </summary>
    internal static UIElement Create(Window owner, DataStore store, ModuleDefinition module, Action<string, string> audit)
    {
        var root = new TabControl { Margin = new Thickness(10), FlowDirection = System.Windows.FlowDirection.RightToLeft };
        var registrations = new RecordListPanel(owner, store, module, audit, null, false);
        var nonRegistered = new ObservableCollection<DataRecord>();
        // The grid is bound to the observable collection, so RefreshNonRegistered updates the grid
        // in place by clearing and refilling the same instance.
        var nonRegisteredGrid = WorkspaceUi.DataGridFor(ModuleCatalog.Find("students"), nonRegistered);
        // A student counts as unregistered when no "student-registration" relation links them to a
        // registrations record. The list is rebuilt from scratch on each call: with three students
        // of whom one is registered, it ends with two rows.
        void RefreshNonRegistered()
        {
            nonRegistered.Clear();
            foreach (var student in store.GetRecords("students"))
            {
                if (store.GetRelated(student.Id, "student-registration", "registrations").Count == 0)
                {
                    nonRegistered.Add(student);
                }
            }
        }
        // Register can start with a student already chosen, from the non-registered tab, or ask
        // how to obtain one. It then checks for double registration, lets the user pick a group or
        // training, confirms the fee, and hands the work to RegistrationWorkflow.
        void Register(DataRecord? preferredStudent = null)
        {
            var student = preferredStudent;
            if (student is null)
            {
                var exists = OnlineMessageBox.Show(owner, "هل التلميذ موجود مسبقاً؟\nنعم: اختيار ملف موجود\nلا: إنشاء ملف تلميذ جديد", "التسجيل الجديد", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                // Cancel ends the flow before anything is stored. Yes picks an existing student;
                // No creates a new student file.
                if (exists == MessageBoxResult.Cancel) return;
                if (exists == MessageBoxResult.Yes)
                {
                    student = WorkspaceUi.ChooseRecord(owner, "اختيار التلميذ", store.GetRecords("students").Select(record => ("تلميذ", record)));
                }
                else
                {
                    var blank = new DataRecord
                    {
                        ["registrationDate"] = DateTime.Today.ToString("yyyy-MM-dd"),
                        ["status"] = "نشط"
                    };
                    var dialog = new RecordDialog(owner, ModuleCatalog.Find("students"), blank, true, store);
                    // If the new-student dialog is dismissed, the store is left unchanged.
                    if (dialog.ShowDialog() != true) return;
                    var records = store.GetRecords("students");
                    // The new student is put at the front of the list, and the whole list is
                    // written back through SetRecords.
                    records.Insert(0, dialog.Record);
                    store.SetRecords("students", records);
                    student = dialog.Record;
                    audit("إنشاء ملف تلميذ من التسجيلات", WorkspaceUi.Display(student));
                }
            }
            // Choosing an existing student can still produce no student, and nothing more happens
            // in that case.
            if (student is null) return;
            // Unless the allowDoubleRegistration setting is on, a student with any existing
            // registration relation is refused with a warning.
            if (!LocalSettings.Bool("allowDoubleRegistration", false) && store.GetRelated(student.Id, "student-registration", "registrations").Count > 0)
            {
                OnlineMessageBox.Show(owner, "هذا التلميذ مسجل بالفعل. يمكن تغيير هذا السلوك من إعدادات البرنامج.", "التسجيل المزدوج", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var choices = new List<(string Kind, DataRecord Record)>();
            choices.AddRange(store.GetRecords("rotations").Select(record => ("فوج", record)));
            choices.AddRange(store.GetRecords("monthly-groups").Select(record => ("فوج شهري", record)));
            choices.AddRange(store.GetRecords("formations").Select(record => ("دورة تدريبية", record)));
            var target = WorkspaceUi.ChooseRecord(owner, "اختيار الفوج أو الدورة", choices);
            if (target is null) return;
            // The registrationDate setting is used only when it parses as a date; otherwise the
            // date is today. The amount defaults to the text "500" when the registrationFee
            // setting has no value.
            var fee = new DataRecord
            {
                ["student"] = WorkspaceUi.Display(student),
                ["group"] = WorkspaceUi.Display(target),
                ["date"] = DateTime.TryParse(LocalSettings.Get("registrationDate", ""), out var day) ? day.ToString("yyyy-MM-dd") : DateTime.Today.ToString("yyyy-MM-dd"),
                ["amount"] = LocalSettings.Get("registrationFee", "500"),
                ["discount"] = "0"
            };
            var feeDialog = new RecordDialog(owner, module, fee, true, store);
            if (feeDialog.ShowDialog() != true) return;
            // TargetModule returns an empty string when the chosen id is in none of the three
            // modules.
            var targetModule = TargetModule(store, target.Id);
            var result = RegistrationWorkflow.Create(
                store, student, target,
                targetModule, Number(fee["amount"]), Number(fee["discount"]),
                fee["date"], LocalSettings.Get("defaultUser", "admin"), "بوابة التسجيلات");
            // A null result only shows a warning, so no audit entry is written and no refresh
            // happens.
            if (result is null)
            {
                OnlineMessageBox.Show(owner, "يجب أن يكون صافي رسوم التسجيل أكبر من صفر وأن يكون للفوج نوع صحيح.", "التسجيل", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            audit("تسجيل تلميذ ودفع رسوم التسجيل", $"{WorkspaceUi.Display(student)} ← {WorkspaceUi.Display(target)} • {result.NetAmount:0.##}");
            RefreshNonRegistered();
        }
        registrations.AddPortalAction("＋ تسجيل", module.Color, (_, _) => Register(), 125);
        registrations.AddAction("✎ تعديل", "#FF4C7A7D", (_, _) => registrations.Edit(), 120);
        registrations.AddAction("× حذف", "#FFD9534F", (_, _) =>
        {
            var registration = registrations.Selected;
            if (registration is null) return;
            // If either id fails to parse it stays 0, and the student-group relation removal below
            // is skipped.
            long.TryParse(registration["studentId"], out var studentId);
            long.TryParse(registration["targetId"], out var targetId);
            // Every payment linked to this registration is cancelled with a reason once the
            // record itself is deleted.
            var payments = store.GetRelated(registration.Id, "registration-payment", "student-payments");
            // When Delete returns false, no payment is cancelled and no relation is removed.
            if (!registrations.Delete()) return;
            foreach (var payment in payments)
            {
                FinancialWorkflow.CancelStudentPayment(store, payment, "إلغاء التسجيل");
            }
            if (studentId > 0 && targetId > 0) store.RemoveRelation(studentId, targetId, "student-group");
            store.RemoveRelationsFor(registration.Id);
            RefreshNonRegistered();
        }, 120);
        registrations.AddAction("▣ طباعة الوصل", "#FF4D9D78", (_, _) =>
        {
            if (registrations.Selected is not null) WorkspaceUi.PrintRecords(owner, "وصل التسجيل", module, [registrations.Selected]);
        }, 150);
        registrations.AddAction("▣ طباعة الاستمارة", "#FF4D9D78", (_, _) =>
        {
            if (registrations.Selected is null) return;
            WorkspaceUi.PrintRecords(owner, "استمارة التسجيل", module, [registrations.Selected]);
        }, 170);
        // The second tab stacks a 58-pixel row holding the action button above the non-registered
        // grid, which fills the remaining space.
        var banner = new Grid();
        banner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(58) });
        banner.RowDefinitions.Add(new RowDefinition());
        var makeRegistration = WorkspaceUi.ActionButton("＋ تسجيل المحدد", module.Color, (_, _) =>
        {
            // Nothing happens when no row is selected. Otherwise the selected student goes
            // straight to the double-registration check, skipping the Yes/No/Cancel prompt.
            if (nonRegisteredGrid.SelectedItem is DataRecord student) Register(student);
        }, 155);
        banner.Children.Add(makeRegistration);
        Grid.SetRow(nonRegisteredGrid, 1);
        banner.Children.Add(nonRegisteredGrid);
        root.Items.Add(new TabItem { Header = "التسجيلات", Content = registrations });
        root.Items.Add(new TabItem { Header = "غير المسجلين", Content = banner });
        // The non-registered tab is filled once here; afterwards it is rebuilt only by Register
        // and by the delete action.
        RefreshNonRegistered();
        return root;
    }

    private static string TargetModule(DataStore store, long id)
    {
        // The modules are checked in this fixed order, and the first one holding a record with the
        // id wins.
        foreach (var moduleName in new[] { "rotations", "monthly-groups", "formations" })
        {
            if (store.GetRecords(moduleName).Any(record => record.Id == id)) return moduleName;
        }
        return string.Empty;
    }

    /// <summary>
    /// Parsing uses the invariant culture with NumberStyles.Any, so "1,500.50" gives 1500.5. Empty
    /// or unparsable text gives 0.
    /// </summary>
    private static decimal Number(string value)
        => decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result) ? result : 0;
}
