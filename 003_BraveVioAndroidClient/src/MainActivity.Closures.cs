/*
 * These nested helper classes back several MainActivity screens: session and whole-day generation,
 * manual check-in, photo capture, attaching a photo to a person, and school settings. A
 * form-facing object holds the widgets and context, builds a commit object that carries parsed
 * inputs in and results out, and hands the commit's Run or Save method to an async MainActivity
 * wrapper. Navigation or a result screen follows only after that wrapper finishes. Commit methods
 * check permissions or scope again and throw InvalidOperationException. The async void entry
 * points catch any exception and show its message through Alert, so no failure escapes a UI
 * callback.
 */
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
    private sealed partial class SessionFormContext
    {
        internal bool MatchesGroupRoom(DataRecord r)
        {
            // Compares the record's display text with the group's "room" value using ordinal,
            // case-insensitive comparison, so "Room A" matches "room a" but culture-specific case
            // folding is not applied.
            return activity.Display(r).Equals(group["room"], StringComparison.OrdinalIgnoreCase);
        }

        internal void ShowGroup()
        {
            activity.ShowRecord(moduleKey, group);
        }

        /// <summary>
        /// Returns to the same group view as ShowGroup without committing anything typed into the
        /// form.
        /// </summary>
        internal void CancelForm()
        {
            activity.ShowRecord(moduleKey, group);
        }
    }

    private sealed class SessionFormFields
    {
        /// <summary>
        /// Position 0 means no room, and later positions are offset by one into owner.rooms.
        /// </summary>
        public Spinner room;

        public EditText date;

        public EditText time;

        public SessionFormContext owner;

        /// <summary>
        /// Parses date and time, then runs SessionCommit.Run through WfCommitAsync and opens the
        /// created session only if the commit reports success.
        /// </summary>
        internal async void GenerateSession()
        {
            try
            {
                SessionCommit commit = new SessionCommit();
                commit.form = this;
                // An unparseable date stops here without an alert from this method.
                if (!owner.activity.WfDate(date.Text, out commit.sessionDate))
                {
                    return;
                }
                // Digits are normalised by WfAsciiDigits before strict "hh:mm" parsing; "16:00"
                // becomes 16 hours, and any negative value or one of 24 hours or more is rejected.
                if (!TimeSpan.TryParseExact(WfAsciiDigits(time.Text), "hh\\:mm", CultureInfo.InvariantCulture, out commit.sessionTime) || commit.sessionTime < TimeSpan.Zero || commit.sessionTime.TotalHours >= 24.0)
                {
                    owner.activity.Alert("اكتب وقتاً صحيحاً مثل 16:00.");
                    return;
                }
                // Outputs are cleared before the commit so that Run alone fills them.
                commit.session = null;
                commit.attendance = 0;
                if (!await owner.activity.WfCommitAsync(commit.Run))
                {
                    return;
                }
                // The session is opened under the "sessions:" prefix with the module key, the same
                // key Run uses for its audit entry.
                owner.activity.ShowRecord("sessions:" + owner.moduleKey, commit.session);
            }
            catch (Exception ex)
            {
                owner.activity.Alert(ex.Message);
            }
        }

        internal async void GenerateDate()
        {
            try
            {
                DateCommit commit = new DateCommit();
                commit.form = this;
                if (!owner.activity.WfDate(date.Text, out commit.sessionDate))
                {
                    return;
                }
                // Whole-day generation is limited to today or earlier; a session for a future date
                // can still be made one at a time through GenerateSession.
                if (commit.sessionDate > DateTime.Today)
                {
                    owner.activity.Alert("لا يمكن توليد تاريخ مستقبلي.");
                    return;
                }
                commit.result = null;
                if (!await owner.activity.WfCommitAsync(commit.Run))
                {
                    return;
                }
                // ShowResult builds the content of the result screen from the result stored by
                // Run.
                owner.activity.Screen("نتيجة توليد التاريخ", commit.ShowResult, true);
            }
            catch (Exception ex)
            {
                owner.activity.Alert(ex.Message);
            }
        }
    }

    /// <summary>
    /// Carries the validated date and time in, and the generated session and attendance count out,
    /// for one single-session commit.
    /// </summary>
    private sealed class SessionCommit
    {
        public DateTime sessionDate;

        public TimeSpan sessionTime;

        public DataRecord session;

        public int attendance;

        public SessionFormFields form;

        internal void Run()
        {
            // Permission and group access are checked again at commit time, and the exception text
            // reaches the caller's catch as an alert.
            if (!form.owner.activity.WfCanAction(form.owner.moduleKey, "توليد حصة") || !form.owner.activity.CanAccessGroup(form.owner.moduleKey, form.owner.group))
            {
                throw new InvalidOperationException("صلاحية التوليد أو الفوج غير متاحة.");
            }
            // With the spinner at position 3, rooms[2] is used; at position 0 the session gets a
            // null room.
            DataRecord room = form.room.SelectedItemPosition > 0 ? form.owner.rooms[form.room.SelectedItemPosition - 1] : null;
            // A null session from the service means failure, and its error text becomes the
            // exception message.
            var (generatedSession, attendanceCount, error) = SessionGenerationService.GenerateSession(form.owner.activity.Store, form.owner.moduleKey, form.owner.group, sessionDate, sessionTime, room);
            if (generatedSession == null)
            {
                throw new InvalidOperationException(error);
            }
            session = generatedSession;
            attendance = attendanceCount;
            // The audit detail joins group name, session date and time, and the count of
            // attendance records created.
            form.owner.activity.Audit("توليد حصة", "sessions:" + form.owner.moduleKey, $"{form.owner.activity.Display(form.owner.group)} • {session["date"]} {session["time"]} • {attendance} سجلات حضور");
        }
    }

    private sealed class DateCommit
    {
        public SessionGenerationResult result;

        public DateTime sessionDate;

        public SessionFormFields form;

        internal void Run()
        {
            if (!form.owner.activity.WfCanAction(form.owner.moduleKey, "توليد تاريخ") || !form.owner.activity.CanAccessGroup(form.owner.moduleKey, form.owner.group))
            {
                throw new InvalidOperationException("صلاحية توليد التاريخ أو الفوج غير متاحة.");
            }
            // Generation is scoped to this group's Id, and the result carries created, skipped and
            // attendance counts plus the created sessions.
            result = SessionGenerationService.GenerateDate(form.owner.activity.Store, form.owner.moduleKey, sessionDate, form.owner.group.Id);
            form.owner.activity.Audit("توليد تاريخ", "sessions:" + form.owner.moduleKey, $"{form.owner.activity.Display(form.owner.group)} • {sessionDate:yyyy-MM-dd} • {result.Created} حصص / {result.AttendanceCreated} حضور / {result.Skipped} متجاوزة");
        }

        internal void ShowResult()
        {
            form.owner.activity.Text($"الحصص المنشأة: {result.Created}\nسجلات الحضور المنشأة: {result.AttendanceCreated}\nالحصص المتجاوزة: {result.Skipped}");
            // An explanatory hint is added only when nothing was created, for example when every
            // session for that day already exists.
            if (result.Created == 0)
            {
                form.owner.activity.Text("لم تنشأ حصة جديدة. راجع يوم البرنامج، ارتباط التلاميذ، والحصص الموجودة سابقاً.");
            }
            foreach (DataRecord session in result.Sessions)
            {
                // foreach gives each iteration its own session variable, so each button opens its
                // own session rather than the last one.
                form.owner.activity.ActionButton(session["date"] + " " + session["time"], delegate
                {
                    form.owner.activity.ShowRecord("sessions:" + form.owner.moduleKey, session);
                });
            }
            SessionFormContext owner = form.owner;
            // The ShowGroup delegate is created once and stored on the owner, so later result
            // screens reuse the same instance.
            owner.activity.ActionButton("ملف الفوج", owner.cachedShowGroup ??= owner.ShowGroup);
        }
    }
    /// <summary>
    /// Drives manual check-in: PickPerson opens a record picker, ConfirmCheckIn checks scope and
    /// asks for confirmation, and a CheckInCommit saves the entry.
    /// </summary>
    private sealed class ManualCheckInPicker
    {
        public string personModule;

        public string kind;

        public MainActivity activity;

        public Action<DataRecord> cachedConfirmCheckIn;

        internal void PickPerson()
        {
            activity.PickRecord(personModule, ConfirmCheckIn);
        }

        internal void ConfirmCheckIn(DataRecord person)
        {
            CheckInCommit checkIn = new CheckInCommit();
            checkIn.owner = this;
            checkIn.person = person;
            // The picked person must still appear among the rows visible to this account, matched
            // by Id.
            if (!activity.Rows(personModule).Any((DataRecord row) => row.Id == checkIn.person.Id))
            {
                activity.Alert("الشخص خارج نطاق حسابك.");
                return;
            }
            activity.Confirm("تسجيل دخول " + activity.Display(checkIn.person) + " الآن؟", checkIn.Confirmed);
        }
    }

    private sealed class CheckInCommit
    {
        public DataRecord person;

        public ManualCheckInPicker owner;

        internal async void Confirmed()
        {
            try
            {
                // Access is checked again after the confirmation dialog, because it may have
                // changed while the dialog was open.
                if (!owner.activity.Can("module:access-control") || !PermissionRuntime.CanCommand("access-control", "حضور اليوم"))
                {
                    throw new InvalidOperationException("لم تعد صلاحية حضور اليوم متاحة.");
                }
                await owner.activity.RunOnlineAtomicAsync(Save);
                // Today's list filters on the same invariant "yyyy-MM-dd" text that Save writes,
                // so the new entry shows up immediately.
                owner.activity.ShowRows("حضور اليوم", "access-control", owner.activity.Rows("access-control").Where((DataRecord row) => row["date"] == DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), false);
            }
            catch (Exception ex)
            {
                owner.activity.Alert(ex.Message);
            }
        }

        internal void Save()
        {
            // Re-reads the person inside the save, so the stored name is the current display text,
            // not the snapshot taken when the person was picked.
            DataRecord currentPerson = owner.activity.Rows(owner.personModule).FirstOrDefault((DataRecord row) => row.Id == person.Id) ?? throw new InvalidOperationException("الشخص لم يعد ضمن نطاق حسابك.");
            DateTime now = DateTime.Now;
            DataRecord checkInRecord = new DataRecord();
            checkInRecord["date"] = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            checkInRecord["time"] = now.ToString("HH:mm", CultureInfo.InvariantCulture);
            checkInRecord["person"] = owner.activity.Display(currentPerson);
            checkInRecord["personId"] = currentPerson.Id.ToString(CultureInfo.InvariantCulture);
            checkInRecord["personModule"] = owner.personModule;
            checkInRecord["type"] = owner.kind;
            checkInRecord["direction"] = "دخول";
            checkInRecord["device"] = "يدوي محلي";
            // The whole access-control list is read, extended by one row and written back as a
            // unit.
            List<DataRecord> accessRows = owner.activity.Rows("access-control");
            accessRows.Add(checkInRecord);
            owner.activity.SaveRows("access-control", accessRows);
            owner.activity.Audit("حضور يدوي", "access-control", checkInRecord["person"]);
        }
    }

    private sealed class ScannedPhoto
    {
        public string path;

        public MainActivity activity;

        /// <summary>
        /// The current _photo bitmap is written as PNG to path before the record pointing at it is
        /// saved.
        /// </summary>
        internal async void SavePhoto()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream pngFile = File.Create(path))
                {
                    activity._photo.Compress(global::Android.Graphics.Bitmap.CompressFormat.Png, 100, pngFile);
                }
                await activity.RunOnlineAtomicAsync(SaveRecord);
            }
            catch (Exception ex)
            {
                activity.Alert(ex.Message);
            }
        }

        internal void SaveRecord()
        {
            DataRecord photoRecord = new DataRecord();
            photoRecord["file"] = path;
            photoRecord["name"] = "صورة " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            photoRecord["date"] = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            photoRecord["ownerUser"] = activity.UserName;
            // A copied list of photo-scanner records is extended and then replaces the stored list
            // through SetRecords.
            List<DataRecord> photoRecords = activity.Store.GetRecords("photo-scanner").ToList();
            photoRecords.Add(photoRecord);
            activity.Store.SetRecords("photo-scanner", photoRecords);
            activity.Audit("حفظ صورة", "photo-scanner", photoRecord["name"]);
        }

        /// <summary>
        /// Copies the saved PNG into the caller's stream and closes the file when the method
        /// returns.
        /// </summary>
        internal void WriteTo(Stream stream)
        {
            using FileStream photoFile = File.OpenRead(path);
            photoFile.CopyTo(stream);
        }
    }

    private sealed class PersonPhotoAttachment
    {
        public MainActivity activity;

        public string module;

        public DataRecord person;

        internal async void AttachPhoto()
        {
            try
            {
                PhotoCommit commit = new PhotoCommit();
                commit.owner = this;
                commit.rows = activity.Rows(module);
                // Single throws if the person is missing or their Id appears more than once, and
                // that error is shown by the catch below.
                commit.current = commit.rows.Single((DataRecord r) => r.Id == person.Id);
                string photosFolder = Path.Combine(activity.Store.DataDirectory, "Photos");
                Directory.CreateDirectory(photosFolder);
                // A name such as "students-12-" followed by 32 hex digits and ".png" keeps
                // repeated attachments for one person from overwriting each other.
                commit.path = Path.Combine(photosFolder, module + "-" + person.Id + "-" + Guid.NewGuid().ToString("N") + ".png");
                using (FileStream pngFile = File.Create(commit.path))
                {
                    activity._photo.Compress(global::Android.Graphics.Bitmap.CompressFormat.Png, 100, pngFile);
                }
                await activity.RunOnlineAtomicAsync(commit.Save);
            }
            catch (Exception ex)
            {
                activity.Alert(ex.Message);
            }
        }
    }

    private sealed class PhotoCommit
    {
        public DataRecord current;

        public string path;

        public List<DataRecord> rows;

        public PersonPhotoAttachment owner;

        internal void Save()
        {
            // current is an element of rows, so setting its photo here changes the list that
            // SaveRows writes.
            current["photo"] = path;
            owner.activity.SaveRows(owner.module, rows);
            owner.activity.Audit("حفظ صورة", owner.module, owner.activity.Display(owner.person));
        }
    }

    private sealed class SettingsEditor
    {
        public Dictionary<string, EditText> edits;

        public MainActivity activity;

        internal async void SaveAndRefresh()
        {
            try
            {
                // Refresh and the confirmation alert run only if saving completes without
                // throwing.
                await activity.RunOnlineAtomicAsync(SaveSettings);
                activity.Refresh();
                activity.Alert("تم الحفظ.");
            }
            catch (Exception ex)
            {
                activity.Alert(ex.Message);
            }
        }

        internal void SaveSettings()
        {
            foreach (KeyValuePair<string, EditText> edit in edits)
            {
                // A null EditText value is stored as an empty string, and keys not in edits keep
                // their existing values.
                activity.Store.Data.Settings[edit.Key] = edit.Value.Text ?? "";
            }
            // The store is saved once, after every edited key has been applied.
            activity.Store.Save();
            activity.Audit("إعدادات", "settings", "حفظ إعدادات المدرسة");
        }
    }

    private sealed partial class ImportRecordsPicker
    {
        public MainActivity activity;

        public string archive;

        public Func<string, string> cachedModuleTitle;

        public Func<DataRecord, CheckBox> cachedRecordCheckBox;
    }
}
