/*
 * Seeds, counts and removes a complete set of sample school records, such as students, staff,
 * groups, accounts, cashboxes and the operations that link them, all marked with one shared tag so
 * they can be told apart from real data. The sample generators build records in memory, and Merge
 * writes them into each module by matching on the "code" field. The scenario builders then read
 * the stored records back and link them with AddRelation, so they must run after the base modules
 * are merged. Settings in the store record whether seeding was done, suppressed or undone, and
 * Load and Remove each finish with a single Save.
 */
using System.Globalization;

namespace BraveVio;

internal static class DemoDataSeeder
{
    /// <summary>
    /// IsDemo recognises demo records only by this value in their "demoTag" field, so changing it
    /// would leave earlier demo records unrecognised by Current, Merge and Remove.
    /// </summary>
    internal const string Tag = "MIVABEX-DEMO-V1";
    /// <summary>
    /// EnsureForEmptyDatabase reloads whenever the stored "demoDataVersion" is below this number,
    /// so raising it makes existing installs reseed once.
    /// </summary>
    private const int CurrentDataVersion = 7;
    /// <summary>
    /// Load stamps this setting with the current time, and EnsureForEmptyDatabase reloads while it
    /// is missing, even if the version and counts are already current.
    /// </summary>
    private const string DecisionKey = "demoDataDecisionV7";
    /// <summary>
    /// Remove sets this to "true" so that automatic seeding stops, and Load sets it back to
    /// "false".
    /// </summary>
    internal const string SuppressionKey = "demoDataSuppressed";
    /// <summary>
    /// Every scenario date is computed from this fixed value instead of the clock, so repeated
    /// loads write identical dates and Merge overwrites matching demo records with the same
    /// content.
    /// </summary>
    internal static readonly DateTime ScenarioDate = new(2026, 2, 15);
    /// <summary>
    /// Lists the modules that scenario records are written to; Current and Remove add them up as
    /// the "operations" count. Demo records in a module that appears neither here nor in
    /// AllDemoModules are not counted, and Remove leaves them in place.
    /// </summary>
    private static readonly string[] OperationModules =
    [
        "registrations", "sessions:rotations", "group-payments:rotations", "programmes:rotations",
        "attendance:rotations", "student-payments", "teachers:دفعات الأساتذة", "employees:الحضور",
        "employees:الدفعات", "absences", "cashbox-movements", "cashbox-transfers", "reception", "monthly-groups",
        "formations", "extra-sessions", "sessions:monthly-groups", "sessions:formations",
        "sessions:extra-sessions", "programmes:monthly-groups", "programmes:formations",
        "programmes:extra-sessions", "attendance:monthly-groups", "attendance:formations",
        "attendance:extra-sessions", "group-payments:monthly-groups", "group-payments:formations",
        "group-payments:extra-sessions", "late:rotations", "late:monthly-groups", "late:formations",
        "late:extra-sessions", "payment-reminders", "events", "notifications", "charges", "credits",
        "credit-movements", "cash-supplies", "cash-withdrawals", "articles", "purchases", "sales", "invoices",
        "losses", "lines:purchases", "lines:sales", "lines:invoices", "document-payments:purchases",
        "document-payments:sales", "teachers:دفعات إضافية", "badges", "photo-scanner", "library",
        "library-loans", "rooms", "room-bookings", "sms", "vouchers", "room-schedule", "student-exits",
        "student-journal", "agenda", "access-control", "internal-rules", "internal-rules:شروط الوصل",
        "archive", "audit", "student-insurance", "student-archive", "teachers:الدفعات الشهرية",
        "teachers:تفاصيل الدفعات", "teachers:المصاريف", "teachers:حالة الأستاذ", "employees:الحضور اليومي",
        "employees:الحضور الشهري", "rotations:الرصيد", "rotations:تأخر الحصص الإضافية",
        "monthly-groups:الإعفاءات", "monthly-groups:تذكير الدفعات", "formations:الدورة التالية",
        "formations:حالة الدورة", "programmes:waiting-list", "waiting-list:أفواج الانتظار",
        "waiting-list:الدورات المنتظرة", "waiting-list:حالة الدورة"
    ];
    /// <summary>
    /// Holds the five base modules, then the first ten operation modules, then departments, users
    /// and cashboxes, then the remaining operation modules, so every OperationModules entry appears
    /// exactly once.
    /// </summary>
    private static readonly string[] AllDemoModules =
    [
        "students", "teachers", "employees", "rotations", "waiting-list",
        .. OperationModules[..10], "departments", "users", "cashboxes", .. OperationModules[10..]
    ];

    /// <summary>
    /// Called on startup-style paths. It does nothing when the user has suppressed demo data or
    /// when the current version is fully present. Otherwise it runs a full Load, which also saves
    /// the store.
    /// </summary>
    internal static void EnsureForEmptyDatabase(DataStore store)
    {
        // The comparison ignores case, so "True" and "TRUE" also suppress seeding; any other
        // value, or a missing key, lets the checks below run.
        if (store.Data.Settings.TryGetValue(SuppressionKey, out var suppressed)
            && suppressed.Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // A missing or non-numeric version counts as 0, which is always below CurrentDataVersion
        // and so forces a reload.
        var version = int.TryParse(store.Data.Settings.GetValueOrDefault("demoDataVersion"), out var parsed)
            ? parsed
            : 0;
        var summary = Current(store);
        // These minimums match what the generators produce: 50 students, 7 teachers, 5 employees,
        // one group per teacher up to 7, 10 waiting entries and 5 cashboxes. If any demo record
        // has been deleted, the data counts as incomplete and is merged again.
        var complete = summary.Students >= 50 && summary.Teachers >= 7 && summary.Employees >= 5
            && summary.Groups >= 7 && summary.Waiting >= 10 && summary.Cashboxes >= 5;
        // All three conditions must hold to skip reloading; failing any one of them leads to Load.
        if (version >= CurrentDataVersion && complete
            && store.Data.Settings.ContainsKey(DecisionKey))
        {
            return;
        }
        // Load writes this key again before saving, so this early write only matters if Load
        // throws before reaching Save.
        store.Data.Settings[DecisionKey] = DateTime.Now.ToString("O", CultureInfo.InvariantCulture);
        Load(store);
    }

    /// <summary>
    /// Runs in a fixed order because later generators read earlier results back from the store.
    /// Groups need the demo teachers, and waiting entries need the students and groups. The
    /// scenario builders need all of these and the cashboxes. The counts in the returned summary
    /// are records newly added, so a reload over an existing demo set reports mostly zeros.
    /// </summary>
    internal static DemoDataSummary Load(DataStore store)
    {
        var students = Merge(store, "students", StudentSamples());
        var teachers = Merge(store, "teachers", TeacherSamples());
        var employees = Merge(store, "employees", EmployeeSamples());
        // Departments are merged, but their added count is not part of the summary.
        Merge(store, "departments", DepartmentSamples());
        var users = Merge(store, "users", UserSamples());
        var groups = Merge(store, "rotations", GroupSamples(store));
        var waiting = Merge(store, "waiting-list", WaitingSamples(store));
        var cashboxes = Merge(store, "cashboxes", CashboxSamples());
        // Sums the records added by the two local scenario builders and by
        // MidYearDemoScenario.Build, in that order.
        var operations = BuildLinkedScenario(store) + BuildCashboxScenario(store)
            + MidYearDemoScenario.Build(store);
        // Deletes only records tagged as demo from this rotations sub-module; untagged records
        // there are kept.
        RemoveFrom(store, "rotations:كل التدويرات");
        store.Data.Settings[DecisionKey] = DateTime.Now.ToString("O", CultureInfo.InvariantCulture);
        store.Data.Settings["demoDataVersion"] = CurrentDataVersion.ToString(CultureInfo.InvariantCulture);
        // Clears any earlier suppression from Remove, so EnsureForEmptyDatabase resumes its
        // checks.
        store.Data.Settings[SuppressionKey] = "false";
        store.Data.Settings["schoolDataMode"] = "demo";
        store.Data.Settings["demoScenarioDate"] = ScenarioDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        store.Data.Settings["demoSchoolYear"] = "2025/2026";
        store.Data.Settings["demoDataLastLoaded"] = DateTime.Now.ToString("O", CultureInfo.InvariantCulture);
        // The single Save at the end persists the settings above along with every merged module.
        store.Save();
        return new DemoDataSummary(students, teachers, employees, groups, waiting, cashboxes, users, operations);
    }

    /// <summary>
    /// Deletes every tagged record from each module in AllDemoModules, records the removal in
    /// settings and suppresses automatic reseeding. The summary counts records removed rather than
    /// records remaining.
    /// </summary>
    internal static DemoDataSummary Remove(DataStore store)
    {
        // ToDictionary needs each module key to be unique in AllDemoModules; a repeated entry
        // would make it throw before anything is removed.
        var removed = AllDemoModules.ToDictionary(module => module, module => RemoveFrom(store, module));
        store.Data.Settings[DecisionKey] = DateTime.Now.ToString("O", CultureInfo.InvariantCulture);
        store.Data.Settings["demoDataVersion"] = "0";
        store.Data.Settings[SuppressionKey] = "true";
        store.Data.Settings["schoolDataMode"] = "empty";
        store.Data.Settings["demoDataLastRemoved"] = DateTime.Now.ToString("O", CultureInfo.InvariantCulture);
        store.Save();
        // The operations figure adds up only the OperationModules entries, so departments removed
        // here appear in no field of the summary.
        return new DemoDataSummary(
            removed["students"], removed["teachers"], removed["employees"], removed["rotations"],
            removed["waiting-list"], removed["cashboxes"], removed["users"],
            OperationModules.Sum(module => removed[module]));
    }

    /// <summary>
    /// Counts the tagged records currently in each module, in the same field order as the summaries
    /// that Load and Remove return. The operations figure adds up every OperationModules entry.
    /// </summary>
    internal static DemoDataSummary Current(DataStore store) => new(
        store.GetRecords("students").Count(IsDemo),
        store.GetRecords("teachers").Count(IsDemo),
        store.GetRecords("employees").Count(IsDemo),
        store.GetRecords("rotations").Count(IsDemo),
        store.GetRecords("waiting-list").Count(IsDemo),
        store.GetRecords("cashboxes").Count(IsDemo),
        store.GetRecords("users").Count(IsDemo),
        OperationModules.Sum(module => store.GetRecords(module).Count(IsDemo)));

    /// <summary>
    /// Returns a list built separately from the store's record collection, holding only the tagged
    /// records of the given module.
    /// </summary>
    internal static IReadOnlyList<DataRecord> Records(DataStore store, string moduleKey)
        => store.GetRecords(moduleKey).Where(IsDemo).ToList();

    /// <summary>
    /// Matching ignores case, so a tag stored in different casing still counts as demo data.
    /// </summary>
    internal static bool IsDemo(DataRecord record)
        => record["demoTag"].Equals(Tag, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Upserts samples by "code", compared without regard to case. A match that is tagged demo gets
    /// a case-insensitive copy of the sample's values but keeps its own record object, and so its
    /// existing Id. A match that is not tagged demo is left alone and the sample is dropped.
    /// Samples with no match are appended. Only appended samples count toward the result.
    /// </summary>
    internal static int Merge(DataStore store, string moduleKey, IEnumerable<DataRecord> samples)
    {
        var existing = store.GetRecords(moduleKey);
        var added = 0;
        var changed = false;
        foreach (var sample in samples)
        {
            // Samples added earlier in this loop are part of existing, so a repeated code within
            // one batch overwrites the record added first instead of adding a second one.
            var current = existing.FirstOrDefault(item => item["code"].Equals(
                sample["code"], StringComparison.OrdinalIgnoreCase));
            if (current is not null)
            {
                // A real record that already uses a demo code takes precedence; the sample is
                // neither added nor applied.
                if (!IsDemo(current))
                {
                    continue;
                }
                // The existing object keeps its identity, so its Id and any relations that point
                // to it survive a reload. Callers therefore read records back from the store
                // rather than using the sample objects.
                current.Values = new Dictionary<string, string>(sample.Values,
                    StringComparer.OrdinalIgnoreCase);
                changed = true;
                continue;
            }
            existing.Add(sample);
            added++;
            changed = true;
        }
        // When every sample was skipped, SetRecords is not called, so the module stays exactly as
        // it was.
        if (changed)
        {
            store.SetRecords(moduleKey, existing);
        }
        // Updated records are not counted. For example, reloading 50 existing demo students
        // returns 0.
        return added;
    }

    /// <summary>
    /// Returns how many tagged records were present; the module is rewritten without them only when
    /// that count is above zero.
    /// </summary>
    private static int RemoveFrom(DataStore store, string moduleKey)
    {
        var records = store.GetRecords(moduleKey);
        var count = records.Count(IsDemo);
        // When no demo records are present, the store is left untouched.
        if (count > 0)
        {
            store.SetRecords(moduleKey, records.Where(item => !IsDemo(item)).ToList());
        }
        return count;
    }

    /// <summary>
    /// Builds a tagged record from key and value pairs applied in order, so a later pair with the
    /// same key wins.
    /// </summary>
    internal static DataRecord Record(params (string key, string value)[] values)
    {
        var record = new DataRecord();
        foreach (var (key, value) in values)
        {
            record[key] = value;
        }
        // The tag is set after the caller's pairs, so a "demoTag" pair passed in cannot override
        // it.
        record["demoTag"] = Tag;
        // The default note is used only when the caller gave no note or a blank one.
        if (string.IsNullOrWhiteSpace(record["note"]))
        {
            record["note"] = "بيانات تجريبية فقط — يمكن حذفها من قائمة بيانات التجربة.";
        }
        return record;
    }

    /// <summary>
    /// Yields 50 students numbered 1 to 50. Their registration date is five months before
    /// ScenarioDate, and names, levels and birth parts all cycle by index.
    /// </summary>
    private static IEnumerable<DataRecord> StudentSamples()
    {
        var registrationDate = ScenarioDate.AddMonths(-5).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        string[] lastNames =
        [
            "بن علي", "قاسمي", "عيساوي", "بوزيد", "منصوري", "شريف", "حمودي", "سعيدي", "مزيان", "زيتوني",
            "فرحات", "قدور", "براهيمي", "عباسي", "موساوي", "بوعزة", "حمدان"
        ];
        string[] firstNames =
        [
            "سلمى", "ياسين", "مريم", "عبد الرحمن", "نور الهدى", "إلياس", "آية", "أنس", "سارة", "محمد أمين",
            "لينا", "أيوب", "إكرام", "حمزة", "رؤى", "بلال", "دعاء", "ريان", "جنى", "إسحاق"
        ];
        string[] levels =
        [
            "الثانية متوسط", "الثالثة متوسط", "الرابعة متوسط", "الأولى ثانوي", "الثانية ثانوي"
        ];
        for (var index = 1; index <= 50; index++)
        {
            var suffix = index.ToString("000", CultureInfo.InvariantCulture);
            // Since 17 last names and 20 first names cycle independently, the name pairs vary. For
            // example, index 18 takes last name 0 and first name 17.
            var lastName = lastNames[(index - 1) % lastNames.Length];
            var firstName = firstNames[(index - 1) % firstNames.Length];
            // The year cycles over five values from 2010. The month falls in 1 to 12 and the day
            // in 1 to 27, so every generated birth string is a valid calendar date.
            var year = 2010 + index % 5;
            var month = 1 + index % 12;
            var day = 1 + index % 27;
            yield return Student(suffix, lastName, firstName,
                $"{year:0000}-{month:00}-{day:00}", levels[(index - 1) % levels.Length],
                $"ولي {lastName}", $"0000 300 {suffix}", registrationDate);
        }
    }

    /// <summary>
    /// Student codes use the suffix, so index 7 gives "DEMO-STU-007" and file "DEMO-F-007". The
    /// parent phone ends in the same suffix, and the own-phone fields are left empty.
    /// </summary>
    private static DataRecord Student(
        string suffix, string lastName, string firstName, string birth, string level, string parent,
        string parentPhone, string registrationDate)
        => Record(
            ("code", $"DEMO-STU-{suffix}"), ("file", $"DEMO-F-{suffix}"),
            ("name", $"{lastName} {firstName}"), ("lastName", lastName), ("firstName", firstName),
            ("birth", birth), ("birthPlace", "مدينة تجريبية"), ("level", level),
            ("registrationDate", registrationDate),
            ("phone", ""), ("otherPhone", ""), ("parent", parent), ("parentPhone", parentPhone),
            ("school", "مؤسسة تعليمية تجريبية"), ("address", "عنوان تجريبي"), ("exempt", "لا"),
            ("badgeCount", "0"), ("status", "نشط"));

    /// <summary>
    /// Yields the seven demo teachers, one subject each, with a per-teacher fee. Their code order
    /// is the order GroupSamples uses to assign teachers to groups.
    /// </summary>
    private static IEnumerable<DataRecord> TeacherSamples()
    {
        var registrationDate = ScenarioDate.AddMonths(-5).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        yield return Teacher("001", "مرابط", "سمية", "الرياضيات", "2500", registrationDate);
        yield return Teacher("002", "زروقي", "خالد", "العلوم الفيزيائية", "2500", registrationDate);
        yield return Teacher("003", "بلقاسم", "نادية", "اللغة العربية", "2200", registrationDate);
        yield return Teacher("004", "عماري", "وليد", "اللغة الإنجليزية", "2300", registrationDate);
        yield return Teacher("005", "رحماني", "أسماء", "علوم الطبيعة والحياة", "2400", registrationDate);
        yield return Teacher("006", "بن يوسف", "أمين", "اللغة الفرنسية", "2300", registrationDate);
        yield return Teacher("007", "صالح", "ريم", "الإعلام الآلي", "2600", registrationDate);
    }

    private static DataRecord Teacher(
        string suffix, string lastName, string firstName, string subject, string fee,
        string registrationDate)
        => Record(
            ("code", $"DEMO-TCH-{suffix}"), ("name", $"{lastName} {firstName}"),
            ("lastName", lastName), ("firstName", firstName), ("birth", "1988-01-01"),
            ("registrationDate", registrationDate),
            ("subject", subject), ("phone", $"0000 100 {suffix}"), ("address", "عنوان تجريبي"),
            ("ccp", "حساب تجريبي"), ("fee", fee), ("status", "نشط"));

    private static IEnumerable<DataRecord> EmployeeSamples()
    {
        yield return Employee("001", "موساوي", "حكيم", "مسؤول الاستقبال", "45000");
        yield return Employee("002", "ناصري", "إيمان", "سكرتيرة", "42000");
        yield return Employee("003", "خليفي", "رضا", "عون إدارة", "38000");
        yield return Employee("004", "بوعلام", "حنان", "عاملة نظافة", "32000");
        yield return Employee("005", "فرحات", "عبد النور", "مدير إداري", "60000");
    }

    /// <summary>
    /// The start date is two years before ScenarioDate. The salary string is parsed later as a
    /// decimal for employee payment relations, so it must stay numeric.
    /// </summary>
    private static DataRecord Employee(string suffix, string lastName, string firstName, string job, string salary)
        => Record(("code", $"DEMO-EMP-{suffix}"), ("name", $"{lastName} {firstName}"),
            ("lastName", lastName), ("firstName", firstName), ("birth", "1990-01-01"), ("job", job),
            ("phone", $"0000 200 {suffix}"), ("address", "عنوان تجريبي"),
            ("start", ScenarioDate.AddYears(-2).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("salary", salary), ("status", "نشط"));

    /// <summary>
    /// The module lists of the first three departments are written out again, word for word, in
    /// UserSamples; neither list is derived from the other.
    /// </summary>
    private static IEnumerable<DataRecord> DepartmentSamples()
    {
        yield return Department("DEMO-DEP-FIN", "FIN", "الإدارة المالية", "ناصري إيمان",
            ["charges","credits","cash-movements","amounts","cashboxes","sales","purchases","invoices","vouchers","analysis"]);
        yield return Department("DEMO-DEP-REG", "REG", "مصلحة التسجيل", "موساوي حكيم",
            ["reception","registrations","students","rotations","monthly-groups","formations","waiting-list","notifications"]);
        yield return Department("DEMO-DEP-ADM", "OFF", "الإدارة العامة", "خليفي رضا",
            ["employees","teachers","events","notifications","absences","rooms","library","internal-rules"]);
        // This department is granted every module key in ModuleCatalog.All, whatever that catalog
        // contains when Load runs.
        yield return Department("DEMO-DEP-DIR", "DIR", "المديرية العامة", "فرحات عبد النور",
            ModuleCatalog.All.Select(module => module.Key).ToArray());
    }

    /// <summary>
    /// Department records put the short code in "code" and the demo identifier in "demoCode". Merge
    /// therefore matches departments on the short code, and an untagged department with the same
    /// short code blocks the sample.
    /// </summary>
    private static DataRecord Department(
        string demoCode, string code, string name, string manager, IReadOnlyList<string> modules)
    {
        var record = Record(
            ("code", code), ("demoCode", demoCode), ("name", name), ("manager", manager),
            ("status", "نشط"), ("permissions", string.Join(',', modules)));
        // "permissions" keeps the raw module keys joined by commas, while "permissionTree" stores
        // each key mapped through PermissionCatalog.ModuleKey, one per line.
        record["permissionTree"] = string.Join(Environment.NewLine, modules.Select(PermissionCatalog.ModuleKey));
        return record;
    }

    /// <summary>The demo accounts that UserSamples writes, in the same order.</summary>
    internal static readonly (string User, string Password)[] Accounts =
        [("finance", "finance123"), ("registration", "register123"), ("office", "office123"), ("director", "director123")];

    /// <summary>
    /// Yields one user per department in the order of Accounts. Each user's extras add cashbox,
    /// export, backup or audit rights on top of its module list.
    /// </summary>
    private static IEnumerable<DataRecord> UserSamples()
    {
        yield return User("DEMO-USR-FIN", "finance", "finance123", "ناصري إيمان", "مسؤولة مالية", "الإدارة المالية",
            ["charges","credits","cash-movements","amounts","cashboxes","sales","purchases","invoices","vouchers","analysis"],
            ["cashbox:view-all", "cashbox:deposit", "cashbox:spend", "cashbox:transfer", "export"]);
        yield return User("DEMO-USR-REG", "registration", "register123", "موساوي حكيم", "مسؤول التسجيل", "مصلحة التسجيل",
            ["reception","registrations","students","rotations","monthly-groups","formations","waiting-list","notifications"],
            ["cashbox:deposit"]);
        yield return User("DEMO-USR-OFF", "office", "office123", "خليفي رضا", "إداري دون صلاحيات مالية", "الإدارة العامة",
            ["employees","teachers","events","notifications","absences","rooms","library","internal-rules"], []);
        yield return User("DEMO-USR-DIR", "director", "director123", "فرحات عبد النور", "المدير العام", "المديرية العامة",
            ModuleCatalog.All.Select(module => module.Key).ToArray(),
            ["cashbox:manage", "cashbox:view-all", "cashbox:deposit", "cashbox:spend", "cashbox:transfer", "cashbox:approve", "backup", "export", "audit"]);
    }

    /// <summary>
    /// Builds a user record with three permission views: the raw module list, the raw extras list,
    /// and a tree that holds mapped module keys followed by each extra with an "extra:" prefix.
    /// </summary>
    private static DataRecord User(
        string demoCode, string username, string password, string displayName, string role, string department,
        IReadOnlyList<string> modules, IReadOnlyList<string> extras)
    {
        // With empty extras, as for the office user, the tree holds only module entries and
        // "extraPermissions" becomes an empty string.
        var permissions = modules.Select(PermissionCatalog.ModuleKey)
            .Concat(extras.Select(extra => $"extra:{extra}"));
        return Record(
            ("code", demoCode), ("username", username), ("password", password), ("displayName", displayName),
            ("role", role), ("department", department), ("active", "نعم"),
            ("permissions", string.Join(',', modules)),
            ("permissionTree", string.Join(Environment.NewLine, permissions)),
            ("extraPermissions", string.Join(',', extras)));
    }

    /// <summary>
    /// Yields the main box and four sub-boxes. Each sub-box names the main box's display name as
    /// its parent, and each box lists by account name who may view, deposit, spend or transfer.
    /// </summary>
    private static IEnumerable<DataRecord> CashboxSamples()
    {
        yield return Cashbox("001", "MAIN", "الصندوق الرئيسي", "رئيسي", "", "director", "100000",
            "نعم", "director,finance", "director,finance", "director", "director,finance");
        yield return Cashbox("002", "FIN", "صندوق المالية", "فرعي مالي", "الصندوق الرئيسي", "finance", "30000",
            "نعم", "director,finance", "director,finance", "director,finance", "director,finance");
        // This is the only box whose spending flag differs from the others and whose spend-user
        // list is empty.
        yield return Cashbox("003", "REG", "صندوق تحصيل التسجيل", "فرعي تحصيل", "الصندوق الرئيسي", "finance", "10000",
            "لا", "director,finance,registration", "director,finance,registration", "", "director,finance");
        yield return Cashbox("004", "ADM", "صندوق الإدارة", "فرعي إداري", "الصندوق الرئيسي", "director", "15000",
            "نعم", "director,finance", "director,finance", "director", "director,finance");
        yield return Cashbox("005", "DIR", "صندوق المدير العام", "مدير عام", "الصندوق الرئيسي", "director", "25000",
            "نعم", "director,finance", "director", "director", "director");
    }

    /// <summary>
    /// Cashbox records put the short code in "code" and the demo identifier in "demoCode", so
    /// BuildCashboxScenario looks boxes up by the short code. The same custodian fills three
    /// custodian fields. The function, receive sources and transfer targets depend only on whether
    /// the code is REG, MAIN or another value.
    /// </summary>
    private static DataRecord Cashbox(
        string suffix, string code, string name, string type, string parent, string custodian, string openingBalance,
        string spendingAllowed, string viewUsers, string depositUsers, string spendUsers, string transferUsers)
        => Record(
            ("code", code), ("demoCode", $"DEMO-BOX-{suffix}"), ("name", name), ("type", type),
            ("parent", parent),
            ("custodian", custodian), ("custodianUser", custodian), ("custodianRef", custodian),
            ("custodianType", "حساب"), ("custodianName", custodian == "director" ? "المدير العام" : custodian),
            ("function", code == "REG" ? "التسجيلات" : code == "MAIN" ? "صندوق رئيسي" : "مدفوعات التلاميذ"),
            ("receiveSources", code == "REG" ? "student-payments,registrations" : code == "MAIN" ? "external" : "student-payments"),
            ("transferTargets", code == "MAIN" ? "FIN,REG,ADM,DIR" : "MAIN"),
            ("openingBalance", openingBalance), ("spendingAllowed", spendingAllowed),
            ("viewUsers", viewUsers), ("depositUsers", depositUsers), ("spendUsers", spendUsers),
            ("transferUsers", transferUsers), ("status", "نشط"));

    /// <summary>
    /// Builds one group per demo teacher in code order, at most seven. It relies on teachers having
    /// been merged into the store first.
    /// </summary>
    private static IEnumerable<DataRecord> GroupSamples(DataStore store)
    {
        // With no demo teachers in the store, the loop below yields nothing.
        var teachers = store.GetRecords("teachers").Where(IsDemo).OrderBy(record => record["code"]).ToList();
        string[] levels =
        [
            "الثانية متوسط", "الثالثة متوسط", "الرابعة متوسط", "الأولى ثانوي", "الثانية ثانوي",
            "الرابعة متوسط", "الأولى ثانوي"
        ];
        string[] days =
        [
            "السبت", "الأحد", "الاثنين", "الثلاثاء", "الأربعاء", "الخميس", "الجمعة"
        ];
        for (var index = 0; index < Math.Min(7, teachers.Count); index++)
        {
            var teacher = teachers[index];
            var suffix = (index + 1).ToString("000", CultureInfo.InvariantCulture);
            // Even indexes get one session a week and odd indexes two, and each rotation holds
            // four times the weekly count: 4 or 8 sessions.
            var sessions = index % 2 == 0 ? 1 : 2;
            // For index 3: the fee is 2800, and since 3 % 3 == 0 the teacher is on the fixed mode
            // with 1500 paid per session. Indexes 1, 2, 4 and 5 use a percentage value of 35
            // instead. Planned sizes of 6 for the first five groups and 5 for the last two add up
            // to the 40 students linked in BuildLinkedScenario.
            yield return Record(
                ("code", $"DEMO-GRP-{suffix}"), ("name", $"فوج {teacher["subject"]} {levels[index]}"),
                ("teacher", teacher["name"]), ("module", teacher["subject"]), ("level", levels[index]),
                ("duration", "2"), ("sessionsPerWeek", sessions.ToString(CultureInfo.InvariantCulture)),
                ("sessionsPerRotation", (sessions * 4).ToString(CultureInfo.InvariantCulture)),
                ("fee", (2500 + index * 100).ToString(CultureInfo.InvariantCulture)),
                ("teacherFee", (index % 3 == 0 ? 1200 + index * 100 : 35).ToString(CultureInfo.InvariantCulture)),
                ("teacherPayMode", index % 3 == 0 ? "ثابت" : "نسبة مئوية"),
                ("payBySession", index % 3 == 0 ? "نعم" : "لا"),
                ("department", "الفرع الرئيسي"), ("day", days[index]), ("students", index < 5 ? "6" : "5"),
                ("status", "نشط"), ("paused", "لا"));
        }
    }

    /// <summary>
    /// Creates ten waiting-list entries for demo students 41 to 50. Entry n is dated n-1 days
    /// before ScenarioDate and requests a group chosen in rotation.
    /// </summary>
    private static IEnumerable<DataRecord> WaitingSamples(DataStore store)
    {
        // Students are sorted by code, and the first 40 are skipped because BuildLinkedScenario
        // registers those into groups.
        var students = store.GetRecords("students").Where(IsDemo)
            .OrderBy(record => record["code"]).Skip(40).Take(10).ToList();
        var groups = store.GetRecords("rotations").Where(IsDemo).OrderBy(record => record["code"]).ToList();
        for (var index = 0; index < students.Count; index++)
        {
            var student = students[index];
            // If the store has no demo groups while students exist, the modulo divides by zero and
            // throws.
            var group = groups[index % groups.Count];
            var suffix = (index + 1).ToString("000", CultureInfo.InvariantCulture);
            // The first seven entries still wait with "remaining" set to 2, and the last three
            // carry remaining 0 and the other status.
            yield return Record(
                ("code", $"DEMO-WAIT-{suffix}"),
                ("date", ScenarioDate.AddDays(-index).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                ("name", student["name"]), ("phone", student["parentPhone"]),
                ("requested", group["name"]), ("teacher", group["teacher"]), ("fee", group["fee"]),
                ("remaining", index < 7 ? "2" : "0"),
                ("studentCode", student["code"]),
                ("status", index < 7 ? "قيد الانتظار" : "جاهز للإطلاق"));
        }
    }

    /// <summary>
    /// Creates the linked operations for the first 40 students and for the teachers and employees.
    /// Each module is merged first and then read back by code, so that relations use stored Ids. It
    /// returns the total number of newly added records.
    /// </summary>
    private static int BuildLinkedScenario(DataStore store)
    {
        var added = 0;
        var students = store.GetRecords("students").Where(IsDemo).OrderBy(record => record["code"]).ToList();
        var teachers = store.GetRecords("teachers").Where(IsDemo).OrderBy(record => record["code"]).ToList();
        var employees = store.GetRecords("employees").Where(IsDemo).OrderBy(record => record["code"]).ToList();
        var groups = store.GetRecords("rotations").Where(IsDemo).OrderBy(record => record["code"]).ToList();
        var waitingList = store.GetRecords("waiting-list").Where(IsDemo).OrderBy(record => record["code"]).ToList();
        // Pairs student i with group i % count. With 7 groups, groups 1 to 5 each receive 6
        // students and groups 6 and 7 receive 5, which matches the sizes written by GroupSamples.
        var activeStudents = students.Take(40).ToList();
        var pairs = activeStudents.Select((student, index) => (
            student, group: groups[index % groups.Count], index)).ToList();
        // The registration date is five months before ScenarioDate plus i % 20 days. A discount of
        // 100 applies when i % 9 == 0, that is, for indexes 0, 9, 18, 27 and 36.
        var registrations = pairs.Select(item => Record(
            ("code", $"DEMO-REG-{item.index + 1:000}"), ("number", $"INS-DEMO-{item.index + 1:000}"),
            ("student", item.student["name"]), ("group", item.group["name"]),
            ("date", ScenarioDate.AddMonths(-5).AddDays(item.index % 20).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("amount", "500"), ("discount", item.index % 9 == 0 ? "100" : "0"), ("status", "مسجل"),
            ("studentId", item.student.Id.ToString(CultureInfo.InvariantCulture)),
            ("targetId", item.group.Id.ToString(CultureInfo.InvariantCulture)),
            ("targetModule", "rotations"))).ToList();
        added += Merge(store, "registrations", registrations);
        // The dictionary indexers below throw if a demo code is missing, for example when an
        // untagged record already holds that code and Merge skipped the sample.
        var savedRegistrations = store.GetRecords("registrations").Where(IsDemo)
            .ToDictionary(record => record["code"]);
        // Each pair gets three relations: student to registration, carrying the 500 amount;
        // registration to group; and student directly to group.
        foreach (var item in pairs)
        {
            var registration = savedRegistrations[$"DEMO-REG-{item.index + 1:000}"];
            store.AddRelation(item.student.Id, registration.Id, "student-registration", 500,
                "مسجل", "سيناريو تجريبي");
            store.AddRelation(registration.Id, item.group.Id, "registration-target");
            store.AddRelation(item.student.Id, item.group.Id, "student-group");
        }
        // Student 41 + k is linked to waiting entry k. This lines up because both lists are sorted
        // by code, and WaitingSamples built its entries from these same ten students in that
        // order.
        foreach (var item in students.Skip(40).Take(10).Select((student, index) => (student, index)))
        {
            store.AddRelation(item.student.Id, waitingList[item.index].Id, "student-group");
        }
        // Each group gets two sessions, dated 8 - groupIndex + session days before ScenarioDate.
        // Group 1's second session is 10 days back and group 7's first is 3 days back, so every
        // session falls 3 to 10 days before.
        var sessions = groups.SelectMany((group, groupIndex) => Enumerable.Range(1, 2).Select(session => Record(
            ("code", $"DEMO-SES-{groupIndex + 1:000}-{session:00}"), ("parentId", group.Id.ToString(CultureInfo.InvariantCulture)), ("group", group["name"]),
            ("date", ScenarioDate.AddDays(-(8 - groupIndex + session)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("time", session == 1 ? "16:00" : "18:00"), ("teacher", group["teacher"]),
            ("room", $"القاعة {groupIndex + 1}"), ("status", session == 1 ? "الجميع حاضر" : "مفتوحة")))).ToList();
        added += Merge(store, "sessions:rotations", sessions);
        // Sessions are matched to groups through the "parentId" string, which holds the group Id
        // in invariant form.
        var savedSessions = store.GetRecords("sessions:rotations").Where(IsDemo).ToList();
        foreach (var group in groups)
        {
            foreach (var session in savedSessions.Where(record =>
                         record["parentId"] == group.Id.ToString(CultureInfo.InvariantCulture)))
            {
                store.AddRelation(group.Id, session.Id, "group-session");
            }
        }
        // One timetable entry per group, with the group's weekday; the time alternates between
        // 16:00 and 18:00 by index.
        var programmes = groups.Select((group, index) => Record(
            ("code", $"DEMO-PRG-{index + 1:000}"), ("parentId", group.Id.ToString(CultureInfo.InvariantCulture)),
            ("day", group["day"]), ("time", index % 2 == 0 ? "16:00" : "18:00"),
            ("duration", "2"), ("room", $"القاعة {index + 1}"), ("teacher", group["teacher"]),
            ("status", "معتمد"))).ToList();
        added += Merge(store, "programmes:rotations", programmes);
        // When i % 6 == 0 (seven students: 0, 6, ..., 36) the payment is a partial 1500; every
        // other student pays the group fee. Payments are dated i % 12 days back.
        var payments = pairs.Select(item => Record(
            ("code", $"DEMO-GPAY-{item.index + 1:000}"), ("parentId", item.group.Id.ToString(CultureInfo.InvariantCulture)),
            ("date", ScenarioDate.AddDays(-(item.index % 12)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("student", item.student["name"]), ("group", item.group["name"]),
            ("amount", item.index % 6 == 0 ? "1500" : item.group["fee"]),
            ("receipt", $"REC-DEMO-{item.index + 1:000}"), ("status", item.index % 6 == 0 ? "دفع جزئي" : "مدفوع"))).ToList();
        added += Merge(store, "group-payments:rotations", payments);
        var savedPayments = store.GetRecords("group-payments:rotations").Where(IsDemo)
            .ToDictionary(record => record["code"]);
        // payments[item.index] lines up with the pair because the payments list was built by
        // Select over pairs in the same order; the amount is parsed with the invariant culture.
        foreach (var item in pairs)
        {
            store.AddRelation(item.group.Id, savedPayments[$"DEMO-GPAY-{item.index + 1:000}"].Id,
                "group-payment", decimal.Parse(payments[item.index]["amount"], CultureInfo.InvariantCulture));
        }
        // These student-side payment records copy the amounts and dates of the group payments
        // above, including the partial 1500 for every sixth student.
        var paymentSummaries = pairs.Select(item => Record(
            ("code", $"DEMO-SPAY-{item.index + 1:000}"),
            ("date", ScenarioDate.AddDays(-(item.index % 12)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("student", item.student["name"]), ("group", item.group["name"]), ("type", "دفع فوج"),
            ("amount", item.index % 6 == 0 ? "1500" : item.group["fee"]), ("method", "نقداً"),
            ("status", item.index % 6 == 0 ? "جزئي" : "مدفوع"))).ToList();
        added += Merge(store, "student-payments", paymentSummaries);
        var savedSummaries = store.GetRecords("student-payments").Where(IsDemo)
            .ToDictionary(record => record["code"]);
        foreach (var item in pairs)
        {
            store.AddRelation(item.student.Id, savedSummaries[$"DEMO-SPAY-{item.index + 1:000}"].Id,
                "student-payment", decimal.Parse(paymentSummaries[item.index]["amount"], CultureInfo.InvariantCulture));
        }
        // Each attendance record points to the first stored session of the student's group. First
        // throws if a group has no stored session.
        var attendanceRecords = pairs.Select(item =>
        {
            var session = savedSessions.First(record => record["parentId"] == item.group.Id.ToString(CultureInfo.InvariantCulture));
            return Record(("code", $"DEMO-ATT-{item.index + 1:000}"),
                ("parentId", item.group.Id.ToString(CultureInfo.InvariantCulture)),
                ("sessionId", session.Id.ToString(CultureInfo.InvariantCulture)),
                ("studentId", item.student.Id.ToString(CultureInfo.InvariantCulture)),
                ("date", session["date"]),
                ("student", item.student["name"]), ("group", item.group["name"]),
                ("presence", item.index % 8 == 0 ? "غائب" : "حاضر"),
                ("reminder", item.index % 8 == 0 ? "مفعل" : ""));
        }).ToList();
        added += Merge(store, "attendance:rotations", attendanceRecords);
        var savedAttendance = store.GetRecords("attendance:rotations").Where(IsDemo)
            .ToDictionary(record => record["code"]);
        foreach (var item in pairs)
        {
            var attendance = savedAttendance[$"DEMO-ATT-{item.index + 1:000}"];
            store.AddRelation(item.student.Id, attendance.Id, "student-attendance");
            if (long.TryParse(attendance["sessionId"], out var sessionId))
            {
                store.AddRelation(sessionId, attendance.Id, "session-attendance");
            }
        }
        // Only students marked absent above (i % 8 == 0, five in all) get an absence record. Their
        // new index alternates between unjustified (0, 2, 4) and justified (1, 3).
        var absences = pairs.Where(item => item.index % 8 == 0).Select((item, index) => Record(
            ("code", $"DEMO-ABS-{index + 1:000}"), ("date", ScenarioDate.AddDays(-2).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("person", item.student["name"]), ("type", "تلميذ"), ("group", item.group["name"]),
            ("reason", index % 2 == 0 ? "غياب غير مبرر" : "مرض"),
            ("justified", index % 2 == 0 ? "لا" : "نعم"))).ToList();
        added += Merge(store, "absences", absences);
        // Teacher amounts rise by 1500 per teacher from 18000, so the seventh teacher gets 27000.
        // Only the last teacher in code order is left in the pending status.
        var teacherPayments = teachers.Select((teacher, index) => Record(
            ("code", $"DEMO-TPAY-{index + 1:000}"), ("parentId", teacher.Id.ToString(CultureInfo.InvariantCulture)),
            ("date", ScenarioDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("person", teacher["name"]), ("type", "دفعة شهرية"),
            ("amount", (18000 + index * 1500).ToString(CultureInfo.InvariantCulture)),
            ("status", index == teachers.Count - 1 ? "معلّق" : "مدفوع"))).ToList();
        added += Merge(store, "teachers:دفعات الأساتذة", teacherPayments);
        var savedTeacherPayments = store.GetRecords("teachers:دفعات الأساتذة").Where(IsDemo)
            .ToDictionary(record => record["code"]);
        // The relation amount repeats the formula instead of parsing the record, so both must be
        // changed together.
        foreach (var item in teachers.Select((teacher, index) => (teacher, index)))
        {
            store.AddRelation(item.teacher.Id, savedTeacherPayments[$"DEMO-TPAY-{item.index + 1:000}"].Id,
                "teachers-detail", 18000 + item.index * 1500, teacherPayments[item.index]["status"]);
        }
        // Each employee gets one daily attendance record on ScenarioDate; only the second employee
        // has a different entry time in the note.
        var employeeAttendance = employees.Select((employee, index) => Record(
            ("code", $"DEMO-EATT-{index + 1:000}"), ("parentId", employee.Id.ToString(CultureInfo.InvariantCulture)),
            ("date", ScenarioDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("person", employee["name"]), ("type", "حضور يومي"),
            ("status", "حاضر"), ("note", index == 1 ? "دخول 08:10" : "دخول 08:00"))).ToList();
        var employeePayments = employees.Select((employee, index) => Record(
            ("code", $"DEMO-EPAY-{index + 1:000}"), ("parentId", employee.Id.ToString(CultureInfo.InvariantCulture)),
            ("date", ScenarioDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("person", employee["name"]), ("type", "راتب شهري"),
            ("amount", employee["salary"]), ("status", "مدفوع"))).ToList();
        added += Merge(store, "employees:الحضور", employeeAttendance);
        added += Merge(store, "employees:الدفعات", employeePayments);
        var savedEmployeeAttendance = store.GetRecords("employees:الحضور").Where(IsDemo)
            .ToDictionary(record => record["code"]);
        var savedEmployeePayments = store.GetRecords("employees:الدفعات").Where(IsDemo)
            .ToDictionary(record => record["code"]);
        // Each employee gets two relations: one to the attendance record, and one to the salary
        // payment with the parsed salary as its amount.
        foreach (var item in employees.Select((employee, index) => (employee, index)))
        {
            store.AddRelation(item.employee.Id, savedEmployeeAttendance[$"DEMO-EATT-{item.index + 1:000}"].Id,
                "employees-detail");
            store.AddRelation(item.employee.Id, savedEmployeePayments[$"DEMO-EPAY-{item.index + 1:000}"].Id,
                "employees-detail", decimal.Parse(item.employee["salary"], CultureInfo.InvariantCulture), "مدفوع");
        }
        return added;
    }

    /// <summary>
    /// Adds nine cash movements and four approved transfers between the demo cashboxes and links
    /// each of them to its boxes. It returns the number of newly added records.
    /// </summary>
    private static int BuildCashboxScenario(DataStore store)
    {
        var added = 0;
        // Boxes are keyed by their short code. ToDictionary throws if two demo boxes share one,
        // and lookups below throw if a code like MAIN has no demo box.
        var boxes = store.GetRecords("cashboxes").Where(IsDemo)
            .ToDictionary(record => record["code"], StringComparer.OrdinalIgnoreCase);
        // Each entry gives the box code, the movement type, the amount and the reason, in that
        // order. The list index decides both the record code and the date offset.
        var movementSpecs = new[]
        {
            ("MAIN", "إيداع", 10000m, "تموين افتتاحي إضافي"),
            ("MAIN", "صرف", 5000m, "مصاريف تشغيل عامة"),
            ("FIN", "إيداع", 25000m, "تحصيلات مالية"),
            ("FIN", "صرف", 4000m, "لوازم محاسبية"),
            ("REG", "إيداع", 30000m, "تحصيل رسوم التسجيل"),
            ("ADM", "إيداع", 5000m, "تموين صندوق الإدارة"),
            ("ADM", "صرف", 1500m, "مستلزمات إدارية"),
            ("DIR", "إيداع", 12000m, "تموين صندوق المدير"),
            ("DIR", "صرف", 2000m, "مصاريف تمثيل")
        };
        // Movements are dated index % 5 days back. Those on the DIR and MAIN boxes are attributed
        // to the director account and the others to finance.
        var movements = movementSpecs.Select((spec, index) =>
        {
            var box = boxes[spec.Item1];
            return Record(
                ("code", $"DEMO-CBM-{index + 1:000}"),
                ("date", ScenarioDate.AddDays(-(index % 5)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                ("cashboxId", box.Id.ToString(CultureInfo.InvariantCulture)), ("cashbox", box["name"]),
                ("type", spec.Item2), ("amount", spec.Item3.ToString(CultureInfo.InvariantCulture)),
                ("reference", $"CB-REF-{index + 1:000}"), ("reason", spec.Item4),
                ("user", spec.Item1 is "DIR" or "MAIN" ? "director" : "finance"), ("status", "معتمد"));
        }).ToList();
        added += Merge(store, "cashbox-movements", movements);
        var savedMovements = store.GetRecords("cashbox-movements").Where(IsDemo)
            .ToDictionary(record => record["code"]);
        // Each movement relation carries the spec's amount, type and reason, read straight from
        // the spec rather than from the stored record.
        foreach (var item in movementSpecs.Select((spec, index) => (spec, index)))
        {
            store.AddRelation(boxes[item.spec.Item1].Id, savedMovements[$"DEMO-CBM-{item.index + 1:000}"].Id,
                "cashbox-movement", item.spec.Item3, item.spec.Item2, item.spec.Item4);
        }
        var transferSpecs = new[]
        {
            ("MAIN", "FIN", 15000m, "تموين صندوق المالية"),
            ("REG", "MAIN", 10000m, "ترحيل جزء من تحصيلات التسجيل"),
            ("MAIN", "ADM", 4000m, "تموين صندوق الإدارة"),
            ("MAIN", "DIR", 5000m, "تموين صندوق المدير العام")
        };
        // Transfers are dated index % 3 days back. All are requested by finance and approved by
        // the director, with the approval time set 12 hours after ScenarioDate.
        var transfers = transferSpecs.Select((spec, index) => Record(
            ("code", $"DEMO-CBT-{index + 1:000}"), ("number", $"TR-DEMO-{index + 1:000}"),
            ("date", ScenarioDate.AddDays(-(index % 3)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("fromId", boxes[spec.Item1].Id.ToString(CultureInfo.InvariantCulture)),
            ("toId", boxes[spec.Item2].Id.ToString(CultureInfo.InvariantCulture)),
            ("from", boxes[spec.Item1]["name"]), ("to", boxes[spec.Item2]["name"]),
            ("amount", spec.Item3.ToString(CultureInfo.InvariantCulture)),
            ("reference", $"TR-REF-{index + 1:000}"), ("reason", spec.Item4),
            ("requestedBy", "finance"), ("approvedBy", "director"),
            ("approvedAt", ScenarioDate.AddHours(12).ToString("O", CultureInfo.InvariantCulture)),
            ("status", "معتمد"))).ToList();
        added += Merge(store, "cashbox-transfers", transfers);
        var savedTransfers = store.GetRecords("cashbox-transfers").Where(IsDemo)
            .ToDictionary(record => record["code"]);
        // Each transfer is linked twice, outgoing from the source box and incoming to the target
        // box, with the same amount and reason.
        foreach (var item in transferSpecs.Select((spec, index) => (spec, index)))
        {
            var transfer = savedTransfers[$"DEMO-CBT-{item.index + 1:000}"];
            store.AddRelation(boxes[item.spec.Item1].Id, transfer.Id, "cashbox-transfer-out", item.spec.Item3,
                "معتمد", item.spec.Item4);
            store.AddRelation(boxes[item.spec.Item2].Id, transfer.Id, "cashbox-transfer-in", item.spec.Item3,
                "معتمد", item.spec.Item4);
        }
        return added;
    }
}
