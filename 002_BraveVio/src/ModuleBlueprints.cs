/*
 * Maps a module key to a fixed ModuleBlueprint that names the screen kind, its ordered tab titles,
 * its action button labels and a short description. For looks the key up in the static Map, which
 * is filled once when the class is first used, and any key it does not hold falls back to a
 * generic Records screen. Map entries are built through B, and learning-style modules go through
 * Learning, which adds a shared set of tabs and actions to a per-module title. The class keeps no
 * other state.
 */
namespace BraveVio;
/// <summary>
/// Pure lookup table with no mutable state of its own, so For can be called from anywhere once the
/// type is loaded.
/// </summary>
public static class ModuleBlueprints
{
    /// <summary>
    /// Lookup ignores case, so "Reception" and "reception" return the same shared instance, but a
    /// key with different spacing or punctuation misses. A miss builds a new Records blueprint on
    /// each call, with one tab and five generic actions, so callers cannot tell an unknown key from
    /// a real Records module by Kind alone. A null key throws from Dictionary.TryGetValue instead
    /// of falling back.
    /// </summary>
    public static ModuleBlueprint For(string moduleKey)
        => Map.TryGetValue(moduleKey, out ModuleBlueprint bp) ? bp : B(WorkspaceKind.Records,new[]{"الرئيسية"},new[]{"إضافة","تعديل","حذف","طباعة","تصدير"},"سجل محلي مستقل.");
    /// <summary>
    /// Entries are set through the indexer, so a repeated key would silently replace the earlier
    /// blueprint rather than throw. Several keys share one WorkspaceKind: Learning, Finance, Stock
    /// and Records each serve more than one module, so only Tabs and Actions tell those screens
    /// apart. Each blueprint here is one instance returned to every caller.
    /// </summary>
    private static readonly Dictionary<string,ModuleBlueprint> Map=new(StringComparer.OrdinalIgnoreCase){
["reception"]=B(WorkspaceKind.Reception,new[]{"لوحة المتابعة والتحليلات", "دفع التلميذ", "تصديق الحصص", "حالة التلميذ", "الجولات التالية غير المدفوعة"},new[]{"تسجيل/تلميذ جديد", "فتح/تعديل الملف", "دفع التلميذ", "دفع عام", "إثبات الحضور", "حصة تعويضية", "إذن خروج", "تصديق وقفل", "إلغاء حصة", "الجميع حاضر", "تغيير القاعة", "ملاحظة", "تذكير", "تحويل الدفع", "إلغاء الدفع", "تسديد مباشرة", "تسجيل متابعة", "طباعة القائمة", "طباعة الحالة", "طباعة التوقيت", "إعادة طباعة وصل", "اليومية المالية", "قائمة المتأخرين"},"بوابة الاستقبال الأصلية بخمس لوحات مترابطة: تحليل يومي، دفع، تصديق حصص رئيس/تفاصيل، حالة زمنية، واستحقاقات الجولات العامة."),
["students"]=B(WorkspaceKind.Students,new[]{"التلاميذ", "الدفعات", "الأفواج", "حالة التلميذ", "الشطب", "القائمة السوداء", "التأمين", "الأرشيف"},new[]{"إضافة", "تعديل", "حذف", "بطاقة التلميذ", "جدول التوقيت", "التأمين", "الشطب", "الدفع", "الحظر"},"ملف التلميذ هو محور التسجيل والدفعات والحضور والمجموعات والتأمين."),
["rotations"]=Learning("الأفواج",new[]{"حالة الفوج", "الرصيد"}),["monthly-groups"]=Learning("الأفواج الشهرية",new[]{"تذكير الدفعات", "الإعفاءات"}),["formations"]=Learning("الدورات التدريبية",Array.Empty<string>()),
["extra-sessions"]=B(WorkspaceKind.Learning,new[]{"الحصص الإضافية", "الحضور", "دفعات التلاميذ"},new[]{"إضافة", "تعديل", "إضافة تلميذ", "الجميع حاضر", "تصديق وقفل", "إلغاء القفل", "دفع الأستاذ", "حذف"},"بوابة الحصص الإضافية الأصلية: الحصة هي السجل الرئيسي، والحضور والدفعات تبويبان تابعان لها."),
["registrations"]=B(WorkspaceKind.Registrations,new[]{"التسجيلات", "غير المسجلين"},new[]{"إضافة", "تعديل", "حذف", "تسجيل", "طباعة الاستمارة"},"التسجيل يربط التلميذ بالسنة المالية، ثم ينتقل إلى فوج أو دورة."),
["teachers"]=B(WorkspaceKind.Teachers,new[]{"الأساتذة", "دفعات الأساتذة", "الدفعات الشهرية", "دفعات إضافية", "المصاريف", "حالة الأستاذ"},new[]{"إضافة", "تعديل", "حذف", "حظر/تفعيل", "دفع", "مصروف", "جدول التوقيت", "تفاصيل دفعات التلاميذ", "طباعة الدفعة", "حذف الدفعة"},"الأستاذ مرتبط بالأفواج والحصص والمستحقات والمصاريف."),
["employees"]=B(WorkspaceKind.Employees,new[]{"الموظفون", "الحضور", "الحضور اليومي", "الحضور الشهري", "الدفعات"},new[]{"إضافة", "تعديل", "حذف", "ملاحظة", "إثبات حضور", "دفع الموظف", "طباعة يومية", "طباعة شهرية"},"ملف الموظف والحضور والأجر في شاشة مترابطة."),
["waiting-list"]=B(WorkspaceKind.Learning,new[]{"أفواج الانتظار", "الدورات المنتظرة"},new[]{"إضافة", "تعديل", "حذف", "إضافة تلميذ", "إطلاق الفوج", "إيقاف مؤقت", "طباعة"},"قوائم انتظار قابلة للتحويل إلى فوج أو دورة فعلية."),
["absences"]=B(WorkspaceKind.Absences,new[]{"الغيابات", "الغياب المزدوج"},new[]{"تصفية", "فتح ملف الأستاذ", "فتح الحصة", "طباعة"},"متابعة الغياب حسب الأستاذ والحصة والتكرار."),
["events"]=B(WorkspaceKind.Events,new[]{"الأحداث", "يومية التلاميذ", "المفكرة"},new[]{"إضافة", "تعديل", "حذف"},"سجل الأحداث والملاحظات والمواعيد."),
["notifications"]=B(WorkspaceKind.Notifications,new[]{"الإشعارات", "الاستحقاقات", "تنبيهات الحضور"},new[]{"تحديث اللوحة", "نسخ", "تصدير", "تعليم كمقروء"},"لوحة تنبيه بالأولوية والحالة مولدة من hooks وليست قائمة CRUD."),
["charges"]=B(WorkspaceKind.Finance,new[]{"المصاريف"},new[]{"إضافة","تعديل","حذف","طباعة"},"سجل المصاريف الإدارية والمحصلات المحلية."),
["credits"]=B(WorkspaceKind.Finance,new[]{"الديون", "حركات الدين"},new[]{"إضافة", "تعديل", "حذف", "منح مبلغ", "استرجاع مبلغ", "حظر", "طباعة"},"دين ورصيده وحركات المنح والاسترجاع."),
["cash-movements"]=B(WorkspaceKind.Finance,new[]{"السحب", "التغذية"},new[]{"إضافة", "تعديل", "حذف", "طباعة الوصل"},"حركات الخزينة من سحب وتغذية."),
["cashboxes"]=B(WorkspaceKind.Cashboxes,new[]{"الصناديق", "حركات الصندوق", "التحويلات", "صلاحيات الصناديق", "تقرير الأرصدة"},new[]{"إضافة صندوق", "تعديل صندوق", "تعطيل صندوق", "إيداع", "صرف", "تحويل", "اعتماد تحويل", "إدارة صلاحيات", "طباعة كشف"},"صناديق رئيسية وفرعية بأرصدة محسوبة وصرف وتحويل وصلاحيات خاصة بكل صندوق."),
["amounts"]=B(WorkspaceKind.Finance,new[]{"ملخص المبالغ", "المداخيل", "المصاريف"},new[]{"تحديث","طباعة"},"تجميع المبالغ من الدفعات والمبيعات والمصاريف."),
["articles"]=B(WorkspaceKind.Stock,new[]{"الأصناف", "حركة المخزون", "تحت الحد الأدنى"},new[]{"إضافة", "تعديل", "حذف", "حظر", "إيقاف", "جرد", "طباعة"},"مخزون مرتبط بتفاصيل الشراء والبيع والخسائر."),
["purchases"]=B(WorkspaceKind.Stock,new[]{"المشتريات", "تفاصيل الشراء", "دفعات الشراء"},new[]{"إضافة", "تعديل", "حذف", "إضافة دفعة", "ملاحظة", "طباعة الوصل"},"رأس شراء وتفاصيل أصناف ودفعات."),
["sales"]=B(WorkspaceKind.Stock,new[]{"المبيعات", "تفاصيل البيع", "دفعات البيع"},new[]{"إضافة", "تعديل", "حذف", "إضافة دفعة", "طباعة"},"رأس بيع وتفاصيل أصناف ودفعات."),
["invoices"]=B(WorkspaceKind.Stock,new[]{"الفواتير", "تفاصيل الفاتورة"},new[]{"إضافة", "تعديل", "طباعة بالعربية", "طباعة بالفرنسية"},"فاتورة مرتبطة ببنود البيع."),
["losses"]=B(WorkspaceKind.Stock,new[]{"الخسائر"},new[]{"إضافة","تعديل","حذف"},"خصم كمية الصنف وتسجيل السبب والقيمة."),
["badges"]=B(WorkspaceKind.Badges,new[]{"البطاقات والبصمة", "الباركود"},new[]{"إضافة F1", "طباعة F3", "حفظ وإفراغ F5", "طباعة باركود", "حذف"},"بطاقات وبصمات محلية مرتبطة بتلميذ أو موظف."),
["photo-scanner"]=B(WorkspaceKind.Scanner,new[]{"الماسح", "الملف"},new[]{"مسح", "فتح ملف", "حفظ", "مسح الصورة"},"مسح WIA/ملف محلي وربطه بتلميذ أو موظف."),
["library"]=B(WorkspaceKind.Library,new[]{"إعارة/إرجاع", "الكتب"},new[]{"إضافة", "تعديل", "حذف", "إعارة", "إرجاع"},"الكتاب مرتبط بحركات الإعارة والإرجاع."),
["sms"]=B(WorkspaceKind.Sms,new[]{"الرسائل", "المستلمون", "صندوق التصدير"},new[]{"إضافة", "إضافة تلميذ", "تفعيل", "تجاهل", "حذف", "تصدير ملف محلي"},"صندوق محلي فقط؛ لا خادم SMS ولا مستمع HTTP."),
["rooms"]=B(WorkspaceKind.Rooms,new[]{"القاعات"},new[]{"إضافة","تعديل","حذف"},"القاعات مرتبطة ببرامج الأفواج والحصص."),
["vouchers"]=B(WorkspaceKind.Vouchers,new[]{"وصل لأجل", "وصولات الخروج"},new[]{"إضافة", "تعديل", "حذف", "ملاحظة", "طباعة"},"وصولات مالية وخروج تلاميذ."),
["access-control"]=B(WorkspaceKind.AccessControl,new[]{"الحضور المحلي", "استيراد ملف"},new[]{"قراءة ملف", "حضور اليوم", "تعديل الوقت", "اعتماد"},"بديل محلي لاتصال أجهزة HTTP/SSH المحذوف."),
["users"]=B(WorkspaceKind.Users,new[]{"المستخدمون", "الصلاحيات", "صلاحيات التنبيهات", "صلاحيات التحليل", "صلاحيات إضافية"},new[]{"إضافة", "تعديل", "حذف", "نسخ الصلاحيات"},"إدارة مستخدمين ومصفوفة صلاحيات مستقلة."),
["departments"]=B(WorkspaceKind.Departments,new[]{"الفروع", "صلاحيات الفروع"},new[]{"إضافة", "تعديل", "حذف", "صلاحيات"},"الفروع وحدود وصول المستخدمين إليها."),
["internal-rules"]=B(WorkspaceKind.Records,new[]{"القانون الداخلي", "شروط الوصل"},new[]{"إضافة", "تعديل", "حذف"},"بنود القانون وشروط الوصولات."),
["analysis"]=B(WorkspaceKind.Analysis,new[]{"الربح الشهري", "أرباح المبيعات", "المصاريف الإجمالية", "الحركة الأسبوعية", "حركة الدفعات", "أفضل الأساتذة", "الغيابات حسب الأستاذ", "جدول التوقيت", "سجل المصاريف الإجمالي", "الدفتر المالي", "الدفتر العام", "حركة القاعات", "التلاميذ حسب المدرسة", "المتابعة الشهرية", "متابعة الأستاذ", "المتابعة اليومية", "متابعة التلميذ", "متابعة الفوج"},new[]{"تحديث", "تصفية الفترة", "طباعة", "تصدير"},"مركز تقارير محلي يحسب من قاعدة SQLite."),
["password"]=B(WorkspaceKind.Password,new[]{"تغيير كلمة المرور"},new[]{"حفظ"},"تغيير كلمة مرور الحساب المحلي من دون أي خدمة خارجية."),
["archive"]=B(WorkspaceKind.Archive,new[]{"أرشيف التلاميذ", "النسخ الاحتياطية"},new[]{"بطاقة التلميذ", "استرجاع", "طباعة"},"أرشيف السجلات المحظورة والنسخ المحلية."),
["audit"]=B(WorkspaceKind.Records,new[]{"سجل العمليات"},new[]{"تصفية","طباعة","تصدير"},"أثر تدقيق محلي لكل عملية.")};
    /// <summary>
    /// Builds a Learning blueprint whose first tab is the given title, followed by seven shared
    /// tabs and a shared list of sixteen actions. If extra contains "تذكير الدفعات", a fixed
    /// ten-tab list is used instead. That list puts that tab right after "تأخر الدفع" and ends with
    /// "الإعفاءات", and any other items in extra are not used. For "monthly-groups" this yields ten
    /// tabs. Otherwise extra is appended after the eight base tabs: "rotations" gets ten tabs
    /// ending with its two extras, and "formations", with an empty extra, gets exactly eight.
    /// </summary>
    private static ModuleBlueprint Learning(string title,IReadOnlyList<string> extra)=>B(WorkspaceKind.Learning,extra.Contains("تذكير الدفعات")?new[]{title,"الحصص","دفعات التلاميذ","تأخر الدفع","تذكير الدفعات","تأخر دفع الحصص الإضافية","التلاميذ","البرنامج","الحضور","الإعفاءات"}:[title,"الحصص","دفعات التلاميذ","تأخر الدفع","تأخر دفع الحصص الإضافية","التلاميذ","البرنامج","الحضور",..extra],new[]{"إضافة","تعديل","طباعة","البرنامج","إضافة تلميذ","نقل تلاميذ","إيقاف مؤقت","توليد تاريخ","توليد حصة","الجميع حاضر","تصديق وقفل","تغيير القاعة","إلغاء القفل","تعويض","دفع","تذكير"},"فوج/دورة مترابط مع البرنامج والحصص والحضور والدفعات والتلاميذ.");
    /// <summary>
    /// Thin wrapper over the positional record constructor. It never sets Mode, so every blueprint
    /// built in this class keeps Mode as the empty string. The arrays passed in are stored as
    /// given, so a blueprint's tab and action order is exactly the order written in its entry.
    /// </summary>
    private static ModuleBlueprint B(WorkspaceKind kind,IReadOnlyList<string> tabs,IReadOnlyList<string> actions,string description)=>new(kind,tabs,actions,description);
}

/// <summary>The screen that opens a module, with its tab titles and action buttons.</summary>
public sealed record ModuleBlueprint(WorkspaceKind Kind, IReadOnlyList<string> Tabs, IReadOnlyList<string> Actions, string Description)
{
    /// <summary>How a form of this screen is used ("editor", "settings", "readonly"); empty for a records screen.</summary>
    public string Mode { get; init; } = "";
}

/// <summary>
/// Selects which kind of workspace a blueprint opens. One kind can back several module keys, so the
/// kind alone does not identify a module.
/// </summary>
public enum WorkspaceKind
{
    /// <summary>
    /// Records is the first member and so has value 0. That makes it the value of
    /// default(WorkspaceKind), and it is also the kind For returns for unknown keys.
    /// </summary>
    Records, Reception, Students, Learning, Registrations, Teachers, Employees, Absences, Events, Notifications,
    /// <summary>
    /// Finance and Stock are each shared by several keys in Map, while Cashboxes is used only by
    /// the "cashboxes" entry.
    /// </summary>
    Finance, Cashboxes, Stock, Badges, Scanner, Library, Sms, Rooms, Vouchers, AccessControl, Users, Departments,
    /// <summary>
    /// Every member of this enum is used by at least one entry in Map. Inserting a member before an
    /// existing one changes the numeric values of the members after it.
    /// </summary>
    Analysis, Password, Archive
}
