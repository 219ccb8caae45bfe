/*
 * Adds activity screens that copy chosen archive records into a module, change a record's status
 * and edit its note. Both write paths run inside RunOnlineAtomicAsync: each reloads the module's
 * rows, changes the one row matching the record's Id, saves the whole list and writes an audit
 * entry, then shows the record again.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Linq.Expressions;
using static Android.Views.View;

namespace BraveVio.AndroidClient;

public partial class MainActivity : Activity
{
    private void PickImportRecords(string archive)
    {
        // The chooser lists titles for these six module keys in the same order, so its selected
        // position indexes straight back into this array.
        var modules = new[] { "students", "teachers", "employees", "rotations", "monthly-groups", "formations" };
        var chooser = Choices("نوع السجلات", modules.Select(m => RowDefinition(m).TitleAr).ToArray());
        ActionButton("عرض السجلات", () =>
        {
            var module = modules[chooser.SelectedItemPosition];
            var records = Store.ReadRecordsFromArchive(archive, module).ToList();
            Screen("اختيار سجلات الاستيراد", () =>
            {
                // Keyed by record Id, so ToDictionary throws if the archive yields two records
                // with the same Id.
                var checks = records.ToDictionary(r => r.Id, r => new CheckBox(this) { Text = Display(r) });
                var search = Input("بحث تراكمي");
                var count = Text("0 سجل محدد");
                foreach (var check in checks.Values)
                {
                    Body.AddView(check);
                    // Every box is recounted on each change, so the label stays right even for
                    // boxes the search has hidden.
                    check.CheckedChange += (_, _) => count.Text = checks.Values.Count(c => c.Checked).ToString() + " سجل محدد";
                }
                search.TextChanged += (_, _) =>
                {
                    // Searching only hides or shows boxes and never unchecks them, so hidden
                    // selections are still imported; null text is passed as an empty string.
                    foreach (var record in records) checks[record.Id].Visibility = record.Contains(search.Text ?? "") ? ViewStates.Visible : ViewStates.Gone;
                };
                ActionButton("استيراد المحدد", () =>
                {
                    var selected = checks.Where(c => c.Value.Checked).Select(c => c.Key).ToArray();
                    if (selected.Length == 0) { Alert("اختر سجلًا واحدًا على الأقل."); return; }
                    // The store's returned count, not selected.Length, is what gets audited and
                    // reported.
                    var imported = Store.ImportRecordsFromArchive(archive, module, selected);
                    Audit("استيراد سنة", module, imported.ToString());
                    Alert("استُورد " + imported + " سجل.");
                    ShowModule(module);
                });
            }, true);
        });
    }

    private async Task ChangeRecordStateAsync(string module, DataRecord record, string state)
    {
        await RunOnlineAtomicAsync(() =>
        {
            var rows = Rows(module);
            // Single throws when the Id is missing or duplicated in the fresh rows, so nothing is
            // saved.
            var current = rows.Single(r => r.Id == record.Id);
            current["status"] = state;
            // The paused value is copied from the caller's record, not the stored row, and only
            // when it is non-empty.
            if (record["paused"].Length > 0) current["paused"] = record["paused"];
            SaveRows(module, rows);
            Audit("تغيير الحالة", module, Display(record) + ": " + state);
        });
        // Rows are read again after the atomic block so the screen shows the saved values.
        ShowRecord(module, Rows(module).First(r => r.Id == record.Id));
    }

    private void EditNote(string module, DataRecord record)
    {
        var note = Input("الملاحظة", record["note"], "multiline");
        ActionButton("حفظ", () => SaveNoteAsync(module, record, note));
    }

    /// <summary>
    /// Because this is async void, the catch turns failures from the online save into an alert
    /// instead of letting them escape the button handler.
    /// </summary>
    private async void SaveNoteAsync(string module, DataRecord record, EditText note)
    {
        try
        {
            DataRecord? current = null;
            await RunOnlineAtomicAsync(() =>
            {
                var rows = Rows(module);
                current = rows.Single(r => r.Id == record.Id);
                current["note"] = note.Text ?? "";
                SaveRows(module, rows);
                Audit("ملاحظة", module, Display(current));
            });
            ShowRecord(module, current!);
        }
        catch (Exception error) { Alert(error.Message); }
    }
}
