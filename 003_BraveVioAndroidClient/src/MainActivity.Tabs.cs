using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Net;
using Android.OS;
using System.Globalization;
using Android.Content.Res;
using Android.Database;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text.RegularExpressions;
using Debug = System.Diagnostics.Debug;
using AndroidUri = Android.Net.Uri;
using SystemPath = System.IO.Path;

namespace BraveVio.AndroidClient;

public partial class MainActivity : Activity
{
    /// <summary>
    /// Records a stock loss against one article, or edits an existing loss when original is given.
    /// The original record is cloned, so fields not set here keep their stored values.
    /// </summary>
    private void OpLossForm(DataRecord article, DataRecord? original = null)
    {
        Screen("خسارة مخزون • " + Display(article), () =>
        {
            Text("المخزون الحالي: " + article["quantity"] + "\nتكلفة الوحدة: " + article["buyPrice"] + " دج");
            var quantity = Input("الكمية المفقودة / التالفة", original?["quantity"] ?? "", "number");
            var date = Input("التاريخ YYYY-MM-DD", original?["date"] ?? DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "date");
            var reason = Input("سبب الخسارة", original?["reason"] ?? "", "multiline");
            ActionButton("اعتماد الخسارة وتحديث المخزون", () =>
            {
                // The quantity is parsed with the invariant culture, so it reads the same whatever
                // the device locale. Zero, negative and unparsable input stop here before anything
                // is written.
                if (!decimal.TryParse(quantity.Text?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var count) || count <= 0) { Alert("اكتب كمية موجبة."); return; }
                if (!WfDate(date.Text, out var operationDate)) return;
                Confirm($"خصم {count} من {Display(article)}\n{reason.Text}", async () =>
                {
                    try
                    {
                        DataRecord? result = null;
                        // result is assigned inside the committed action. It is read only after
                        // WfCommitAsync reports success, which is why the null-forgiving access on
                        // ShowRecord is reached only on that path.
                        if (!await WfCommitAsync(() =>
                        {
                            // The right is checked again at commit time, not just when the form
                            // opened. A denial throws InvalidOperationException, which the
                            // surrounding catch shows as an alert. An edit needs the edit right,
                            // while a new loss needs the add right.
                            OpRequire("losses", original is null ? "إضافة" : "تعديل");
                            var data = original?.Clone() ?? new DataRecord();
                            // "0.##" keeps at most two decimals and drops trailing zeros: 3
                            // becomes "3", 2.5 becomes "2.5", and 1.234 becomes "1.23".
                            data["quantity"] = count.ToString("0.##", CultureInfo.InvariantCulture);
                            data["date"] = operationDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                            data["reason"] = reason.Text?.Trim() ?? "";
                            data["responsible"] = UserName;
                            result = SecondaryWorkflowService.PostLoss(Store, article, data);
                            Audit(original is null ? "خسارة مخزون" : "تعديل خسارة مخزون", "losses", Display(article) + " • " + count.ToString());
                            return;
                        })) return;
                        ShowRecord("losses", result!);
                    }
                    catch (Exception exception) { Alert(exception.Message); }
                });
            });
            ActionButton("إلغاء", Back);
        }, true);
    }

    /// <summary>
    /// Turns a waiting-list entry into a rotation, monthly group or formation. Only module kinds
    /// the user may open are offered, and at least one active teacher must exist.
    /// </summary>
    private void ShowWaitingLaunch(DataRecord group)
    {
        if (!OpAllowed("waiting-list", "إطلاق الفوج")) return;
        // Modules the user cannot open are removed, so the chosen index always maps to a permitted
        // module.
        var targetModules = new[] { "rotations", "monthly-groups", "formations" }.Where(m => Can("module:" + m)).ToList();
        var teachers = Rows("teachers").Where(WfActive).ToList();
        Screen("إطلاق فوج الانتظار", () =>
        {
            if (targetModules.Count == 0) { Text("لا توجد صلاحية إنشاء أفواج أو دورات."); return; }
            if (teachers.Count == 0) { Text("أضف أستاذاً نشطاً قبل إطلاق الفوج."); return; }
            Text("قائمة الانتظار: " + Display(group));
            var target = Choices("نوع المجموعة", targetModules.Select(WfGroupLabel).ToList());
            // The requested name is used as the default title when it is filled in; otherwise the
            // entry's own name is used.
            var title = Input("اسم الفوج / الدورة", string.IsNullOrWhiteSpace(group["requested"]) ? group["name"] : group["requested"], "text");
            var teacher = Choices("الأستاذ", teachers.Select(Display).ToList());
            var start = Input("تاريخ البداية YYYY-MM-DD", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "date");
            var fee = Input("تعريفة التلميذ", group["fee"], "number");
            ActionButton("إطلاق الفوج وربط تلاميذ الانتظار", () =>
            {
                if (!WfDate(start.Text, out var startDate) || !WfAmount(fee.Text, out var tariff, true)) return;
                // SelectedItemPosition can be -1 when nothing is selected. Math.Max clamps it to
                // the first entry, which the empty-list checks above guarantee exists.
                var module = targetModules[Math.Max(0, target.SelectedItemPosition)];
                var selectedTeacher = teachers[Math.Max(0, teacher.SelectedItemPosition)];
                Confirm("إنشاء «" + title.Text + "» وربط تلاميذ الانتظار؟", async () =>
                {
                    try
                    {
                        DataRecord? result = null;
                        if (!await WfCommitAsync(() =>
                        {
                            // Both the waiting-list launch right and the add right on the target
                            // module are rechecked at commit time. Either failure throws and
                            // aborts the launch.
                            OpRequire("waiting-list", "إطلاق الفوج");
                            OpRequire(module, "إضافة");
                            result = SecondaryWorkflowService.LaunchWaitingGroup(Store, group, module, title.Text?.Trim() ?? "", selectedTeacher, startDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), tariff);
                            Audit("إطلاق فوج الانتظار", "waiting-list", Display(group) + " ← " + Display(result!));
                            return;
                        })) return;
                        ShowRecord(module, result!);
                    }
                    catch (Exception exception) { Alert(exception.Message); }
                });
            });
            ActionButton("إلغاء", Back);
        }, true);
    }

    /// <summary>
    /// Reads a text file, previews the parsed attendance rows, and imports all of them on
    /// confirmation. The import itself reports how many rows were added.
    /// </summary>
    private void ShowAttendanceImport()
    {
        if (!OpAllowed("access-control", "قراءة ملف")) return;
        ReadTextDocument(content =>
        {
            var rows = SecondaryWorkflowService.ParseAttendanceFile(content);
            Screen("مراجعة ملف الحضور", () =>
            {
                Text("السجلات الصالحة: " + rows.Count + "\nستتجاوز السجلات المطابقة الموجودة مسبقاً.");
                foreach (var row in rows.Take(20)) Text($"{row["date"]} {row["time"]} • {row["person"]} • {row["direction"]}");
                // Only the first 20 rows are shown as a preview, but the full parsed list is
                // passed to ImportAttendance.
                if (rows.Count > 20) Text("يعرض أول 20 سجلاً؛ سيُستورد الملف كله بعد التأكيد.");
                ActionButton("استيراد السجلات", async () =>
                {
                    try
                    {
                        var count = 0;
                        if (!await WfCommitAsync(() =>
                        {
                            OpRequire("access-control", "قراءة ملف");
                            // count comes from ImportAttendance rather than rows.Count. Per the
                            // screen's note, rows matching existing records are skipped, so this
                            // number can be lower.
                            count = SecondaryWorkflowService.ImportAttendance(Store, rows);
                            Audit("استيراد حضور", "access-control", count + " سجل");
                            return;
                        })) return;
                        Screen("اكتمل استيراد الحضور", () =>
                        {
                            Text("السجلات المضافة: " + count);
                            ActionButton("الحضور", () => ShowModule("access-control"));
                        }, true);
                    }
                    catch (Exception exception) { Alert(exception.Message); }
                });
                ActionButton("إلغاء", Back);
            }, true);
        });
    }

    /// <summary>
    /// Returns the cash boxes this user may operate for the given direction and source. The box
    /// whose code matches the setting comes first, and "FIN" is used when the setting is absent.
    /// </summary>
    private List<DataRecord> OpBoxes(bool outgoing, string source, string setting)
    {
        var preferred = Store.Data.Settings.GetValueOrDefault(setting, "FIN");
        return Rows("cashboxes").Where(b => SecondaryWorkflowService.CanOperateBox(b, UserName, outgoing, source))
            .OrderByDescending(b => b["code"].Equals(preferred, StringComparison.OrdinalIgnoreCase)).ThenBy(Display).ToList();
    }
    /// <summary>
    /// Must be called while a screen is being built, because on an empty list it writes the
    /// explanation, plus a setup button for admins, into that screen.
    /// </summary>
    private bool OpBoxesAvailable(List<DataRecord> boxes)
    {
        if (boxes.Count > 0) return true;
        Text("لا يوجد صندوق نشط ومسموح للمستخدم لهذه العملية. يجب ضبط أمين الصندوق وصلاحيات القبض/الصرف ومصادر الاستقبال.");
        if (IsAdmin) ActionButton("إعداد الصناديق", () => ShowModule("cashboxes"));
        return false;
    }
    /// <summary>
    /// Used before a screen opens. It shows an alert and returns false. OpRequire below throws
    /// instead, for use inside commits.
    /// </summary>
    private bool OpAllowed(string module, string caption)
    {
        if (WfCanAction(module, caption)) return true;
        Alert("ليست لديك صلاحية هذا الإجراء.");
        return false;
    }
    private void OpRequire(string module, string caption)
    {
        if (!WfCanAction(module, caption)) throw new InvalidOperationException("صلاحية الإجراء غير متاحة.");
    }
    /// <summary>
    /// Runs a change as one atomic unit of the store (one server transaction when online); it
    /// throws on failure, so callers show the message.
    /// </summary>
    private void OpRun(Action operation) => Store.RunAtomic(operation);

    private void ShowTab(string moduleKey, DataRecord? selected, int tabIndex)
    {
        var definition = ModuleCatalog.Find(moduleKey);
        var tabs = ModuleBlueprints.For(moduleKey).Tabs;
        // The index is checked against this module's tab list before any indexing, and an unknown
        // module is rejected in the same test.
        if (definition is null || tabIndex < 0 || tabIndex >= tabs.Count)
        {
            Alert("التبويب غير موجود.");
            return;
        }
        var label = tabs[tabIndex];
        // Two rights are needed: access to the module as a whole, and to this particular tab
        // label.
        if (!Can("module:" + moduleKey) || !PermissionRuntime.CanTab(moduleKey, label))
        {
            Alert("لا تملك صلاحية هذا التبويب.");
            return;
        }
        EnterRecordContext(moduleKey);
        // refresh redraws the same tab with the same selection, so child views can return to
        // current data after a change.
        Action refresh = () => ShowTab(moduleKey, selected, tabIndex);
        switch (moduleKey)
        {
            case "students": TabStudent(selected, tabIndex, refresh); return;
            case "teachers":
            case "employees": TabPerson(moduleKey, selected, tabIndex, refresh); return;
            case "rotations":
            case "monthly-groups":
            case "extra-sessions":
            case "formations": TabLearning(moduleKey, selected, label, tabIndex, refresh); return;
            case "waiting-list":
                // Tab 0 lists the waiting groups. Any other tab lists waiting courses, and each
                // course gets status and programme actions.
                if (tabIndex == 0) TabList(label, "waiting-list", Rows("waiting-list"), moduleKey, refresh, true, true, rowButtons: waiting =>
                {
                    ActionButton("تلاميذ الانتظار", () => TabList("تلاميذ الانتظار", "students", TabRelated(waiting, "student-group", "students", false), moduleKey, refresh, false, false));
                });
                else TabList(label, "waiting-list:الدورات المنتظرة", Rows("waiting-list:الدورات المنتظرة"), moduleKey, refresh, true, true, rowButtons: course =>
                {
                    ActionButton("حالة الدورة", () => Screen("حالة الدورة المنتظرة", () =>
                    {
                        TabDetails(TabRowDefinition("waiting-list:الدورات المنتظرة"), course);
                        Text($"التلاميذ: {TabRelated(course, "student-group", "students", false).Count}");
                        Text($"البرنامج: {TabScoped("programmes:waiting-list", course).Count} حصص أسبوعية");
                    }, true));
                    ActionButton("برنامج الدورة", () => TabList("برنامج الدورة المنتظرة", "programmes:waiting-list", TabScoped("programmes:waiting-list", course), moduleKey, refresh, true, true, course, "group-programme"));
                });
                return;
            case "reception": TabReception(selected, tabIndex, refresh); return;
            case "registrations":
                if (tabIndex == 0) TabList(label, "registrations", Rows("registrations"), moduleKey, refresh, false, false);
                else
                {
                    // Cancelled registrations are ignored. The second tab therefore lists students
                    // with no active registration.
                    var registered = Rows("registrations").Where(row => !TabCancelled(row)).Select(row => row["studentId"]).ToHashSet();
                    TabList(label, "students", Rows("students").Where(student => !registered.Contains(TabId(student))), moduleKey, refresh, false, false);
                }
                return;
            case "absences": TabAbsences(tabIndex, refresh); return;
            case "events":
                // Tab 0 shows events, tab 1 the student journal, and any later index the agenda.
                var eventKey = tabIndex == 0 ? "events" : tabIndex == 1 ? "student-journal" : "agenda";
                TabList(label, eventKey, Rows(eventKey), moduleKey, refresh, true, true); return;
            case "notifications": TabNotifications(tabIndex, refresh); return;
            case "charges": TabList(label, "charges", Rows("charges"), moduleKey, refresh, false, false); break;
            case "credits":
                if (tabIndex == 0) TabList(label, "credits", Rows("credits"), moduleKey, refresh, false, false);
                else if (TabRequireSelection(moduleKey, selected, tabIndex)) TabList(label, "credit-movements", TabScoped("credit-movements", selected), moduleKey, refresh, false, false);
                return;
            case "cash-movements":
                var cashKey = tabIndex == 0 ? "cash-withdrawals" : "cash-supplies";
                // The definition is copied with its key and title replaced, so each cash tab is
                // shown and edited under its own collection key.
                TabList(label, cashKey, Rows(cashKey), moduleKey, refresh, false, false, definition: definition with { Key = cashKey, TitleAr = label });
                return;
            case "amounts": TabAmounts(tabIndex, refresh); return;
            case "cashboxes": TabCashboxes(selected, tabIndex, refresh); return;
            case "articles": TabArticles(selected, tabIndex, refresh); return;
            case "invoices":
            case "purchases":
            case "sales": TabDocument(moduleKey, selected, tabIndex, refresh); return;
            case "losses": TabList(label, "losses", Rows("losses"), moduleKey, refresh, false, false); break;
            case "badges":
                if (tabIndex == 0) TabList(label, moduleKey, TabVisibleBadges(), moduleKey, refresh, false, false, extraButtons: () =>
                {
                    if (IsAdmin || PermissionRuntime.CanCommand("badges", "إضافة F1")) ActionButton("إضافة بطاقة F1", () => ShowBadgeEditor(null));
                }, rowButtons: badge => ActionButton("ملف البطاقة والبصمة", () => ShowBadgeFile(badge)));
                else Screen(label, () => { List<DataRecord> records = selected is null ? TabVisibleBadges() : IsBadgePersonVisible(selected) ? [selected] : []; Text("أرقام الباركود المحفوظة؛ الطباعة عبر ملف PDF أو طابعة متوافقة."); foreach (var badge in records) { Text($"{Display(badge)} — {badge["badge"]} — {badge["code"]}"); ActionButton("معاينة وملف • " + badge["person"], () => ShowBadgeFile(badge)); } ActionButton("طباعة البطاقات", () => PrintRecords(label, definition!, records)); }, true);
                return;
            case "photo-scanner": TabPhotos(selected, tabIndex, refresh); return;
            case "library": TabLibrary(selected, tabIndex, refresh); return;
            case "sms": TabSms(selected, tabIndex, refresh); return;
            case "rooms": TabList(label, moduleKey, Rows(moduleKey), moduleKey, refresh, true, true); break;
            case "vouchers":
                if (tabIndex == 0) TabList(label, moduleKey, Rows(moduleKey), moduleKey, refresh, false, false);
                else TabExits(refresh); return;
            case "access-control": TabAccessControl(tabIndex, refresh); return;
            case "departments":
                if (tabIndex == 0) TabList(label, moduleKey, Rows(moduleKey), moduleKey, refresh, true, IsAdmin);
                else if (TabRequireSelection(moduleKey, selected, tabIndex)) TabPermissions("departments", selected, "general", refresh);
                return;
            case "internal-rules":
                var ruleKey = tabIndex == 0 ? "internal-rules" : "internal-rules:شروط الوصل";
                TabList(label, ruleKey, Rows(ruleKey), moduleKey, refresh, true, true); break;
            case "archive": TabArchive(tabIndex, refresh); return;
            case "analysis": TabAnalysis(tabIndex, "", "", ""); return;
            case "password": TabPassword(); return;
            case "users":
                if (tabIndex == 0) TabList(label, moduleKey, Rows(moduleKey), moduleKey, refresh, IsAdmin, IsAdmin);
                else if (TabRequireSelection(moduleKey, selected, tabIndex)) TabPermissions("users", selected, tabIndex == 1 ? "general" : tabIndex == 2 ? "alerts" : tabIndex == 3 ? "analysis" : "extras", refresh);
                return;
            case "audit": TabList(label, moduleKey, Rows(moduleKey), moduleKey, refresh, false, false); break;
            default: Alert("لا يوجد عرض لهذا التبويب."); break;
        }
    }

    private void TabStudent(DataRecord? student, int index, Action refresh)
    {
        var tabs = ModuleBlueprints.For("students").Tabs;
        if (index == 0)
        {
            TabList(tabs[index], "students", Rows("students"), "students", refresh, true, true);
            return;
        }
        // Every tab after the list itself depends on a selected student; without one it stops
        // here.
        if (!TabRequireSelection("students", student, index)) return;
        switch (index)
        {
            case 1:
                TabList(tabs[index], "student-payments", TabRelated(student!, "student-payment", "student-payments", true), "students", refresh, false, false);
                break;
            case 2:
                Screen(tabs[index], () =>
                {
                    foreach (var key in TabGroupKeys)
                    {
                        var row = TabRelated(student!, key, key, false).FirstOrDefault();
                        if (row is not null) Text($"{ModuleCatalog.Find(key)!.TitleAr}: {DisplayFields(Fields(key), row)}");
                    }
                }, true);
                break;
            case 3:
                Screen(tabs[index], () =>
                {
                    Text($"الباقي قبل موافقة الإدارة: {TabMoney(StudentPaymentService.GetTargets(Store, student!).Sum(target => target.DueNow))}");
                    // Only fees belonging to this student and marked released are counted in the
                    // total.
#if UNJOINED
                    var fees = Rows(StudentFeeKeys.TopicKey).Where(f => f[StudentFeeKeys.StudentIdField] == TabId(student!) && StudentFeeKeys.IsReleased(f)).ToList();
                    Text($"الرسوم: {TabMoney(fees.Sum(f => FinancialWorkflow.Number(f[StudentFeeKeys.ParticipationField])))}");
#endif
                    Text($"تسجيل: {TabMoney(TabRelated(student!, "student-registration", "registrations", false).Sum(r => FinancialWorkflow.Number(r["amount"])))}");
                    Text($"حساب الدروس والمحفظة: {TabMoney(TabScoped("credits", student!).Sum(r => FinancialWorkflow.Number(r["balance"])))}");
                    Text($"مصاريف إضافية: {TabMoney(TabRelated(student!, "charge", "charges", false).Sum(r => FinancialWorkflow.Number(r["amount"])))}");
                }, true);
                break;
            case 4:
                TabList(tabs[index], "student-radiation", TabScoped("student-radiation", student!), "students", refresh, false, false);
                break;
            case 5:
                TabList(tabs[index], "student-blacklist", TabScoped("student-blacklist", student!), "students", refresh, true, true, student, "student-blacklist");
                break;
            case 6:
                TabList(tabs[index], "student-insurance", TabScoped("student-insurance", student!), "students", refresh, true, true, student, "student-insurance");
                break;
            case 7:
                TabList(tabs[index], "student-archive", TabScoped("student-archive", student!), "students", refresh, true, true, student, "student-archive");
                break;
        }
    }

    private void TabPerson(string module, DataRecord? person, int index, Action refresh)
    {
        var tabs = ModuleBlueprints.For(module).Tabs; var label = tabs[index];
        if (index == 0) { TabList(label, module, Rows(module), module, refresh, true, true); return; }
        if (!TabRequireSelection(module, person, index)) return;
        var list = TabScoped(module + ":" + label, person!);
        if (module == "teachers" && label == "المصاريف")
        {
            // A teacher's expenses come from the shared charges collection filtered by teacherId,
            // not from a per-teacher scoped list.
            list = Rows("charges").Where(row => row["teacherId"] == TabId(person!)).ToList();
            TabList(label, "charges", list, module, refresh, false, false);
        }
        else if (label == "حالة الأستاذ")
        {
            list = [];
            foreach (var option in TeacherCompensationService.GroupsForTeacher(Store, person!))
            {
                // Rotations yield one period per round number, titled from the first row of that
                // round. Monthly groups yield one period per month key. Anything else is a single
                // whole-course period.
                var periods = option.ModuleKey == "rotations" ? RotationRoundService.Build(Store, option.Group).GroupBy(row => row["roundNumber"]).Select(group => (group.Key, group.First()["round"])).ToArray()
                    : option.ModuleKey == "monthly-groups" ? MonthlyGroupPeriodService.Build(Store, option.Group).Select(row => (row["monthKey"], row["month"])).ToArray()
                    : [("course", "كامل الدورة")];
                foreach (var (key, title) in periods)
                {
                    // One summary row is produced per group and period, showing expected, paid and
                    // outstanding amounts.
                    var result = TeacherCompensationService.Calculate(Store, option.ModuleKey, option.Group, person!, key, title);
                    list.Add(TabRow(("group", Display(option.Group)), ("period", title), ("criterion", result.Criterion), ("sessions", result.SessionCount.ToString()), ("expected", TabMoney(result.Expected)), ("paid", TabMoney(result.Paid)), ("remaining", TabMoney(result.Outstanding))));
                }
            }
            TabList(label, "teacher-live-state", list, module, refresh, false, false, definition: TabDefinition("teacher-live-state", label, ("group", "الفوج/الدورة", "text"), ("period", "الفترة", "text"), ("criterion", "المعيار", "text"), ("sessions", "الحصص", "number"), ("expected", "المستحق", "number"), ("paid", "المدفوع", "number"), ("remaining", "الباقي", "number")));
        }
        else if (label is "الحضور اليومي" or "الحضور الشهري")
        {
            // For the monthly view a date is cut to its first seven characters, so YYYY-MM-DD
            // becomes YYYY-MM and all days of a month share one group. Shorter dates are kept
            // whole. A row counts as present or absent when either the status or the presence
            // field contains the word.
            list = TabScoped("employees:الحضور", person!).GroupBy(row => label == "الحضور الشهري" && row["date"].Length >= 7 ? row["date"][..7] : row["date"]).Select(group => TabRow(("date", group.Key), ("person", Display(person!)), ("present", group.Count(row => row["status"].Contains("حاضر") || row["presence"].Contains("حاضر")).ToString()), ("absent", group.Count(row => row["status"].Contains("غائب") || row["presence"].Contains("غائب")).ToString()), ("count", group.Count().ToString()))).ToList();
            TabList(label, "employee-attendance-summary", list, module, refresh, false, false, definition: TabDefinition("employee-attendance-summary", label, ("date", "التاريخ/الشهر", "text"), ("person", "الموظف", "text"), ("present", "الحضور", "number"), ("absent", "الغياب", "number"), ("count", "السجلات", "number")));
        }
        else
        {
            // Only the first detail tab of an employee may be added to or edited; other detail
            // tabs are shown read-only.
            var editPerson = module == "employees" && index == 1;
            var computed = label is "حالة الأستاذ" or "الحضور اليومي" or "الحضور الشهري";
            TabList(label, module + ":" + label, list, module, refresh, editPerson, editPerson, person, module + "-detail", extraButtons: () =>
            {
                if (module == "teachers") ActionButton("جدول توقيت الأستاذ", () => TabScheduleForTeacher(person!));
                if (module == "teachers")
                {
                    // Groups are matched to the teacher by display text, so payments are found
                    // through a group's teacher name rather than an id.
                    var groupIds = TabGroupKeys.SelectMany(groupKey => Rows(groupKey).Where(group => group["teacher"] == Display(person!))).Select(TabId).ToHashSet();
                    ActionButton("تفاصيل دفعات التلاميذ", () => TabList("تفاصيل دفعات التلاميذ", "student-payments", Rows("student-payments").Where(payment => groupIds.Contains(payment["groupId"])), module, refresh, false, false));
                }
                if (computed) Text("عرض للمتابعة؛ تُحتسب البيانات من سجلات الحضور والدفعات ولا تُعدل يدويًا.");
            });
        }
    }
}
