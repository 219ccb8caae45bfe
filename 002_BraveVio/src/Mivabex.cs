namespace BraveVio;

#if WINDOWS
internal static class TeacherCompensationUi
{
    internal static void PayForTeacher(
        System.Windows.Window owner,
        DataStore store,
        DataRecord teacher,
        Action<string,string> audit)
    {
        var choices = TeacherCompensationService.GroupsForTeacher(store, teacher)
            .Select(item => (Label(item.ModuleKey) + " • " + WorkspaceUi.Display(item.Group), item.Group))
            .ToList();
        var group = WorkspaceUi.ChooseRecord(owner, "اختيار فوج الأستاذ", choices);
        if (group is null) return;
        // Re-queries the teacher's groups to recover the module key of the chosen record, matched
        // by Id. If the group has since gone, nothing happens.
        var option = TeacherCompensationService.GroupsForTeacher(store,teacher)
            .FirstOrDefault(item => item.Group.Id == group.Id);
        if (option is null) return;
        PayForGroup(owner,store,option.ModuleKey,option.Group,teacher,audit);
    }

    internal static void PayForGroup(
        System.Windows.Window owner,
        DataStore store,
        string moduleKey,
        DataRecord group,
        DataRecord? teacher,
        Action<string,string> audit)
    {
        teacher ??= TeacherCompensationService.FindTeacherForGroup(store,group);
        if (teacher is null)
        {
            OnlineMessageBox.Show(owner,"لا يوجد أستاذ مرتبط بهذا الفوج.","أجر الأستاذ",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Warning);
            return;
        }

        var period = ChoosePeriod(owner,store,moduleKey,group);
        // For "formations" ChoosePeriod always returns null, so only the other modules treat null
        // as a cancelled choice.
        if (moduleKey!="formations" && period is null) return;
        // These fallbacks match the placeholder period ChoosePeriod builds when none exist: round
        // "1", or the current month in invariant "yyyy-MM" form so the key does not depend on the
        // user's culture.
        string periodKey = moduleKey switch
        {
            "rotations" => period?["roundNumber"] ?? "1",
            "monthly-groups" => period?["monthKey"] ?? DateTime.Today.ToString("yyyy-MM",System.Globalization.CultureInfo.InvariantCulture),
            _ => "FORMATION"
        };
        // Every module maps to a label here; any key other than the two listed falls through to
        // the whole-course label.
        string periodLabel = moduleKey switch
        {
            "rotations" => period?["round"] ?? "الجولة الحالية",
            "monthly-groups" => period?["month"] ?? "الشهر الحالي",
            _ => "الدورة كاملة"
        };

        var result = TeacherCompensationService.Calculate(store,moduleKey,group,teacher,periodKey,periodLabel);
        // Checked before Outstanding so that a period with nothing earned is not reported as fully
        // paid.
        if (result.Expected<=0)
        {
            OnlineMessageBox.Show(owner,
                "لا يوجد استحقاق محسوب لهذه الفترة بعد. تحقق من الحصص أو التلاميذ أو تعريفة الأستاذ.",
                "أجر الأستاذ",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Information);
            return;
        }
        if (result.Outstanding<=0)
        {
            OnlineMessageBox.Show(owner,$"هذه الفترة مسددة بالكامل.\nالمستحق: {result.Expected:0.##}\nالمدفوع: {result.Paid:0.##}","أجر الأستاذ",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Information);
            return;
        }
        string summary = $"الأستاذ: {WorkspaceUi.Display(teacher)}\nالفوج: {WorkspaceUi.Display(group)}\n" +
                         $"الفترة: {result.PeriodLabel}\nالمعيار: {result.Criterion}\n" +
                         $"الحصص الصحيحة: {result.ValidSessionCount}/{result.SessionCount}\n" +
                         $"التلاميذ: {result.StudentCount} • الحاضرون: {result.PresentCount} • الغائبون: {result.AbsentCount}\n" +
                         $"المستحق: {result.Expected:0.##}\nالمدفوع سابقاً: {result.Paid:0.##}\n" +
                         $"المبلغ الذي سيُصرف: {result.Outstanding:0.##}\n\n{result.Note}";
        // Nothing is posted unless the user explicitly answers Yes; closing the dialog counts as a
        // refusal.
        if (OnlineMessageBox.Show(owner,summary,"تأكيد دفع أجر الأستاذ",System.Windows.MessageBoxButton.YesNo,System.Windows.MessageBoxImage.Question)!=System.Windows.MessageBoxResult.Yes)
            return;
        // A null result means nothing was recorded, so the audit entry and the success message are
        // written only after a posting that succeeded.
        if (TeacherCompensationService.Post(store,result,PermissionRuntime.CurrentUser)is null)
        {
            OnlineMessageBox.Show(owner,"تعذر تسجيل الصرف: تحقق من وجود صندوق رواتب نشط ومن صلاحية الصرف.","أجر الأستاذ",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Warning);
            return;
        }
        audit("صرف أجر أستاذ حسب الفوج",$"{WorkspaceUi.Display(teacher)} ← {WorkspaceUi.Display(group)} • {result.PeriodLabel} • {result.Outstanding:0.##}");
        OnlineMessageBox.Show(owner,$"تم تسجيل صرف {result.Outstanding:0.##} من صندوق الرواتب.","أجر الأستاذ",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// Returns null for "formations", for a cancelled choice, or a single period without asking
    /// when only one exists.
    /// </summary>
    private static DataRecord? ChoosePeriod(System.Windows.Window owner,DataStore store,string moduleKey,DataRecord group)
    {
        if (moduleKey=="formations") return null;
        // A round can have several entries, so only the first record per roundNumber is kept. The
        // records are modified in place to add a "name" the picker can display.
        var periods = (moduleKey=="rotations"
            ? RotationRoundService.Build(store,group).GroupBy(item=>item["roundNumber"]).Select(items=>items.First()).Select(item=>{ item["name"] = item["round"]+" • "+item["roundStatus"]; return item; })
            : MonthlyGroupPeriodService.Build(store,group).Select(item=>{ item["name"] = item["month"]+" • "+item["status"]; return item; })).ToList();
        // With no periods built yet, a single placeholder for the current round or month is
        // offered, named after the group.
        if (periods.Count==0)
        {
            var placeholderPeriod = new DataRecord();
            if (moduleKey=="rotations"){ placeholderPeriod["roundNumber"]="1"; placeholderPeriod["round"]="الجولة الحالية"; }
            else { placeholderPeriod["monthKey"]=DateTime.Today.ToString("yyyy-MM",System.Globalization.CultureInfo.InvariantCulture); placeholderPeriod["month"]="الشهر الحالي"; }
            placeholderPeriod["name"]=WorkspaceUi.Display(group); periods.Add(placeholderPeriod);
        }
        // A single period is returned without showing the picker.
        return periods.Count==1
            ? periods[0]
            : WorkspaceUi.ChooseRecord(owner,"اختيار فترة أجر الأستاذ",periods.Select(item=>("فترة", item)));
    }

    /// <summary>
    /// Falls back to the raw module key when the catalog has no entry for it.
    /// </summary>
    private static string Label(string module)
        => ModuleCatalog.Find(module)?.TitleAr ?? module;
}
#endif

/// <summary>
/// One file entry of an update manifest; the attributes fix the JSON key names.
/// </summary>
public sealed class LocalUpdateFile
{
    [System.Text.Json.Serialization.JsonPropertyName("length")]
    public long Length { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("path")]
    public string RelativePath { get; init; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = string.Empty;
}

/// <summary>
/// The attributes bind these properties to the manifest's camelCase JSON keys. Every string
/// defaults to empty and Files to an empty list when a key is absent.
/// </summary>
public sealed class LocalUpdateManifest
{
    [System.Text.Json.Serialization.JsonPropertyName("productId")]
    public string ProductId { get; init; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("createdAt")]
    public string CreatedAt { get; init; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("releaseNotes")]
    public string ReleaseNotes { get; init; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("files")]
    public List<LocalUpdateFile> Files { get; init; } = new();
}
