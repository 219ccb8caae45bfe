using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Android.App;
using Android.Widget;

namespace BraveVio.AndroidClient;

public partial class MainActivity : Activity
{
    private sealed partial class lh
    {
        internal bool bzn(DataRecord r)
        {
            return bzi.Display(r).Equals(group["room"], StringComparison.OrdinalIgnoreCase);
        }

        internal void bzo()
        {
            bzi.ShowRecord(moduleKey, group);
        }

        internal void bzp()
        {
            bzi.ShowRecord(moduleKey, group);
        }
    }

    private sealed class li
    {
        public Spinner room;

        public EditText date;

        public EditText time;

        public lh bzq;

        internal async void bzr()
        {
            try
            {
                SessionCommit commit = new SessionCommit();
                commit.form = this;
                if (!bzq.bzi.WfDate(date.Text, out commit.sessionDate))
                {
                    return;
                }
                // The time must be exactly two-digit hours and minutes after digit normalisation,
                // so "9:30" fails and "09:30" passes; the range check then rejects values like
                // 25:00 that the format alone would admit.
                if (!TimeSpan.TryParseExact(WfAsciiDigits(time.Text), "hh\\:mm", CultureInfo.InvariantCulture, out commit.sessionTime) || commit.sessionTime < TimeSpan.Zero || commit.sessionTime.TotalHours >= 24.0)
                {
                    bzq.bzi.Alert("اكتب وقتاً صحيحاً مثل 16:00.");
                    return;
                }
                // Cleared before the commit so that ShowRecord only ever receives the record set
                // by Run in this attempt.
                commit.session = null;
                commit.attendance = 0;
                if (!await bzq.bzi.WfCommitAsync(commit.Run))
                {
                    return;
                }
                bzq.bzi.ShowRecord("sessions:" + bzq.moduleKey, commit.session);
            }
            catch (Exception ex)
            {
                bzq.bzi.Alert(ex.Message);
            }
        }

        internal async void bzs()
        {
            try
            {
                DateCommit commit = new DateCommit();
                commit.form = this;
                if (!bzq.bzi.WfDate(date.Text, out commit.sessionDate))
                {
                    return;
                }
                // Whole-day generation is limited to today or earlier; a session for a future date
                // can still be made one at a time through bzr.
                if (commit.sessionDate > DateTime.Today)
                {
                    bzq.bzi.Alert("لا يمكن توليد تاريخ مستقبلي.");
                    return;
                }
                commit.result = null;
                if (!await bzq.bzi.WfCommitAsync(commit.Run))
                {
                    return;
                }
                bzq.bzi.Screen("نتيجة توليد التاريخ", commit.ShowResult, true);
            }
            catch (Exception ex)
            {
                bzq.bzi.Alert(ex.Message);
            }
        }
    }

    private sealed class SessionCommit
    {
        public DateTime sessionDate;

        public TimeSpan sessionTime;

        public DataRecord session;

        public int attendance;

        public li form;

        internal void Run()
        {
            // Permission and group access are checked again inside the commit, not only when the
            // form opened, because they may have changed while the form was on screen.
            if (!form.bzq.bzi.WfCanAction(form.bzq.moduleKey, "توليد حصة") || !form.bzq.bzi.CanAccessGroup(form.bzq.moduleKey, form.bzq.group))
            {
                throw new InvalidOperationException("صلاحية التوليد أو الفوج غير متاحة.");
            }
            // Position 0 of the room spinner is the "no room" entry, so the rooms list is offset
            // by one: position 3 selects rooms[2].
            DataRecord room = form.room.SelectedItemPosition > 0 ? form.bzq.rooms[form.room.SelectedItemPosition - 1] : null;
            var (dataRecord, num, error) = SessionGenerationService.GenerateSession(form.bzq.bzi.Store, form.bzq.moduleKey, form.bzq.group, sessionDate, sessionTime, room);
            if (dataRecord == null)
            {
                throw new InvalidOperationException(error);
            }
            session = dataRecord;
            attendance = num;
            form.bzq.bzi.Audit("توليد حصة", "sessions:" + form.bzq.moduleKey, $"{form.bzq.bzi.Display(form.bzq.group)} • {session["date"]} {session["time"]} • {attendance} سجلات حضور");
        }
    }

    private sealed class DateCommit
    {
        public SessionGenerationResult result;

        public DateTime sessionDate;

        public li form;

        internal void Run()
        {
            if (!form.bzq.bzi.WfCanAction(form.bzq.moduleKey, "توليد تاريخ") || !form.bzq.bzi.CanAccessGroup(form.bzq.moduleKey, form.bzq.group))
            {
                throw new InvalidOperationException("صلاحية توليد التاريخ أو الفوج غير متاحة.");
            }
            result = SessionGenerationService.GenerateDate(form.bzq.bzi.Store, form.bzq.moduleKey, sessionDate, form.bzq.group.Id);
            form.bzq.bzi.Audit("توليد تاريخ", "sessions:" + form.bzq.moduleKey, $"{form.bzq.bzi.Display(form.bzq.group)} • {sessionDate:yyyy-MM-dd} • {result.Created} حصص / {result.AttendanceCreated} حضور / {result.Skipped} متجاوزة");
        }

        internal void ShowResult()
        {
            form.bzq.bzi.Text($"الحصص المنشأة: {result.Created}\nسجلات الحضور المنشأة: {result.AttendanceCreated}\nالحصص المتجاوزة: {result.Skipped}");
            // A zero count is not an error here; the extra hint lists the usual reasons nothing
            // was created.
            if (result.Created == 0)
            {
                form.bzq.bzi.Text("لم تنشأ حصة جديدة. راجع يوم البرنامج، ارتباط التلاميذ، والحصص الموجودة سابقاً.");
            }
            foreach (DataRecord session in result.Sessions)
            {
                form.bzq.bzi.ActionButton(session["date"] + " " + session["time"], delegate
                {
                    form.bzq.bzi.ShowRecord("sessions:" + form.bzq.moduleKey, session);
                });
            }
            lh owner = form.bzq;
            string text = "ملف الفوج";
            Action onClick;
            // The handler is cached on the owner so repeated result screens reuse the same
            // delegate instance.
            if ((onClick = owner.bzk) == null)
            {
                onClick = (owner.bzk = owner.bzo);
            }
            owner.bzi.ActionButton(text, onClick);
        }
    }
    private sealed class lz
    {
        public string personModule;

        public string kind;

        public MainActivity cbj;

        public Action<DataRecord> cbk;

        internal void cbl()
        {
            cbj.PickRecord(personModule, cbm);
        }

        internal void cbm(DataRecord person)
        {
            CheckInCommit checkIn = new CheckInCommit();
            checkIn.owner = this;
            checkIn.person = person;
            // The picked person must still be in this account's visible rows; the picker alone
            // does not guarantee that.
            if (!cbj.Rows(personModule).Any((DataRecord row) => row.Id == checkIn.person.Id))
            {
                cbj.Alert("الشخص خارج نطاق حسابك.");
                return;
            }
            cbj.Confirm("تسجيل دخول " + cbj.Display(checkIn.person) + " الآن؟", checkIn.Confirmed);
        }
    }

    private sealed class CheckInCommit
    {
        public DataRecord person;

        public lz owner;

        internal async void Confirmed()
        {
            try
            {
                // Rechecked after confirmation because the dialog may stay open while rights are
                // withdrawn.
                if (!owner.cbj.Can("module:access-control") || !PermissionRuntime.CanCommand("access-control", "حضور اليوم"))
                {
                    throw new InvalidOperationException("لم تعد صلاحية حضور اليوم متاحة.");
                }
                await owner.cbj.RunOnlineAtomicAsync(Save);
                // The list is filtered by today's date string, so it must use the same yyyy-MM-dd
                // format the record was saved with.
                owner.cbj.ShowRows("حضور اليوم", "access-control", owner.cbj.Rows("access-control").Where((DataRecord row) => row["date"] == DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), false);
            }
            catch (Exception ex)
            {
                owner.cbj.Alert(ex.Message);
            }
        }

        internal void Save()
        {
            // Looked up again inside the atomic run so a person removed since confirmation aborts
            // the save instead of writing a stale check-in.
            DataRecord dataRecord = owner.cbj.Rows(owner.personModule).FirstOrDefault((DataRecord row) => row.Id == person.Id) ?? throw new InvalidOperationException("الشخص لم يعد ضمن نطاق حسابك.");
            // One timestamp feeds both date and time so a save across midnight cannot record
            // mismatched fields.
            DateTime now = DateTime.Now;
            DataRecord dataRecord2 = new DataRecord();
            dataRecord2["date"] = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            dataRecord2["time"] = now.ToString("HH:mm", CultureInfo.InvariantCulture);
            dataRecord2["person"] = owner.cbj.Display(dataRecord);
            // Invariant culture keeps the stored id and times free of locale digits or separators,
            // so later comparisons by string match.
            dataRecord2["personId"] = dataRecord.Id.ToString(CultureInfo.InvariantCulture);
            dataRecord2["personModule"] = owner.personModule;
            dataRecord2["type"] = owner.kind;
            dataRecord2["direction"] = "دخول";
            dataRecord2["device"] = "يدوي محلي";
            List<DataRecord> list = owner.cbj.Rows("access-control");
            list.Add(dataRecord2);
            owner.cbj.SaveRows("access-control", list);
            owner.cbj.Audit("حضور يدوي", "access-control", dataRecord2["person"]);
        }
    }

    private sealed class mf
    {
        public string path;

        public MainActivity ccb;

        internal async void ccd()
        {
            try
            {
                // The PNG is written before the atomic record save; if that save fails the file
                // stays on disk without a record pointing to it.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream fileStream = File.Create(path))
                {
                    ccb._photo.Compress(global::Android.Graphics.Bitmap.CompressFormat.Png, 100, fileStream);
                }
                await ccb.RunOnlineAtomicAsync(SaveRecord);
            }
            catch (Exception ex)
            {
                ccb.Alert(ex.Message);
            }
        }

        internal void SaveRecord()
        {
            DataRecord dataRecord = new DataRecord();
            dataRecord["file"] = path;
            dataRecord["name"] = "صورة " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            dataRecord["date"] = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            dataRecord["ownerUser"] = ccb.UserName;
            // The full list is copied, appended to and written back, so the module's stored list
            // is replaced as a whole.
            List<DataRecord> list = ccb.Store.GetRecords("photo-scanner").ToList();
            list.Add(dataRecord);
            ccb.Store.SetRecords("photo-scanner", list);
            ccb.Audit("حفظ صورة", "photo-scanner", dataRecord["name"]);
        }

        internal void ccf(Stream stream)
        {
            using FileStream fileStream = File.OpenRead(path);
            fileStream.CopyTo(stream);
        }
    }

    private sealed class mh
    {
        public MainActivity cci;

        public string module;

        public DataRecord person;

        internal async void cck()
        {
            try
            {
                PhotoCommit commit = new PhotoCommit();
                commit.owner = this;
                commit.rows = cci.Rows(module);
                // Single throws if the person is missing or appears twice, which ends in the alert
                // and no record change.
                commit.current = commit.rows.Single((DataRecord r) => r.Id == person.Id);
                string text = Path.Combine(cci.Store.DataDirectory, "Photos");
                Directory.CreateDirectory(text);
                // A fresh GUID per file keeps each save from overwriting an earlier photo of the
                // same person, for example "students-12-<guid>.png".
                commit.path = Path.Combine(text, module + "-" + person.Id + "-" + Guid.NewGuid().ToString("N") + ".png");
                using (FileStream fileStream = File.Create(commit.path))
                {
                    cci._photo.Compress(global::Android.Graphics.Bitmap.CompressFormat.Png, 100, fileStream);
                }
                await cci.RunOnlineAtomicAsync(commit.Save);
            }
            catch (Exception ex)
            {
                cci.Alert(ex.Message);
            }
        }
    }

    private sealed class PhotoCommit
    {
        public DataRecord current;

        public string path;

        public List<DataRecord> rows;

        public mh owner;

        internal void Save()
        {
            // current is an element of rows, so setting the path on it changes the list that
            // SaveRows writes back.
            current["photo"] = path;
            owner.cci.SaveRows(owner.module, rows);
            owner.cci.Audit("حفظ صورة", owner.module, owner.cci.Display(owner.person));
        }
    }

    private sealed class mj
    {
        public Dictionary<string, EditText> edits;

        public MainActivity cco;

        internal async void ccq()
        {
            try
            {
                await cco.RunOnlineAtomicAsync(SaveSettings);
                // Refresh runs only after a successful save; on failure the alert shows and the
                // screen is not reloaded.
                cco.Refresh();
                cco.Alert("تم الحفظ.");
            }
            catch (Exception ex)
            {
                cco.Alert(ex.Message);
            }
        }

        internal void SaveSettings()
        {
            foreach (KeyValuePair<string, EditText> edit in edits)
            {
                // A null field is stored as an empty string so every settings key is kept present.
                cco.Store.Data.Settings[edit.Key] = edit.Value.Text ?? "";
            }
            // Settings are changed in memory first and then persisted in one Save inside the
            // atomic run.
            cco.Store.Save();
            cco.Audit("إعدادات", "settings", "حفظ إعدادات المدرسة");
        }
    }

    private sealed partial class ms
    {
        public MainActivity cdj;

        public string archive;

        public Func<string, string> cdk;

        public Func<DataRecord, CheckBox> cdl;
    }
}
