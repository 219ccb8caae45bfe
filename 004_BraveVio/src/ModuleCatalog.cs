/*
 * Holds the application's fixed table of module definitions. Each entry pairs a lookup key with
 * Arabic and French titles, Arabic and French category names, an icon glyph, a colour and an
 * ordered list of field definitions. Entries are written through two short factory helpers so that
 * each module fits in one call. A static initialiser builds the list once and exposes it
 * read-only, and Find resolves a key against it with a case-insensitive linear scan. Nothing in
 * the class changes the list after it is built, so every caller sees the same module instances in
 * the same order.
 */
namespace BraveVio;

/// <summary>
/// Module keys are lowercase, with hyphens between words, and no two entries share one. This
/// matters because Find returns the first match. Icons do not identify a module: the square glyph
/// on reception also marks cashboxes and badges. Field keys are unique only inside their own module
/// and are reused freely across modules. A shared key need not keep its kind: note is plain text in
/// reception and events but multiline in students, teachers and users. Fields keep, within each
/// module, the order in which they are passed.
/// </summary>
public static class ModuleCatalog
{
    /// <summary>
    /// Builds one field definition. The kind defaults to text, so F("code", label) yields a text
    /// field while F("birth", label, "date") yields a date field. Most entries rely on this default
    /// and pass a kind only for dates, numbers, booleans, phones, multiline text and passwords. The
    /// kind is a plain string that nothing here checks, so a misspelt kind is stored exactly as
    /// written. Nothing reports the error at this point.
    /// </summary>
    private static FieldDefinition F(string key, string label, string kind = "text") => new(key, label, kind);

    /// <summary>
    /// Builds one module from seven descriptive strings followed by its fields. All seven leading
    /// parameters are strings taken by position, so swapping the Arabic and French titles, or a
    /// title and a category, still compiles without warning. Each entry must keep this order: key,
    /// Arabic title, French title, Arabic category, French category, icon, colour. The params array
    /// lets the fields be written inline after the colour, in display order. Calling M with no
    /// fields gives the module an empty array rather than null.
    /// </summary>
    private static ModuleDefinition M(string key, string titleAr, string titleFr, string categoryAr, string categoryFr,
        string icon, string color, params FieldDefinition[] fields) =>
        new(key, titleAr, titleFr, categoryAr, categoryFr, icon, color, fields);

    /// <summary>
    /// Looks a module up by key using an ordinal, case-insensitive comparison. Both
    /// "Monthly-Groups" and "MONTHLY-GROUPS" resolve to the monthly-groups entry, and no
    /// culture-specific casing rules apply. The search walks All from the start on every call and
    /// stops at the first match, so if two entries ever shared a key, the later one could never be
    /// found. A key that matches nothing, including a null key, yields null, so callers must handle
    /// the missing case.
    /// </summary>
    public static ModuleDefinition? Find(string key) => All.FirstOrDefault(module => module.Key.Equals(key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The grouping is carried by the Arabic and French category strings. Modules sharing a
    /// category must spell it exactly the same, or they will not group together. Colours are ARGB
    /// hex strings with full alpha, and all modules in a category share one colour. Field kinds
    /// used are text, date, number, bool, phone, multiline and password. The "password" module's
    /// password and confirmation fields and the "users" password field
    /// are marked "password".
    /// </summary>
    public static IReadOnlyList<ModuleDefinition> All { get; } = new List<ModuleDefinition>
    {
        M("reception","الإستقبال","Réception","الأقسام","Classes","▣","#FF087F8C",F("code","الرمز"),F("student","التلميذ"),F("group","الفوج"),F("date","التاريخ","date"),F("status","الحالة"),F("note","ملاحظات")),
        M("rotations","الأفواج","Groupes","الأقسام","Classes","⇄","#FF087F8C",F("code","الرمز"),F("name","اسم الفوج"),F("teacher","الأستاذ"),F("module","المادة"),F("duration","مدة الحصة/سا","number"),F("sessionsPerWeek","الحصص في الأسبوع","number"),F("fee","تعريفة التلميذ","number"),F("teacherFee","قيمة أجر الأستاذ/النسبة","number"),F("teacherPayMode","طريقة أجر الأستاذ"),F("payBySession","طريقة دفع الأستاذ بالحصة","bool"),F("department","الفرع"),F("status","الحالة"),F("paused","متوقف مؤقتاً","bool")),
        M("monthly-groups","الأفواج الشهرية","Groupes Mensuels","الأقسام","Classes","♟","#FF087F8C",F("code","الرمز"),F("name","اسم الفوج"),F("level","المستوى"),F("module","المادة"),F("teacher","الأستاذ"),F("duration","المدة/سا","number"),F("month","الشهر"),F("students","عدد التلاميذ","number"),F("fee","تعريفة التلميذ","number"),F("teacherFee","قيمة أجر الأستاذ/النسبة","number"),F("teacherPayMode","طريقة أجر الأستاذ"),F("department","الفرع"),F("status","الحالة"),F("paused","متوقف مؤقتاً","bool")),
        M("formations","الدورات التدريبية","Formations","الأقسام","Classes","◇","#FF087F8C",F("code","الرمز"),F("title","عنوان الدورة"),F("category","التصنيف"),F("module","المادة"),F("teacher","الأستاذ"),F("start","تاريخ البداية","date"),F("end","تاريخ النهاية","date"),F("duration","المدة","number"),F("sessionCount","عدد الحصص","number"),F("fee","تعريفة التلميذ","number"),F("teacherFee","قيمة أجر الأستاذ/النسبة","number"),F("continued","دورة مستمرة","bool"),F("teacherPayMode","طريقة أجر الأستاذ"),F("payBySession","الدفع بالحصة","bool"),F("department","الفرع"),F("status","الحالة")),
        M("extra-sessions","الحصص الإضافية","Séances Supplé.","الأقسام","Classes","◷","#FF087F8C",F("date","التاريخ","date"),F("time","الوقت"),F("student","التلميذ"),F("teacher","الأستاذ"),F("subject","المادة"),F("amount","المبلغ","number"),F("presence","الحضور")),
        M("registrations","التسجيلات","Inscriptions","الأقسام","Classes","✚","#FF087F8C",F("number","رقم التسجيل"),F("student","التلميذ"),F("group","الفوج/الدورة"),F("date","تاريخ التسجيل","date"),F("amount","المبلغ","number"),F("discount","التخفيض","number"),F("status","الحالة")),
        M("students","التلاميذ","Elèves","الموارد البشرية","Personnel","●","#FFB33771",F("code","الرمز/الباركود"),F("file","رقم الملف"),F("lastName","اللقب"),F("firstName","الاسم"),F("birth","تاريخ الميلاد","date"),F("birthPlace","مكان الميلاد"),F("level","المستوى"),F("registrationDate","تاريخ التسجيل","date"),F("phone","الهاتف","phone"),F("otherPhone","هاتف آخر","phone"),F("parent","اسم الولي"),F("parentPhone","هاتف الولي","phone"),F("school","المؤسسة التعليمية"),F("address","العنوان","multiline"),F("exempt","الإعفاء","bool"),F("badgeCount","عدد البطاقات","number"),F("status","الحالة"),F("note","ملاحظات","multiline")),
        M("teachers","الأساتذة","Professeurs","الموارد البشرية","Personnel","♜","#FFB33771",F("code","الرمز"),F("lastName","اللقب"),F("firstName","الاسم"),F("birth","تاريخ الميلاد","date"),F("registrationDate","تاريخ التسجيل","date"),F("subject","المادة"),F("phone","الهاتف","phone"),F("address","العنوان","multiline"),F("ccp","الحساب البريدي"),F("fee","الأجر","number"),F("status","الحالة"),F("note","ملاحظات","multiline")),
        M("employees","الموظفون","Employés","الموارد البشرية","Personnel","♣","#FFB33771",F("code","الرمز"),F("lastName","اللقب"),F("firstName","الاسم"),F("birth","تاريخ الميلاد","date"),F("job","الوظيفة"),F("phone","الهاتف","phone"),F("address","العنوان","multiline"),F("start","تاريخ التوظيف","date"),F("salary","الراتب","number"),F("status","الحالة")),
        M("waiting-list","قائمة الانتظار","Liste d'attente","الموارد البشرية","Personnel","⌛","#FFB33771",F("date","التاريخ","date"),F("name","الاسم الكامل"),F("phone","الهاتف","phone"),F("requested","الفوج المطلوب"),F("status","الحالة"),F("note","ملاحظات")),
        M("absences","الغيابات","Absences","الموارد البشرية","Personnel","⊘","#FFB33771",F("date","التاريخ","date"),F("person","الاسم"),F("type","الصفة"),F("group","الفوج"),F("reason","السبب"),F("justified","مبررة"),F("note","ملاحظات")),
        M("events","الأحداث","Evènements","الموارد البشرية","Personnel","▦","#FFB33771",F("title","الحدث"),F("date","التاريخ","date"),F("time","الوقت"),F("place","المكان"),F("responsible","المسؤول"),F("note","ملاحظات")),
        M("notifications","الإشعارات","Notifications","قسم التسيير","Gérant","⚑","#FFF97F51",F("date","التاريخ","date"),F("type","النوع"),F("message","الرسالة"),F("priority","الأولوية"),F("status","الحالة")),
        M("charges","المصاريف","Charges","قسم التسيير","Gérant","−","#FFF97F51",F("date","التاريخ","date"),F("title","البيان"),F("type","النوع"),F("amount","المبلغ","number"),F("reference","المرجع"),F("responsible","المسؤول"),F("note","ملاحظات")),
        M("credits","الديون","Crédits","قسم التسيير","Gérant","↗","#FFF97F51",F("date","التاريخ","date"),F("name","الاسم"),F("type","النوع"),F("amount","المبلغ","number"),F("paid","المدفوع","number"),F("remaining","الباقي","number"),F("due","الاستحقاق","date")),
        M("cash-movements","سحب/تموين","Retrait/Alim.","قسم التسيير","Gérant","⇆","#FFF97F51",F("date","التاريخ","date"),F("type","العملية"),F("amount","المبلغ","number"),F("balance","الرصيد","number"),F("responsible","المسؤول"),F("note","ملاحظات")),
        M("cashboxes","الصناديق","Caisses","قسم التسيير","Gérant","▣","#FFF97F51",F("name","اسم الصندوق"),F("custodian","أمين الصندوق"),F("function","وظيفة الصندوق"),F("spendingAllowed","السماح بالصرف","bool"),F("status","الحالة"),F("receiveSources","مصادر الاستقبال"),F("transferTargets","وجهات التحويل"),F("note","ملاحظات","multiline")),
        M("amounts","المبالغ","Montants","قسم التسيير","Gérant","$","#FFF97F51",F("date","التاريخ","date"),F("source","المصدر"),F("category","الصنف"),F("incoming","المداخيل","number"),F("outgoing","المصاريف","number"),F("balance","الرصيد","number")),
        M("articles","السلع","Articles","تسيير المخزون","Gestion Stock","▤","#FF4A72A8",F("barcode","الباركود"),F("name","التسمية"),F("category","الصنف"),F("quantity","الكمية","number"),F("buyPrice","سعر الشراء","number"),F("salePrice","سعر البيع","number"),F("minimum","الحد الأدنى","number")),
        M("purchases","المشتريات","Achats","تسيير المخزون","Gestion Stock","▰","#FF4A72A8",F("number","رقم الشراء"),F("date","التاريخ","date"),F("supplier","المورّد"),F("total","المجموع","number"),F("discount","التخفيض","number"),F("paid","المدفوع","number"),F("remaining","الباقي","number"),F("status","الحالة"),F("note","ملاحظات","multiline")),
        M("sales","المبيعات","Ventes","تسيير المبيعات","Gestion Ventes","🛒","#FF4D9D78",F("number","رقم البيع"),F("date","التاريخ","date"),F("customer","الزبون"),F("total","المجموع","number"),F("discount","التخفيض","number"),F("paid","المدفوع","number"),F("remaining","الباقي","number"),F("status","الحالة"),F("note","ملاحظات","multiline")),
        M("invoices","الفواتير","Facture","تسيير المبيعات","Gestion Ventes","▧","#FF4D9D78",F("number","رقم الفاتورة"),F("date","التاريخ","date"),F("customer","الزبون/العميل"),F("supplier","المورّد"),F("method","طريقة الدفع"),F("stamp","الطابع","number"),F("total","المجموع","number"),F("tax","الضريبة","number"),F("paid","المدفوع","number"),F("status","الحالة"),F("note","ملاحظات","multiline")),
        M("losses","الخسائر","Pertes","إضافات","Extras","⌫","#FF6B6B83",F("date","التاريخ","date"),F("article","السلعة"),F("quantity","الكمية","number"),F("value","القيمة","number"),F("reason","السبب"),F("responsible","المسؤول")),
        M("badges","البطاقات والبصمة","Badges/Empreinte","إضافات","Extras","▣","#FF6B6B83",F("code","الرمز"),F("person","الاسم"),F("type","الصفة"),F("badge","رقم البطاقة"),F("fingerprint","البصمة"),F("status","الحالة")),
        M("photo-scanner","ماسح الصور","Scannaire Photo","إضافات","Extras","▥","#FF6B6B83",F("code","الرمز"),F("person","الاسم"),F("date","تاريخ الالتقاط","date"),F("file","ملف الصورة"),F("status","الحالة")),
        M("library","المكتبة","Bibliothèque","إضافات","Extras","▥","#FF6B6B83",F("code","الرمز"),F("title","عنوان الكتاب"),F("author","المؤلف"),F("quantity","الكمية","number"),F("borrowed","المعار","number"),F("status","الحالة")),
        M("sms","الرسائل القصيرة","SMS","إضافات","Extras","✉","#FF6B6B83",F("date","التاريخ","date"),F("recipient","المستلم"),F("phone","الهاتف","phone"),F("message","الرسالة"),F("status","الحالة")),
        M("rooms","القاعات","Salles","إضافات","Extras","⌖","#FF6B6B83",F("code","الرمز"),F("name","اسم القاعة"),F("capacity","السعة","number"),F("location","الموقع"),F("equipment","التجهيزات"),F("status","الحالة")),
        M("vouchers","الوصولات","Bons","إضافات","Extras","▱","#FF6B6B83",F("number","رقم الوصل"),F("date","التاريخ","date"),F("type","النوع"),F("beneficiary","المستفيد"),F("amount","المبلغ","number"),F("reason","البيان")),
        M("access-control","المراقب الإلكتروني","Contrôle d'accès","إضافات","Extras","◉","#FF6B6B83",F("date","التاريخ","date"),F("time","الوقت"),F("person","الاسم"),F("type","الصفة"),F("direction","دخول/خروج"),F("device","الجهاز")),
        M("departments","الفروع","Départements","النظام","Système","◇","#FF006667",F("code","الرمز"),F("name","اسم الفرع"),F("manager","المسؤول"),F("status","الحالة"),F("note","ملاحظات")),
        M("internal-rules","القانون الداخلي","Règlement Interne","النظام","Système","§","#FF006667",F("title","العنوان"),F("condition","النص/الشرط"),F("category","التصنيف"),F("status","الحالة")),
        M("archive","الأرشيف","Archive","النظام","Système","▦","#FF006667",F("date","التاريخ","date"),F("student","التلميذ"),F("type","النوع"),F("reference","المرجع"),F("note","ملاحظات")),
        M("analysis","مركز التحليل","Centre d'analyse","النظام","Système","▥","#FF006667",F("period","الفترة"),F("report","التقرير"),F("value","القيمة","number"),F("note","ملاحظات")),
        M("password","كلمة المرور","Mot de passe","النظام","Système","●","#FF006667",F("username","المستخدم"),F("password","كلمة المرور","password"),F("confirmation","التأكيد","password")),
        M("users","المستخدمون والصلاحيات","Utilisateurs","النظام","Système","⚙","#FF006667",F("username","اسم المستخدم"),F("password","كلمة المرور","password"),F("displayName","الاسم الظاهر"),F("role","الدور"),F("department","الفرع"),F("phone","الهاتف","phone"),F("active","مفعّل","bool"),F("note","ملاحظات","multiline")),
        M("audit","سجل العمليات","Journal","النظام","Système","≡","#FF006667",F("date","التاريخ","date"),F("time","الوقت"),F("user","المستخدم"),F("action","العملية"),F("module","القسم"),F("details","التفاصيل"))
    };
}
