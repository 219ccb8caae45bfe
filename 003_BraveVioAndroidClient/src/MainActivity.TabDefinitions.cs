using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Database;
using Android.Graphics;
using Android.OS;
using Android.Provider;
using Android.Text;
using Android.Views;
using Android.Widget;

namespace BraveVio.AndroidClient;

public partial class MainActivity : Activity
{
    /// <summary>
    /// Builds the fallback column layouts for data tabs, keyed by tab id. Each tuple is (field key,
    /// column label, input kind), where the kind is one of "text", "number", "date" or "multiline".
    /// Keys that carry a suffix after a colon, such as "attendance:extra-sessions", are separate
    /// entries from their base id, so a tab with a suffix never falls back to the plain entry
    /// through this dictionary.
    /// </summary>
    private static Dictionary<string, ModuleDefinition> BuildTabStaticDefinitions()
    {
        // Lookups ignore case with an ordinal comparison, so "Agenda" and "agenda" find the same
        // layout. The Arabic suffixes in some keys are compared ordinally as well, so they must
        // match the requesting id exactly apart from casing.
        var definitions = new Dictionary<string, ModuleDefinition>(StringComparer.OrdinalIgnoreCase);
        // Within each layout, fields are listed in alphabetical order of their keys, not in
        // on-screen order, so any column ordering has to come from whatever consumes the
        // definition.
        definitions["agenda"] = TabDefinition("agenda", "المفكرة", ("date", "التاريخ", "date"), ("details", "التفاصيل", "multiline"), ("place", "المكان", "text"), ("reminder", "التذكير", "text"), ("time", "الوقت", "text"), ("title", "الموعد", "text"));
        definitions["amount-summary"] = TabDefinition("amount-summary", "ملخص المبالغ", ("amount", "المبلغ", "number"), ("source", "البيان", "text"));
        definitions["archive-all"] = TabDefinition("archive-all", "أرشيف السجلات", ("module", "الوحدة", "text"), ("name", "السجل", "text"), ("status", "الحالة", "text"), ("type", "النوع", "text"));
        definitions["attendance:extra-sessions"] = TabDefinition("attendance:extra-sessions", "الحضور", ("date", "التاريخ", "date"), ("group", "الفوج الأصلي", "text"), ("note", "ملاحظات", "text"), ("paid", "المدفوع", "number"), ("presence", "الحضور", "text"), ("remaining", "الباقي", "number"), ("status", "الحالة", "text"), ("student", "التلميذ", "text"));
        definitions["cashbox-category-input"] = TabDefinition("cashbox-category-input", "مصدر/مخرج مال", ("direction", "الاتجاه", "text"), ("name", "الاسم", "text"), ("note", "ملاحظات", "multiline"), ("status", "الحالة", "text"));
        // The title here is the raw id rather than a display label, unlike the other entries.
        definitions["cashbox-operation"] = TabDefinition("cashbox-operation", "cashbox-operation", ("amount", "المبلغ", "number"), ("cashbox", "الصندوق", "text"), ("category", "مصدر/مخرج المال", "text"), ("date", "التاريخ", "date"), ("reason", "سبب/بيان العملية", "multiline"), ("reference", "المرجع", "text"), ("type", "العملية", "text"));
        definitions["cashbox-permission-view"] = TabDefinition("cashbox-permission-view", "صلاحيات الصناديق", ("cashbox", "الصندوق", "text"), ("deposit", "الإيداع", "text"), ("spend", "الصرف", "text"), ("transfer", "التحويل", "text"), ("view", "العرض", "text"));
        definitions["cashbox-report"] = TabDefinition("cashbox-report", "تقرير أرصدة الصناديق", ("balance", "الرصيد الحالي", "number"), ("cashbox", "الصندوق", "text"), ("deposits", "الإيداعات", "number"), ("incoming", "تحويلات داخلة", "number"), ("opening", "الرصيد الافتتاحي", "number"), ("outgoing", "تحويلات خارجة", "number"), ("spending", "المصروف", "number"));
        definitions["cashbox-transfer-input"] = TabDefinition("cashbox-transfer-input", "تحويل بين الصناديق", ("amount", "المبلغ", "number"), ("date", "التاريخ", "date"), ("from", "من صندوق", "text"), ("reason", "سبب/بيان التحويل", "multiline"), ("reference", "المرجع", "text"), ("to", "إلى صندوق", "text"));
        definitions["cashbox-view"] = TabDefinition("cashbox-view", "الصناديق", ("balance", "الرصيد", "number"), ("custodian", "أمين الصندوق", "text"), ("function", "وظيفة الصندوق", "text"), ("name", "الصندوق", "text"), ("note", "ملاحظات", "multiline"), ("receiveSources", "مصادر الاستقبال", "text"), ("spendingAllowed", "السماح بالصرف", "text"), ("status", "الحالة", "text"), ("transferTargets", "وجهات التحويل", "text"));
        definitions["credit-movements"] = TabDefinition("credit-movements", "حركات الدين", ("amount", "المبلغ", "number"), ("balance", "الرصيد", "number"), ("credit", "صاحب الدين", "text"), ("date", "التاريخ", "date"), ("note", "ملاحظات", "text"), ("type", "العملية", "text"));
        definitions["department-users"] = TabDefinition("department-users", "مستخدمو الفرع", ("active", "مفعّل", "text"), ("displayName", "الاسم الظاهر", "text"), ("role", "الدور", "text"), ("username", "اسم المستخدم", "text"));
        definitions["double-absences"] = TabDefinition("double-absences", "الغياب المزدوج", ("count", "عدد الغيابات", "number"), ("firstDate", "أول غياب", "date"), ("lastDate", "آخر غياب", "date"), ("person", "الاسم", "text"), ("status", "الحالة", "text"), ("type", "الصفة", "text"));
        // This layout and "waiting-formation-state" have identical titles and fields. Changing one
        // does not change the other.
        definitions["formation-state-view"] = TabDefinition("formation-state-view", "حالة الدورة", ("metric", "البيان", "text"), ("note", "المصدر", "text"), ("status", "الحالة", "text"), ("value", "القيمة", "text"));
        definitions["group-payments:extra-sessions"] = TabDefinition("group-payments:extra-sessions", "دفعات التلاميذ", ("amount", "المبلغ", "number"), ("cashbox", "الصندوق", "text"), ("collectorName", "اسم المحصل", "text"), ("collectorUser", "حساب المحصل", "text"), ("date", "التاريخ", "date"), ("group", "الحصة الإضافية", "text"), ("receipt", "رقم الوصل", "text"), ("status", "الحالة", "text"), ("student", "التلميذ", "text"));
        definitions["group-student-discounts"] = TabDefinition("group-student-discounts", "تخفيض التلميذ داخل الفوج", ("amount", "قيمة التخفيض", "number"), ("date", "التاريخ", "date"), ("group", "الفوج", "text"), ("note", "السبب", "multiline"), ("status", "الحالة", "text"), ("student", "التلميذ", "text"));
        definitions["internal-rules"] = TabDefinition("internal-rules", "القانون الداخلي", ("category", "التصنيف", "text"), ("condition", "النص/الشرط", "multiline"), ("status", "الحالة", "text"), ("title", "العنوان", "text"));
        // The "order" column is numeric, so receipt conditions can be sorted by value rather than
        // as text.
        definitions["internal-rules:شروط الوصل"] = TabDefinition("internal-rules:شروط الوصل", "شروط الوصل", ("condition", "نص الشرط", "multiline"), ("order", "الترتيب", "number"), ("status", "مفعّل", "text"), ("title", "العنوان", "text"));
        // This invoice layout uses French labels while every other layout uses Arabic.
        definitions["invoice-fr"] = TabDefinition("invoice-fr", "Facture", ("customer", "Client", "text"), ("date", "Date", "date"), ("method", "Mode de paiement", "text"), ("note", "Observation", "multiline"), ("number", "N° facture", "text"), ("paid", "Payé", "number"), ("remaining", "Reste", "number"), ("stamp", "Timbre", "number"), ("status", "État", "text"), ("supplier", "Fournisseur", "text"), ("tax", "Taxe", "number"), ("total", "Total", "number"));
        definitions["library-loans"] = TabDefinition("library-loans", "إعارة/إرجاع", ("book", "الكتاب", "text"), ("date", "تاريخ الخروج", "date"), ("dueDate", "تاريخ الاستحقاق", "date"), ("note", "ملاحظات", "text"), ("returnDate", "تاريخ الإرجاع", "date"), ("status", "الحالة", "text"), ("student", "التلميذ", "text"));
        definitions["linked-students"] = TabDefinition("linked-students", "تلاميذ الفوج", ("code", "الرمز", "text"), ("name", "الاسم الكامل", "text"), ("phone", "الهاتف", "text"), ("status", "الحالة", "text"));
        definitions["monthly-group-calendar-state"] = TabDefinition("monthly-group-calendar-state", "حالة الأشهر", ("completedSessions", "الحصص المكتملة", "text"), ("late", "المتأخر", "number"), ("month", "الشهر التقويمي", "text"), ("payments", "الدفعات", "number"), ("periodEnd", "إلى", "date"), ("periodStart", "من", "date"), ("sessions", "الحصص", "text"), ("status", "الحالة", "text"));
        definitions["next-groups"] = TabDefinition("next-groups", "الجولات التالية غير المدفوعة", ("fee", "المبلغ", "number"), ("name", "الفوج/الدورة", "text"), ("start", "البداية", "date"), ("status", "الحالة", "text"));
        definitions["programmes:waiting-list"] = TabDefinition("programmes:waiting-list", "برنامج الدورة المنتظرة", ("day", "اليوم", "text"), ("duration", "المدة", "text"), ("room", "القاعة", "text"), ("teacher", "الأستاذ", "text"), ("time", "الوقت", "text"));
        definitions["reception-attendance"] = TabDefinition("reception-attendance", "حضور الحصة", ("date", "التاريخ", "date"), ("group", "الفوج/الدورة", "text"), ("note", "الملاحظة", "text"), ("presence", "الحضور", "text"), ("reminder", "التذكير", "text"), ("student", "التلميذ", "text"));
        definitions["reception-attendance-note"] = TabDefinition("reception-attendance-note", "ملاحظة الحضور", ("note", "الملاحظة", "multiline"), ("reminder", "التذكير", "text"));
        definitions["reception-daily-journal"] = TabDefinition("reception-daily-journal", "اليومية المالية", ("amount", "المبلغ", "number"), ("date", "التاريخ", "date"), ("name", "صاحب العملية", "text"), ("reference", "المرجع", "text"), ("responsible", "المسؤول", "text"), ("status", "الحالة", "text"), ("type", "العملية", "text"));
        definitions["reception-next-unpaid"] = TabDefinition("reception-next-unpaid", "الجولات التالية غير المدفوعة", ("amount", "الباقي", "number"), ("group", "الفوج", "text"), ("periodLabel", "الجولة", "text"), ("status", "الحالة", "text"), ("student", "التلميذ", "text"));
        definitions["reception-sessions"] = TabDefinition("reception-sessions", "تصديق الحصص", ("date", "التاريخ", "date"), ("group", "الفوج", "text"), ("kind", "النوع", "text"), ("room", "القاعة", "text"), ("status", "الحالة", "text"), ("teacher", "الأستاذ", "text"), ("time", "الوقت", "text"));
        definitions["reception-student-schedule"] = TabDefinition("reception-student-schedule", "توقيت التلميذ", ("day", "اليوم", "text"), ("duration", "المدة", "text"), ("group", "الفوج/الدورة", "text"), ("kind", "النوع", "text"), ("room", "القاعة", "text"), ("teacher", "الأستاذ", "text"), ("time", "الوقت", "text"));
        definitions["reception-student-state"] = TabDefinition("reception-student-state", "حالة التلميذ", ("amount", "المبلغ", "number"), ("date", "التاريخ", "date"), ("note", "ملاحظات", "text"), ("reference", "المرجع", "text"), ("status", "الحالة", "text"), ("type", "العملية", "text"));
        definitions["rotation-balance-view"] = TabDefinition("rotation-balance-view", "رصيد الفوج", ("amount", "المبلغ", "number"), ("metric", "البيان", "text"), ("note", "طريقة الحساب", "text"), ("status", "الحالة", "text"));
        definitions["rotation-round-view"] = TabDefinition("rotation-round-view", "حالة الفوج", ("date", "التاريخ", "date"), ("globalSession", "ترتيب الحصة", "text"), ("round", "الجولة", "text"), ("roundEnd", "نهاية أربعة أسابيع", "date"), ("roundStart", "بداية الجولة", "date"), ("roundStatus", "حالة الجولة", "text"), ("sessionInRound", "الحصة داخل الجولة", "text"), ("sessionStatus", "حالة الحصة", "text"), ("time", "الوقت", "text"), ("weeklyFrequency", "النظام الأسبوعي", "text"));
        definitions["student-archive"] = TabDefinition("student-archive", "أرشيف التلميذ", ("date", "التاريخ", "date"), ("details", "التفاصيل", "text"), ("student", "التلميذ", "text"), ("type", "النوع", "text"));
        definitions["student-blacklist"] = TabDefinition("student-blacklist", "القائمة السوداء", ("date", "التاريخ", "date"), ("reason", "السبب", "text"), ("status", "الحالة", "text"), ("student", "التلميذ", "text"));
        definitions["student-exits"] = TabDefinition("student-exits", "إذن خروج تلميذ", ("authorizedBy", "المرخّص", "text"), ("date", "التاريخ", "date"), ("note", "ملاحظات", "multiline"), ("number", "رقم الخروج", "text"), ("reason", "السبب", "text"), ("recipient", "المستلم", "text"), ("returnTime", "وقت الرجوع", "text"), ("status", "الحالة", "text"), ("student", "التلميذ", "text"), ("time", "الوقت", "text"));
        definitions["student-exits-note"] = TabDefinition("student-exits-note", "ملاحظة خروج", ("note", "ملاحظات", "multiline"), ("reason", "السبب", "multiline"));
        definitions["student-insurance"] = TabDefinition("student-insurance", "التأمين", ("date", "تاريخ التأمين", "date"), ("expiry", "تاريخ الانتهاء", "date"), ("note", "ملاحظات", "text"), ("student", "التلميذ", "text"));
        definitions["student-journal"] = TabDefinition("student-journal", "يومية التلاميذ", ("date", "التاريخ", "date"), ("details", "التفاصيل", "multiline"), ("kind", "النوع", "text"), ("responsible", "المسؤول", "text"), ("student", "التلميذ", "text"));
        definitions["student-memberships"] = TabDefinition("student-memberships", "أفواج التلميذ", ("duration", "عدد الساعات", "text"), ("name", "الفوج/الدورة", "text"), ("status", "الحالة", "text"), ("teacher", "الأستاذ", "text"), ("type", "النوع", "text"));
        definitions["student-payment-note"] = TabDefinition("student-payment-note", "ملاحظة الوصل", ("note", "الملاحظة", "multiline"));
        definitions["student-payment-window-history"] = TabDefinition("student-payment-window-history", "سجل الدفعات", ("amount", "المبلغ", "number"), ("date", "التاريخ", "date"), ("group", "الفوج/الدورة", "text"), ("method", "النوع", "text"), ("periodLabel", "الفترة", "text"), ("status", "الحالة", "text"));
        // This is the widest layout, at fifteen columns. "paidBefore", "tariff" and
        // "remainingAfter" match the figures the payment screen shows and the result it reads
        // back.
        definitions["student-payments"] = TabDefinition("student-payments", "دفعة التلميذ", ("amount", "المبلغ", "number"), ("cashbox", "الصندوق", "text"), ("collectorName", "اسم المحصل", "text"), ("collectorUser", "حساب المحصل", "text"), ("date", "التاريخ", "date"), ("group", "الفوج/الدورة", "text"), ("kind", "النوع", "text"), ("note", "ملاحظات", "text"), ("paidBefore", "مدفوع سابقاً", "number"), ("periodLabel", "الفترة/الجولة", "text"), ("receipt", "رقم الوصل", "text"), ("remainingAfter", "الباقي", "number"), ("status", "الحالة", "text"), ("student", "التلميذ", "text"), ("tariff", "التعريفة", "number"));
        definitions["student-radiation"] = TabDefinition("student-radiation", "الشطب", ("date", "التاريخ", "date"), ("reason", "السبب", "text"), ("status", "الحالة", "text"), ("student", "التلميذ", "text"));
        definitions["student-radiation-reason"] = TabDefinition("student-radiation-reason", "سبب الشطب", ("reason", "السبب", "multiline"));
        definitions["student-schedule"] = TabDefinition("student-schedule", "جدول توقيت التلميذ", ("day", "اليوم", "text"), ("duration", "المدة", "text"), ("group", "الفوج/الدورة", "text"), ("room", "القاعة", "text"), ("teacher", "الأستاذ", "text"), ("time", "الوقت", "text"));
        definitions["teacher-schedule"] = TabDefinition("teacher-schedule", "جدول توقيت الأستاذ", ("day", "اليوم", "text"), ("duration", "المدة", "text"), ("group", "الفوج/الدورة", "text"), ("room", "القاعة", "text"), ("time", "الوقت", "text"), ("type", "النوع", "text"));
        definitions["teacher-student-payment-details"] = TabDefinition("teacher-student-payment-details", "تفاصيل دفعات التلاميذ", ("amount", "المبلغ", "number"), ("date", "التاريخ", "date"), ("group", "الفوج/الدورة", "text"), ("receipt", "رقم الوصل", "text"), ("status", "الحالة", "text"), ("student", "التلميذ", "text"));
        definitions["teachers:دفعات إضافية"] = TabDefinition("teachers:دفعات إضافية", "دفعة أستاذ إضافية", ("amount", "المبلغ", "number"), ("date", "التاريخ", "date"), ("note", "ملاحظات", "multiline"), ("person", "الأستاذ", "text"), ("status", "الحالة", "text"), ("type", "النوع", "text"));
        definitions["waiting-formation-state"] = TabDefinition("waiting-formation-state", "حالة الدورة", ("metric", "البيان", "text"), ("note", "المصدر", "text"), ("status", "الحالة", "text"), ("value", "القيمة", "text"));
        definitions["waiting-list-students"] = TabDefinition("waiting-list-students", "تلاميذ الانتظار", ("code", "الرمز", "text"), ("name", "الاسم الكامل", "text"), ("phone", "الهاتف", "text"), ("status", "الحالة", "text"));
        definitions["waiting-list:الدورات المنتظرة"] = TabDefinition("waiting-list:الدورات المنتظرة", "الدورات المنتظرة", ("amount", "التعريفة", "number"), ("date", "التاريخ", "date"), ("group", "الدورة", "text"), ("note", "ملاحظات", "text"), ("status", "الحالة", "text"));
        definitions["waiting-list:حالة الدورة"] = TabDefinition("waiting-list:حالة الدورة", "حالة الدورة", ("amount", "التعريفة", "number"), ("group", "الدورة", "text"), ("note", "المتابعة", "text"), ("status", "الحالة", "text"));
        return definitions;
    }

    /// <summary>
    /// Opens the payment screen for one student. The permission check and the exemption check run
    /// before any screen is built, so a refused student never reaches the form.
    /// </summary>
    private void ShowStudentPayment(DataRecord student)
    {
        if (!WfPaymentPermission())
        {
            Alert("ليست لديك صلاحية دفع التلميذ.");
            return;
        }

        // An exempt student is turned away here instead of being shown a zero-amount form. The
        // message tells staff to remove the exemption from the student's file first.
        if (TabYes(student["exempt"]))
        {
            Alert("هذا التلميذ معفى من الدفع. ألغِ الإعفاء من ملفه قبل تسجيل وصل.");
            return;
        }

        // Payment targets come from the service and are then narrowed by WfPaymentTargetAllowed.
        // The list is built once, before the screen callback runs, so it is not recomputed when
        // the screen content is drawn.
        var targets = StudentPaymentService.GetTargets(Store, student).Where(WfPaymentTargetAllowed).ToList();
#if UNJOINED
        Screen("دفع التلميذ • " + Display(student), () =>
        {
            AddText("التلميذ: " + Display(student) + "\nالهاتف: " + Safe(student["phone"]));
            // With no allowed target, the screen only offers a way back and no input fields are
            // created.
            if (targets.Count == 0)
            {
                AddText("لا توجد دورة أو فوج نشط يسمح بالدفع لهذا التلميذ.");
                AddButton("العودة للتلاميذ", () => ShowStudents());
                return;
            }

            // Only the first allowed target is used, so which group or course is charged depends
            // on the order GetTargets returns.
            var target = targets[0];
            var paidBefore = StudentPaymentService.PaidBeforeForCurrentYear(Store, target);
            // The remaining amount is clamped at zero, so an overpayment shows 0 instead of a
            // negative value. For example, a tariff of 3000 with 3500 already paid gives 0, not
            // -500.
            var remaining = Math.Max(0, target.Tariff - paidBefore);
            AddText("الفوج/الدورة: " + Display(target) + "\nالتعريفة: " + Money(target.Tariff) + "\nالمدفوع مسبقاً: " + Money(paidBefore) + "\nالباقي: " + Money(remaining));

            EditText amountBox;
            EditText dateBox;
            EditText commentBox;
            EditText receiptsBox;

            // The amount is prefilled with the full remaining balance in two-decimal form, such as
            // 1500.00. The "0.00" format uses the current culture, so the decimal separator can be
            // a comma on some devices.
            AddControl("المبلغ المدفوع الآن", amountBox = new EditText(this)
            {
                Text = remaining.ToString("0.00"),
                InputType = Android.Text.InputTypes.ClassNumberDecimal | Android.Text.InputTypes.NumberFlagDecimal
            });
            // The date is today's local date in dd/MM/yyyy form, for example 05/03/2025.
            AddControl("تاريخ الدفع", dateBox = new EditText(this)
            {
                Text = DateTime.Now.ToString("dd/MM/yyyy")
            });
            // Disabling the box and removing its key listener together make the payment date
            // read-only, so staff cannot backdate or postdate a receipt from this screen.
            dateBox.Enabled = false;
            dateBox.SetKeyListener(null);
            AddControl("تعليق الوصل", commentBox = new EditText(this));
            AddControl("أرقام الوصولات", receiptsBox = new EditText(this));

            // Saving runs three steps in a fixed order: save the draft, execute it, then read back
            // the resulting state. Each step throws a user-facing message if it fails, so a later
            // step never runs after an earlier one fails.
            AddButton("حفظ وإصدار وصل الدفع", () =>
            {
                try
                {
                    if (search == null)
                        throw new InvalidOperationException("نموذج التلميذ غير متاح.");

                    if (!TabCommand<object>(search, "SaveDraft"))
                        throw new InvalidOperationException("تعذر حفظ بيانات الوصل.");

                    if (!TabCommand<object>(search, "Execute"))
                        throw new InvalidOperationException("تعذر إنشاء الوصل.");

                    // "StateObject" is tried first and "State" is the fallback. Only a
                    // StatePaymentExecutionResult counts as success, so any other result type or a
                    // null result is reported as an unissued receipt.
                    var result = TabProperty<object>(search, "StateObject") ?? TabProperty<object>(search, "State");
                    if (result is not StatePaymentExecutionResult paymentResult)
                        throw new InvalidOperationException("لم يتم إصدار الوصل. تحقق من المبلغ والتاريخ وأرقام الوصولات.");

                    // Store changes are saved only after a valid payment result is obtained. A
                    // failure in any earlier step leaves nothing committed through this call.
                    Store.SaveChanges();
                    Alert("تم حفظ الوصل بنجاح.\nالمبلغ: " + Money(paymentResult.Amount) + "\nالباقي: " + Money(paymentResult.RemainingAfter));
                    // After success the student file is reopened, so the payment screen is not
                    // left showing stale balances.
                    OpenStudent(student);
                }
                catch (Exception exception)
                {
                    // Every failure, including the step-specific messages above, is shown in one
                    // alert. The user stays on the form so they can correct the amount or receipt
                    // numbers and try again.
                    Alert("تعذر حفظ الوصل: " + exception.Message);
                }
            });
            AddButton("العودة لملف التلميذ", () => OpenStudent(student));
        }, true);
#else
        Screen("دفع التلميذ • " + Display(student), () => { _ = WfStudentPaymentPeriodsAsync(student); StudentPaymentChoice(student, targets); }, true);
#endif
    }
}
