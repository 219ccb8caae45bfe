// The losing copies of members that stand twice in MainActivity, moved here out of the pieces that
// are built. This file is out of the build (BraveVio.AndroidClient.csproj names it); the copy that is
// built is named above each member.
namespace BraveVio.AndroidClient;

public partial class MainActivity
{
    // From MainActivity.cs. Built copy: MainActivity.ArchiveImportNotes.cs EditNote (saves inside RunOnlineAtomicAsync).
    private void EditNote(string module, DataRecord record) => Screen("ملاحظة", () =>
    {
        var view = Input("الملاحظة", record["note"], int.MaxValue, true);
        ActionButton("حفظ", () =>
        {
            // The rows are read again when save is pressed, and the edit goes to the stored row
            // found by id rather than to the record that opened the screen. Single throws if that
            // id is now missing or appears twice.
            var rows = Rows(module);
            var current = rows.Single(r => r.Id == record.Id);
            current["note"] = view.Text!.Trim();
            // SaveRows writes back the whole list that was read above, with only this row's note
            // changed.
            SaveRows(module, rows);
            Audit("ملاحظة", module);
            ShowRecord(module, current);
        });
    }, true);

    // From MainActivity.BadgeEditor.cs. Built copy: MainActivity.RecordsAndOnline.cs ShowRecord (the general record screen).
	private void ShowRecord(string module, DataRecord record)
	{
		if (module == "attendance")
		{
			// An attendance row opens the presence screen of its student. The match compares each
			// student's Id, turned into text, with the row's studentId text. A row whose studentId
			// is empty or names no stored student falls back to the module list.
			if (System.Linq.Enumerable.FirstOrDefault(Store.GetRecords("students"), candidate => candidate.Id.ToString() == record["studentId"]) is { } linkedStudent)
			{
				ShowPresence("students", linkedStudent);
			}
			else
			{
				ShowModule(module);
			}
			return;
		}
		// The detail screen below is built only for students; every other module goes to its list.
		if (module != "students")
		{
			ShowModule(module);
			return;
		}
		var definition = Modules[module];
		Text(Display(record));
		Field("ID", record["id"]);
		// A hidden field is shown only when CanReveal allows it for this definition.
		foreach (var field in definition.Fields.Where(field => !definition.Hidden.Contains(field.Name) || CanReveal(definition, field)))
		{
			ShowDataField(record, field);
		}
		var student = record;
		// The module name is kept with each related group, so every button below knows which
		// attendance module it writes ("attendance:classGroups").
		var groups = new[] { "classGroups" }.SelectMany(m => Store.GetRelated(student.Id, "student-group", m, true).Select(g => (m, g))).ToList();
		foreach (var group in groups)
		{
			ActionButton(Display(group.Item2), () => ChooseSession(group.Item1, group.Item2, session =>
			{
				// Contains matches fragments, so any status holding either fragment anywhere
				// blocks the edit.
				if (session["status"].Contains("مقف") || session["status"].Contains("مصد"))
				{
					Alert("ألغِ قفل الحصة قبل تعديل الحضور."); return;
				}
				string attendanceModule = "attendance:" + group.Item1;
				// An existing row for the same student and session is reused, so marking twice
				// edits one row rather than adding another. For example, student 12 in session 40
				// looks up the row with studentId "12" and sessionId "40".
				var current = System.Linq.Enumerable.FirstOrDefault(Rows(attendanceModule), r => r["studentId"] == student.Id.ToString() && r["sessionId"] == session.Id.ToString()) ?? new DataRecord();
				current["studentId"] = student.Id.ToString();
				current["student"] = Display(student);
				current["sessionId"] = session.Id.ToString();
				current["groupId"] = group.Item2.Id.ToString();
				current["group"] = Display(group.Item2);
				current["date"] = session["date"];
				current["presence"] = "حاضر";
				// The form is built here with four fields and presence already set to present.
				// Saving returns to this student's screen.
				EditRecord(attendanceModule, current, new ModuleDefinition(attendanceModule, "تسجيل الحضور", "", "", "", "", "", new[] { new FieldDefinition("presence", "حاضر / غائب / متأخر", "text"), new FieldDefinition("time", "وقت الدخول", "text"), new FieldDefinition("lateMinutes", "دقائق التأخر", "number"), new FieldDefinition("note", "الملاحظة", "text") }), savedRecord => ShowRecord("students", student));
			}));
		}
		ActionButton("حضور هذا التلميذ", () => ShowPresence("students", student));
		ActionButton("تعديل", () => EditRecord(module, record, definition, saved => ShowRecord(module, saved)));
		if (IsAdmin || PermissionRuntime.CanCommand("archive", "نقل إلى الأرشيف"))
		{
			ActionButton("نقل إلى الأرشيف", () => Confirm("نقل هذا التلميذ إلى ملفات حذف / نقل إلى الأرشيف؟", async () =>
			{
				// Read-only is checked when the user confirms, not when the button is drawn.
				if (IsReadOnly)
				{
					Alert("قاعدة بيانات الإدارة أو الفرع للقراءة فقط؛ لا نسخة محلية تُعتمد.");
				}
				else
				{
					try
					{
						// An exception thrown inside the block ends the await and reaches the
						// catch below as an alert, and ShowModule is then skipped.
						await RunOnlineAtomicAsync(() =>
						{
							var rows = Rows(module);
							DataRecord current = rows.First(row => row.Id == record.Id);
							// A row with this status stops the archive with a message before any
							// field of the row is changed.
							if (current["status"] == "محول وطني") throw new InvalidOperationException("لا يُحذف التلميذ المحوّل إلى وزارة التربية ويبقى ضمن الأرشيف لسنة واحدة على الأقل.");
							current["status"] = "محذوف / أرشفة";
							// The "o" round-trip format of a UTC time, e.g.
							// 2024-01-02T03:04:05.0000000Z.
							current["deletedAt"] = DateTime.UtcNow.ToString("o");
							current["deletedBy"] = UserName;
							SaveRows(module, rows);
							Audit("نقل إلى الأرشيف", module, Display(current));
						});
						ShowModule(module);
					}
					catch (Exception ex)
					{
						Alert(ex.Message);
					}
				}
			}));
		}
	}

    // From MainActivity.CashboxStockTabs.cs. Built copy: MainActivity.BadgeEditor.cs ShowBadgeEditor (the full editor, with its form).
        void ShowBadgeEditor(DataRecord? original = null)
        {
            var isNew = original is null || original.Id == 0;
            // && binds tighter than ||, so every user needs module:badges, and only non-admins
            // also need the command. Which command is checked depends on whether the badge is new
            // or already saved.
            if (!Can("module:badges") || !IsAdmin && !PermissionRuntime.CanCommand("badges", isNew ? "إضافة F1" : "حفظ وإفراغ F5"))
            { Alert("لا تملك صلاحية حفظ البطاقات."); return; }
            // An existing badge must be among the rows the account can see, so an id from outside
            // that scope is refused.
            if (!isNew && !Rows("badges").Any(row => row.Id == original!.Id && IsBadgePersonVisible(row)))
            { Alert("البطاقة خارج نطاق حسابك."); return; }
            // The editor works on a clone, so the passed record stays unchanged until a save. A
            // new badge starts as type تلميذ and status مفعّلة.
            var draft = original?.Clone() ?? TabRow(("type", "تلميذ"), ("status", "مفعّلة"));
            ShowBadgeDraft(original, draft);
        }

    // From MainActivity.StudentCashbox.cs. Built copy: MainActivity.cs MarkAttendance (SessionGenerationService.MarkEveryonePresent).
    void MarkEveryonePresent(string module, DataRecord session)
    {
        var actualModule = ModuleCatalog.PairedAttendance(module);
        ActionButton("الجميع حاضر", async () =>
        {
            var count = 0;
            try
            {
                await RunOnlineAtomicAsync(() =>
                {
                    // Extra sessions are marked here. Rows match on either parentId or sessionId
                    // equal to the session id, and each match gets both presence and status.
                    if (actualModule == "extra-sessions")
                    {
                        var rows = Rows("attendance:extra-sessions");
                        foreach (var r in rows.Where(r => r["parentId"] == session.Id.ToString() || r["sessionId"] == session.Id.ToString()))
                        { r["presence"] = "حاضر"; r["status"] = "حاضر"; count++; }
                        SaveRows("attendance:extra-sessions", rows);
                    }
                    else count = SessionGenerationService.MarkEveryonePresent(Store, actualModule, session);
                    // The audit entry is written inside the same atomic block as the marking.
                    Audit("الجميع حاضر", $"attendance:{actualModule}", session["date"]);
                });
                Refresh();
            }
            catch (Exception ex) { Alert(ex.Message); }
        });
    }

}
