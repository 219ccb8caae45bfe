using Android.Content;
using Android.Content.PM;
using Android.Database;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using Microsoft.Data.Sqlite;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Path = System.IO.Path;

namespace BraveVio.AndroidClient;

public partial class MainActivity : global::Android.App.Activity
{
    private void TabAnalysis(int index, string fromValue = "", string toValue = "", string yearValue = "")
    {
        // A saved demo scenario date replaces today. When the setting is missing or does not
        // parse, the real current date is used.
        DateTime demoReferenceDate = DateTime.TryParse(Store.Data.Settings.GetValueOrDefault("demoScenarioDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime savedDemoDate) ? savedDemoDate : DateTime.Today;

        // Only the first tab, with no period given at all, defaults to a date range. The other
        // tabs, or any explicit input, keep whatever range was passed, and that range may be
        // empty.
        if (index == 0 && fromValue.Length == 0 && toValue.Length == 0 && yearValue.Length == 0)
        {
            // يمكن تغيير شهر التحليل للاطلاع على الفترات القديمة، لكن الفتح العادي يعرض الشهر الجاري حتى نهايته.
            fromValue = new DateTime(demoReferenceDate.Year, demoReferenceDate.Month, 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Last day of the month: the first day, plus one month, minus one day. For 2024-02
            // this gives 2024-02-29.
            toValue = new DateTime(demoReferenceDate.Year, demoReferenceDate.Month, 1).AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        // The date inputs must be exact yyyy-MM-dd in the invariant culture. Anything else becomes
        // null and does not count as a period.
        DateTime? fromDate = DateTime.TryParseExact(fromValue, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime begin) ? begin : null;
        DateTime? toDate = DateTime.TryParseExact(toValue, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime end) ? end : null;
        int? reportYear = int.TryParse(yearValue, out int requestedYear) ? requestedYear : null;
        var analysis = new TabAnalysisState { activity = this, fromDate = fromDate, toDate = toDate, reportYear = reportYear };
        List<DataRecord> TabAnalysisRows(string key) => analysis.Rows(key);
        bool TabInAnalysisRange(DataRecord row) => analysis.InPeriod(row);
        string title = ModuleBlueprints.For("analysis").Tabs[index]; List<DataRecord> movements = TabVisibleCashMovements().Where(row => TabInAnalysisRange(row)).ToList();
        decimal deposits = movements.Where(row => row["type"] == "إيداع").Sum(row => TabNumber(row["amount"]));
        decimal outgoingTotal = movements.Where(row => row["type"] == "صرف").Sum(row => TabNumber(row["amount"]));
        List<DataRecord> studentRows = TabAnalysisRows("students"); List<DataRecord> teacherRows = TabAnalysisRows("teachers");
        List<DataRecord> salesRows = TabAnalysisRows("sales").Where(row => !TabCancelled(row)).ToList();
        List<DataRecord> lossRows = TabAnalysisRows("losses").Where(row => !TabCancelled(row)).ToList();
        List<DataRecord> payments = TabAnalysisRows("student-payments").Where(row => !TabCancelled(row)).ToList();
        // Any of from, to or year makes this a period report. In that case the sales tab shows
        // receipts recorded in the period rather than the current paid totals.
        bool hasPeriod = fromDate.HasValue || toDate.HasValue || reportYear.HasValue;
        List<DataRecord> attendanceRows = TabAllAttendance().Where(TabInAnalysisRange).ToList();
        // A student counts as active if the student has a payment, an attendance row or a
        // registration. Duplicates collapse in the set.
        HashSet<string> activeStudentIds = payments.Select(row => row["studentId"]).Concat(attendanceRows.Select(row => row["studentId"])).Concat(TabAnalysisRows("registrations").Select(row => row["studentId"])).ToHashSet();
        // A session row with a blank groupId falls back to its parentId as the group key.
        HashSet<string> activeGroupIds = TabGroupKeys.SelectMany(key => TabAnalysisRows("sessions:" + key)).Select(row => string.IsNullOrWhiteSpace(row["groupId"]) ? row["parentId"] : row["groupId"]).Concat(payments.Select(row => row["groupId"])).ToHashSet();
        HashSet<string> activeTeacherIds = TabAnalysisRows("teachers:دفعات الأساتذة").Select(row => row["parentId"]).Concat(TabAnalysisRows("charges").Select(row => row["teacherId"])).ToHashSet();

        // ToDictionary throws if two articles share an id.
        Dictionary<string, DataRecord> articlesById = Rows("articles").ToDictionary(row => TabId(row));
        decimal soldCost = 0; int estimatedCostLines = 0; int missingCostLines = 0;
        HashSet<string> saleIds = salesRows.Select(TabId).ToHashSet();
        // Only lines whose parent sale survived the cancellation filter contribute to the cost.
        List<DataRecord> soldLines = Rows("lines:sales").Where(row => saleIds.Contains(row["parentId"])).ToList();
        foreach (DataRecord line in soldLines)
        {
            decimal unitCost;
            // The cost price stored on the line wins. The article's current buy price is only a
            // fallback, and it marks the profit as estimated.
            if (!string.IsNullOrWhiteSpace(line["costPrice"])) unitCost = TabNumber(line["costPrice"]);
            else if (articlesById.TryGetValue(line["articleId"], out DataRecord? article) && !string.IsNullOrWhiteSpace(article["buyPrice"]))
            {
                unitCost = TabNumber(article["buyPrice"]);
                estimatedCostLines++;
            }
            else
            {
                // A line with neither a line cost nor an article buy price adds nothing to
                // soldCost, so any profit shown would be overstated. The counter lets the profit
                // rows blank their amount further down.
                missingCostLines++;
                continue;
            }
            soldCost += unitCost * TabNumber(line["quantity"]);
        }
        // Each sale that has no line items counts as one more missing-cost entry, because its
        // total is added to sales with no cost to subtract.
        missingCostLines += salesRows.Count(row => !soldLines.Any(line => line["parentId"] == TabId(row)));
        decimal sales = salesRows.Sum(row => TabNumber(row["total"]));
        decimal losses = lossRows.Sum(row => TabNumber(row["value"]));
        // Profit is sales minus the cost of sold items minus losses. For example, sales 1000, cost
        // 600 and losses 50 give 350. It is not cash: the treasury figures come from cash
        // movements.
        decimal profit = sales - soldCost - losses;
        decimal salesReceipts = TabAnalysisRows("document-payments:sales").Where(row => !TabCancelled(row)).Sum(row => TabNumber(row["amount"]));
        // "ربح المبيعات" تحليل تشغيلي، أما "الخزينة" فيبقى دليل التدفق النقدي الفعلي.
        DateTime reference = toDate ?? fromDate ?? demoReferenceDate;
        List<DataRecord> rows;
        ModuleDefinition definition;

        if (index is 0 or 1 or 3 or 4)
        {
            List<(string Source, decimal Amount)> rowsData = new();
            if (index == 0)
            {
                rowsData.AddRange([("المداخيل النقدية", deposits), ("المصاريف النقدية", outgoingTotal), ("صافي الخزينة", deposits - outgoingTotal),
                    ("تأخر الدفع", TabGroupKeys.SelectMany(key => TabAnalysisRows("sessions:" + key)).Sum(row => TabNumber(row["amount"]))),
                    ("ربح المبيعات بعد تكلفة الأصناف", profit)]);
            }
            if (index == 1)
            {
                rowsData.AddRange([("صافي قيمة البيع", sales), ("تكلفة الأصناف المباعة", soldCost), ("الربح بعد تكلفة الأصناف والخسائر", profit),
                    (hasPeriod ? "القبض المسجل في الفترة" : "المدفوع الحالي", hasPeriod ? salesReceipts : salesRows.Sum(row => TabNumber(row["paid"]))),
                    ("الباقي الحالي للبيوع المختارة", salesRows.Sum(row => TabNumber(row["remaining"]))), ("الخسائر", lossRows.Sum(row => TabNumber(row["value"])))]);
            }
            if (index is 3 or 4)
            {
                // step - 6 gives days from reference-6 up to the reference itself, oldest first.
                // For a reference of 2024-05-10 the days run from 05-04 to 05-10.
                for (int step = 0; step < 7; step++)
                {
                    DateTime day = reference.AddDays(step - 6);
                    // Matching compares date strings exactly, so a movement date stored in any
                    // other format never lands on a day.
                    IEnumerable<DataRecord> dayMovements = movements.Where(row => row["date"] == day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    // Tab 4 sums student payments per day. Tab 3 gives net cash per day, deposits
                    // minus withdrawals.
                    decimal amount = index == 4
                        ? payments.Where(row => row["date"] == day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Sum(row => TabNumber(row["amount"]))
                        : dayMovements.Where(row => row["type"] == "إيداع").Sum(row => TabNumber(row["amount"])) - dayMovements.Where(row => row["type"] == "صرف").Sum(row => TabNumber(row["amount"]));
                    rowsData.Add((day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), amount));
                }
            }
            rows = rowsData.Select(item => TabRow(("source", item.Source), ("amount", TabMoney(item.Amount)))).ToList();
            // The order of checks matters: any missing cost hides the amount completely, and an
            // estimated cost only adds a note. Rows are matched by the word for profit in their
            // label, so renaming those labels changes which rows get this treatment.
            foreach (DataRecord row in rows.Where(row => row["source"].Contains("ربح") || row["source"].Contains("الربح")))
            {
                if (missingCostLines > 0)
                {
                    row["amount"] = "";
                    row["status"] = "غير قابل للحساب: " + missingCostLines + " بنود/مستندات بلا تكلفة شراء";
                }
                else if (estimatedCostLines > 0)
                {
                    row["status"] = "تقديري: " + estimatedCostLines + " بنود تستعمل سعر الشراء الحالي";
                }
                else
                {
                    row["status"] = "بعد تكلفة الأصناف والخسائر";
                }
            }
            definition = TabDefinition("analysis-bars", title, ("source", "البيان", "text"), ("amount", "المبلغ", "number"), ("status", "التوضيح", "text"));
        }
        else if (index is 2 or 8)
        {
            // Each expense row is cloned before adding display keys, so the source movement
            // records are left unchanged.
            rows = movements.Where(row => row["type"] == "صرف").Select(row =>
            {
                DataRecord clone = row.Clone();
                clone["source"] = row["cashbox"];
                clone["name"] = row["reason"];
                return clone;
            }).ToList();
            rows.AddRange(lossRows.Select(row => TabRow(("date", row["date"]), ("source", "خسارة"), ("name", row["article"]), ("amount", row["value"]))));
            definition = TabDefinition("analysis-expenses", title, ("date", "التاريخ", "date"), ("source", "المصدر", "text"), ("name", "البيان", "text"), ("amount", "المبلغ", "number"));
        }
        else if (index == 5)
        {
            // The group count uses all sessions with no period filter, while the payments total is
            // limited to the analysis range. Teachers are sorted by payments, highest first.
            rows = teacherRows.Select(teacher => TabRow(("name", teacher["name"]), ("subject", teacher["subject"]), ("groups", TabGroupKeys.SelectMany(key => Rows("sessions:" + key)).Count(row => row["teacherId"] == TabId(teacher)).ToString()),
                ("payments", Rows("gives").Where(row => TabInAnalysisRange(row) && row["parentId"] == TabId(teacher)).Sum(row => TabNumber(row["amount"])).ToString()))).OrderByDescending(row => TabNumber(row["payments"])).ToList();
            definition = TabDefinition("analysis-teachers", title, ("name", "الأستاذ", "text"), ("subject", "المادة", "text"), ("groups", "الأفواج", "number"), ("payments", "الدفعات", "number"));
        }
        else if (index == 6)
        {
            rows = TabAnalysisRows("absences");
            definition = TabRowDefinition("absences");
        }
        else if (index is 7 or 11)
        {
            rows = TabGroupKeys.SelectMany(key => TabAnalysisRows("sessions:" + key)).ToList();
            ModuleDefinition schedule = TabRowDefinition("teacher-schedule");
            // The schedule definition is copied with a date column appended, and the shared
            // definition is not modified.
            definition = schedule with { Fields = [.. schedule.Fields, new FieldDefinition("date", "التاريخ", "date")] };
        }
        else if (index == 9)
        {
            rows = movements.Select(row => TabRow(("date", row["date"]), ("source", row["cashbox"] + " • " + row["reason"]), (row["type"] == "إيداع" ? "incoming" : "outgoing", row["amount"]))).ToList();
            definition = TabDefinition("analysis-ledger", title, ("date", "التاريخ", "date"), ("source", "البيان", "text"), ("incoming", "داخل", "number"), ("outgoing", "خارج", "number"));
        }
        else if (index == 10)
        {
            rows = TabAnalysisRows("audit"); definition = TabRowDefinition("audit");
        }
        else if (index == 12)
        {
            // Only students who are continuing or awaiting permission are counted. A blank school
            // is grouped under "not specified".
            rows = studentRows.Where(row => row["status"] is "مستمر" or "في انتظار الإذن").GroupBy(row => string.IsNullOrWhiteSpace(row["school"]) ? "غير محدد" : row["school"])
                .Select(group => TabRow(("school", group.Key), ("count", group.Count().ToString()))).ToList();
            definition = TabDefinition("analysis-schools", title, ("school", "المؤسسة التعليمية", "text"), ("count", "عدد التلاميذ", "number"));
        }
        else if (index == 13)
        {
            // Payments are grouped by the yyyy-MM prefix of their date. Dates shorter than 7
            // characters fall into "not specified".
            rows = payments.GroupBy(row => row["date"].Length >= 7 ? row["date"][..7] : "غير محدد")
                .Select(group => TabRow(("month", group.Key), ("count", group.Count().ToString()), ("amount", TabMoney(group.Sum(row => TabNumber(row["amount"])))))).ToList();
            definition = TabDefinition("analysis-months", title, ("month", "الشهر", "text"), ("count", "الدفعات", "number"), ("amount", "المبلغ", "number"));
        }
        else if (index == 14)
        {
            rows = teacherRows.Where(row => row["status"] != "متوقف").ToList(); definition = TabRowDefinition("teachers");
        }
        else if (index == 15)
        {
            rows = TabAllAttendance().Where(row => TabInAnalysisRange(row) && row["status"] == "غياب").ToList(); definition = TabAttendanceDefinition("analysis-attendance");
        }
        else if (index == 16)
        {
            // The status check binds as a pattern, "مستمر" or "متخرج", and it applies together
            // with the active-id test.
            rows = studentRows.Where(row => activeStudentIds.Contains(row.Id.ToString()) && row["status"] is "مستمر" or "متخرج")
                .Select(row => TabRow(("code", row["code"]), ("name", row["name"]), ("school", row["school"]), ("groups", row["groups"]), ("payments", row["payments"]), ("status", row["status"]))).ToList();
            definition = TabDefinition("analysis-students", title, ("code", "الرمز", "text"), ("name", "التلميذ", "text"), ("school", "المؤسسة", "text"), ("groups", "الأفواج", "number"), ("payments", "الدفعات", "number"), ("status", "الحالة", "text"));
        }
        else
        {
            rows = TabGroupKeys.SelectMany(key => TabAnalysisRows("sessions:" + key)).ToList();
            definition = TabDefinition("analysis-groups", title, ("name", "الفوج/الدورة", "text"), ("type", "النوع", "text"), ("teacher", "الأستاذ", "text"),
                ("students", "التلاميذ", "number"), ("sessions", "الحصص", "number"), ("status", "الحالة", "text"));
        }
        // The state draws the period form, the notes on cost and the rows (PeriodLayout).
        analysis.index = index; analysis.title = title; analysis.definition = definition; analysis.rows = rows;
        analysis.fromValue = fromValue; analysis.toValue = toValue; analysis.yearValue = yearValue; analysis.reference = reference;
        analysis.hasPeriod = hasPeriod; analysis.payments = payments; analysis.saleIds = saleIds; analysis.soldLines = soldLines;
        analysis.activeStudentIds = activeStudentIds; analysis.activeGroupIds = activeGroupIds; analysis.activeTeacherIds = activeTeacherIds;
        analysis.estimatedCostLines = estimatedCostLines; analysis.missingCostLines = missingCostLines;
        Screen(title, analysis.PeriodLayout, true);
    }

#if UNJOINED
    private void TabList(string title, string dataModule, IEnumerable<DataRecord> source, string permissionModule, Action refresh, bool editable = true, bool allowAdd = false, DataRecord? parent = null, string? relation = null, ModuleDefinition? definition = null, Action? extraButtons = null, Action<DataRecord>? rowButtons = null)
    {
        List<DataRecord> records = source.ToList(); ModuleDefinition fields = definition ?? TabRowDefinition(dataModule);
        EnterRecordContext(permissionModule);
        Screen(title, () => RenderRecords(fields, records, null, primaryActions: allowAdd ? n => EditRecord(permissionModule, "إضافة", Array.Empty<MediaItem>(), item =>
        {
            // Relation fields are added before saving, so a new child record is stored already
            // linked to its parent.
            item.AddRange(TabRelationFields(parent, relation)); Store.SaveRecord(permissionModule, item, n.BaseDate);
            item["isNew"] = "1";
            refresh();
        }) : null, extraButtons: extraButtons, rowButtons: row => { if (editable) EditRecord(permissionModule, "تعديل", Array.Empty<MediaItem>(), item => { Store.SaveRecord(permissionModule, item, row.Date); refresh(); }, row, true); rowButtons?.Invoke(row); }, selectionHandMode: GoodsUnitPrice.IsAllowed(permissionModule), selectedActionModules: TabContextActionModules(dataModule), onSelectionChanged: _ => refresh()), true);
    }
#else
    private void TabList(string title, string dataModule, IEnumerable<DataRecord> source, string permissionModule, Action refresh, bool editable = true, bool allowAdd = false, DataRecord? parent = null, string? relation = null, ModuleDefinition? definition = null, Action? extraButtons = null, Action<DataRecord>? rowButtons = null)
    {
        List<DataRecord> records = source.ToList(); ModuleDefinition fields = definition ?? TabRowDefinition(dataModule);
        EnterRecordContext(permissionModule);
        Screen(title, () => ListForm(parent, dataModule, records, fields, permissionModule, dataModule, refresh, allowAdd, editable, title, relation, rowButtons, extraButtons), true);
    }
#endif
    /// <summary>
    /// Returns false after opening a picker. Once a record is picked, the tab is reopened with that
    /// record.
    /// </summary>
    private bool TabRequireSelection(string module, DataRecord? selected, int index) { if (selected != null) return true; TabPickRecord(module, "اختر السجل لعرض البيانات التابعة", record => ShowTab(module, record, index)); return false; }
    private void TabPickRecord(string module, string title, Action<DataRecord> picked)
    {
        List<DataRecord> records = Rows(module);
        Screen(title, () => RenderRecords(TabRowDefinition(module), records, picked), true);
    }
    private void TabPickGroup(Action<(string Module, DataRecord Record)> picked)
    {
        Screen("اختيار فوج/دورة", () => { foreach (string key in TabGroupKeys) ActionButton(ModuleCatalog.Find(key).TitleAr, () => TabPickRecord(key, "اختيار فوج/دورة", record => picked((key, record))), null); }, true);
    }
    private List<DataRecord> TabScoped(string module, DataRecord parent)
    {
        // A row belongs to the parent if any of several id columns matches the parent id.
        // Rotation, monthly-group and formation modules also accept group membership.
        return Rows(module).Where(row => row["parentId"] == TabId(parent) || row["teacherId"] == TabId(parent) || row["employeeId"] == TabId(parent)
            || row["groupId"] == TabId(parent) || row["targetId"] == TabId(parent) || row["sessionId"] == TabId(parent) || row["extraSessionId"] == TabId(parent)
            || ((module.Contains("rotations") || module.Contains("monthly-groups") || module.Contains("formations")) && LearningStockWorkspaces.BelongsToGroup(row, parent))).ToList();
    }
    private List<DataRecord> TabRelated(DataRecord parent, string relation, string module, bool outgoing = true)
    {
        // Related records are kept only if they are also in the module's visible rows, so links to
        // rows hidden by Rows are dropped.
        HashSet<long> allowed = Rows(module).Select(row => row.Id).ToHashSet();
        return Store.GetRelated(parent.Id, relation, module, outgoing).Where(row => allowed.Contains(row.Id)).ToList();
    }
    /// <summary>
    /// Attendance is gathered from every group kind plus extra sessions.
    /// </summary>
    private List<DataRecord> TabAllAttendance() => TabGroupKeys.Append("extra-sessions").SelectMany(key => Rows("attendance:" + key)).ToList();
}
