/*
 * Builds the badge screens: the badge editor, fingerprint file import, archive restore, the local
 * backup list and the permission checklist. Each save re-checks permissions when the button is
 * pressed and writes inside RunOnlineAtomicAsync with Rows, SaveRows and Audit, so a failure
 * inside the block surfaces as an alert. The badge editor keeps its input in a cloned draft
 * record, and any redraw rebuilds the form from that draft. Fingerprint import copies the picked
 * stream to a cache file, validates it, then moves it under the store's data directory before
 * linking it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Widget;
using System.Text.Json;
using AndroidColor = Android.Graphics.Color;
using ArgumentException = System.ArgumentException;
using ArgumentNullException = System.ArgumentNullException;
using ArgumentOutOfRangeException = System.ArgumentOutOfRangeException;
using InvalidOperationException = System.InvalidOperationException;
using NotSupportedException = System.NotSupportedException;
using StringComparer = System.StringComparer;
using StringComparison = System.StringComparison;

namespace BraveVio.AndroidClient;

public partial class MainActivity : Activity
{
	private void ShowBadgeEditor(DataRecord? badge = null)
	{
		// A badge passed with Id 0 is treated as new, just like a null one, and is checked against
		// the add command rather than the edit command.
		bool isNew = badge == null || badge.Id == 0;
		if (!Can("module:badges") || !IsAdmin && !PermissionRuntime.CanCommand("badges", isNew ? "إضافة F1" : "تعديل"))
		{
			Alert("صلاحيات هذا الجهاز لا تتيح فتح بطاقة الاقتراع.");
			return;
		}
		// Edits go to a clone, so leaving without saving leaves the passed record untouched;
		// original keeps the pre-edit person link for comparison at save time.
		DataRecord draft = badge == null ? new DataRecord() : badge.Clone();
		DataRecord original = badge == null ? null : badge.Clone();
		EnterRecordContext("badges");
		// The form is drawn from the draft, so coming back to it after the picker shows the chosen person.
		Screen(isNew ? "إضافة بطاقة" : "تعديل بطاقة • " + badge["person"], () => {
		Text(isNew ? "بطاقة جديدة" : badge["badge"], null);
		var freeNameAllowed = PermissionRuntime.CanCommand("badges", "اسم غير مرتبط");
		string[] types = { "تلميذ", "أستاذ", "موظف" };
		var name = Input("اسم صاحب البطاقة", draft["person"]);
		// The name box is editable only when free names are permitted and no linked person is set;
		// a picked person's name is locked.
		name.Enabled = freeNameAllowed && draft["personId"].Length == 0;
		var type = Choices("الصفة", types);
		type.SetSelection(Math.Max(0, Array.IndexOf(types, draft["type"])));
		var number = Input("رقم البطاقة / الباركود (يتولد عند تركه فارغًا)", draft["badge"]);
		var status = Input("الحالة", draft["status"]);
		// Copies the widgets back into the draft before any redraw or save, because the form is
		// rebuilt from the draft and unsaved typing would otherwise be lost.
		void TabPersistEditorDraft()
		{
			if (draft["personId"].Length == 0) draft["person"] = (name.Text ?? "").Trim();
			draft["type"] = types[Math.Max(0, type.SelectedItemPosition)];
			draft["badge"] = (number.Text ?? "").Trim();
			draft["status"] = (status.Text ?? "").Trim();
		}
		// The person is picked from the module of the chosen kind; another kind redraws the form for it.
		string TabBadgePickSourceModule() => draft["type"] == "أستاذ" ? "teachers" : draft["type"] == "موظف" ? "employees" : "students";
		// A redraw only happens when the selection differs from the draft's kind, so the redrawn
		// form, which selects that same kind, does not trigger another redraw.
		type.ItemSelected += (_, _) => { if (types[type.SelectedItemPosition] != draft["type"]) { TabPersistEditorDraft(); Refresh(); } };

		// The source module is fixed when the form is drawn; changing the kind redraws, which
		// recomputes it.
		string module = TabBadgePickSourceModule();
		Text("مصدر الاسم/التلميذ/الأستاذ/العون", () => {
			TabPersistEditorDraft();
			TabPickRecord(module, "اختيار صاحب البطاقة", picked =>
			{
				draft["personId"] = TabId(picked);
				draft["personModule"] = module;
				draft["person"] = Display(picked);
				draft["type"] = TabBadgeType(module);
				// Back to the form, which draws the draft again (ShowBadgeDraft's job).
				Back();
			});
		});

		// Draws two save buttons sharing one handler; clear only decides where to go after a
		// successful save.
		foreach (bool clear in new[] { false, true })
		{
			ActionButton(clear ? "حفظ وإفراغ F5" : "حفظ البطاقة", async () =>
			{
				try
				{
					// Permissions are re-checked at press time because they may have changed since
					// the form opened.
					if (!Can("module:badges") || !IsAdmin && !PermissionRuntime.CanCommand("badges", isNew ? "إضافة F1" : "حفظ وإفراغ F5"))
					{
						Alert("لم تعد صلاحية حفظ البطاقة متاحة.");
						return;
					}
					TabPersistEditorDraft();
					if (draft["person"].Length == 0)
					{
						Alert("اختر صاحب البطاقة أو أدخل اسمه.");
						return;
					}
					var currentPerson = TabBadgePerson(draft);
					if (!freeNameAllowed && currentPerson == null)
					{
						Alert("اختر شخصًا مرتبطًا ضمن نطاق حسابك.");
						return;
					}
					// A draft linked to a person who no longer resolves through TabBadgePerson is
					// refused, even when free names are allowed.
					if (draft["personId"].Length > 0 && currentPerson == null)
					{
						Alert("الشخص المرتبط لم يعد ضمن نطاق حسابك.");
						return;
					}
					// Empty codes pass this check, and the message says one is generated;
					// otherwise the code must be at most 64 characters and pass TabCode39Text.
					if (draft["badge"].Length > 64 || draft["badge"].Length > 0 && !TabCode39Text(draft["badge"]))
					{
						Alert("رقم الباركود يقبل الحروف اللاتينية والأرقام والمسافة والرموز - . $ / + % فقط.");
						return;
					}
					DataRecord saved = null;
					await RunOnlineAtomicAsync(() =>
					{
						var rows = Rows("badges");
						// The edited badge must still be in this account's visible rows, checked
						// inside the atomic block so the check and the write see the same data.
						if (!isNew && !System.Linq.Enumerable.Any(rows, row => row.Id == original.Id))
						{
							throw new InvalidOperationException("البطاقة لم تعد ضمن نطاق حسابك.");
						}
						// Uniqueness is checked against every badge in the store, not only visible
						// ones, ignoring case, so "ab1" clashes with "AB1"; the draft's own row is
						// skipped by Id.
						if (draft["badge"].Length > 0 && System.Linq.Enumerable.Any(Store.GetRecords("badges"), row => row.Id != draft.Id && row["badge"].Equals(draft["badge"], System.StringComparison.OrdinalIgnoreCase)))
						{
							throw new InvalidOperationException("رقم البطاقة مستخدم بالفعل.");
						}
						DataRecord target = draft.Clone();
						// Moving a badge to a different person clears its fingerprint link.
						if (original != null && original["personId"] != target["personId"])
						{
							target["fingerprint"] = "";
						}

						// Only a positive Id replaces an existing row; a new draft with Id 0 is
						// simply appended.
						rows.RemoveAll(row => row.Id == target.Id && target.Id > 0);
						rows.Add(target);
						SaveRows("badges", rows);
						// Drops person-badge links from any of the three person modules except the
						// current person's, so a badge that changed owner loses the old link.
						foreach (string relationModule in new[] { "students", "teachers", "employees" })
						{
							foreach (DataRecord linked in Store.GetRelated(target.Id, "person-badge", relationModule, false))
							{
								if (!currentPerson.HasValue || linked.Id != currentPerson.Value.Item2.Id)
								{
									Store.RemoveRelation(linked.Id, target.Id, "person-badge");
								}
							}
						}
						if (currentPerson is { } person)
						{
							Store.AddRelation(person.Item2.Id, target.Id, "person-badge", 0, target["status"], "");
						}
						Audit(isNew ? "إنشاء بطاقة" : "تعديل بطاقة", "badges", target["person"] + " • " + target["badge"]);
						saved = target;
					});
					// After save-and-clear, a blank editor opens only when the account may still
					// add badges; otherwise the badge list is shown.
					if (clear)
					{
						if (IsAdmin || PermissionRuntime.CanCommand("badges", "إضافة F1"))
						{
							ShowBadgeEditor(null);
						}
						else
						{
							ShowModule("badges");
						}
					}
					else
					{
						ShowBadgeFile(saved);
					}
				}
				catch (Exception ex)
				{
					Alert(ex.Message);
				}
			});
		}
		}, true);
	}

	private void ShowFingerprintImport(DataRecord badge)
	{
		Text(badge["person"] + " • " + badge["badge"]);
		// The store and user are captured now so that a file returned after an account or school
		// switch is rejected instead of being linked in the new context.
		DataStore expectedStore = Store;
		string expectedUser = UserName;
		var fileKinds = new[] { "صورة PNG/JPEG/BMP", "ملف بصمة WSQ", "مرفق بصمة آخر" };
		var kind = Choices("صيغة الملف", fileKinds);
		ActionButton("اختيار الملف", () => PickDocument(kind.SelectedItemPosition == 0 ? "image/*" : "*/*", source =>
		{
			if (Store != expectedStore || !UserName.Equals(expectedUser, System.StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException("تغير الحساب أو بيئة المدرسة؛ اختر البطاقة والملف من جديد.");
			}
			if (!Can("module:badges") || !IsAdmin && !PermissionRuntime.CanCommand("badges", "حفظ وإفراغ F5"))
			{
				throw new InvalidOperationException("لم تعد صلاحية ربط الملف متاحة.");
			}
			int selected = kind.SelectedItemPosition;
			string extension = selected == 1 ? ".wsq" : ".bin";
			string destinationFolder = System.IO.Path.Combine(Store.DataDirectory, "Fingerprints");
			System.IO.Directory.CreateDirectory(destinationFolder);
			// The stream is first copied to a uniquely named cache file so validation never
			// touches the fingerprint folder.
			string temporary = System.IO.Path.Combine(CacheDir.AbsolutePath, "fingerprint-" + System.Guid.NewGuid().ToString("N"));
			string copied = null;
			try
			{
				long copiedLength = 0;
				byte[] buffer = new byte[81920];
				using (System.IO.FileStream target = System.IO.File.Create(temporary))
				{
					int read;
					while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
					{
						copiedLength += read;
						// The running total is checked before writing each chunk, so a source over
						// 20 MiB (20,971,520 bytes) fails without writing the chunk that crossed
						// the limit.
						if (copiedLength > 20 * 1024 * 1024L) throw new InvalidOperationException("ملف البصمة أكبر من 20 ميغابايت.");
						target.Write(buffer, 0, read);
					}
				}
				if (copiedLength == 0) throw new InvalidOperationException("الملف فارغ.");
				// The image choice is verified by decoding only the bounds; zero or negative
				// dimensions mean the decoder could not read it.
				if (selected == 0)
				{
					var options = new Android.Graphics.BitmapFactory.Options { InJustDecodeBounds = true };
					Android.Graphics.BitmapFactory.DecodeFile(temporary, options);
					if (options.OutWidth <= 0 || options.OutHeight <= 0) throw new InvalidOperationException("الملف ليس صورة قابلة للقراءة.");
					using var magicStream = System.IO.File.OpenRead(temporary);
					int first = magicStream.ReadByte();
					int second = magicStream.ReadByte();
					// The extension comes from the first two bytes: 0x89 0x50 gives .png, 0xFF
					// 0xD8 .jpg, 0x42 0x4D .bmp, anything else .img.
					extension = first == 0x89 && second == 0x50 ? ".png" : first == 0xFF && second == 0xD8 ? ".jpg" : first == 0x42 && second == 0x4D ? ".bmp" : ".img";
				}
				// The badge Id plus a fresh GUID keeps names unique, and the copy at 218 refuses
				// to overwrite.
				copied = System.IO.Path.Combine(destinationFolder, badge.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-" + System.Guid.NewGuid().ToString("N") + extension);
				Store.RunExclusive(async () =>
				{
					try
					{
						System.IO.File.Copy(temporary, copied, false);
						await RunOnlineAtomicAsync(() =>
						{
							var rows = Rows("badges");
							// The badge is looked up again inside the atomic block; if it is no
							// longer visible the block throws and the inner catch shows the
							// message.
							DataRecord current = System.Linq.Enumerable.FirstOrDefault(rows, row => row.Id == badge.Id) ?? throw new InvalidOperationException("البطاقة لم تعد ضمن نطاق الحساب.");
							current["fingerprint"] = copied;
							SaveRows("badges", rows);
							Audit("ربط ملف بصمة", "badges", current["person"]);
						});
					}
					catch (Exception ex)
					{
						Alert(ex.Message);
					}
				});
				// Clearing copied tells the finally block to keep the destination file; on an
				// earlier exception it is still set and gets deleted.
				copied = null;
				ShowBadgeFile(badge);
			}
			finally
			{
				if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary);
				if (copied != null && System.IO.File.Exists(copied)) System.IO.File.Delete(copied);
			}
		}));
	}

	private void AddArchiveRestoreAction(DataRecord student, Action refresh)
	{
		if (TabAllowsAction("archive", "استرجاع"))
		{
			ActionButton("استرجاع", () => Confirm("استرجاع ملف التلميذ إلى القائمة النشطة؟", async () =>
			{
				try
				{
					await RunOnlineAtomicAsync(() =>
					{
						var rows = Rows("students");
						// First throws when the student is no longer in the visible rows; the
						// catch below turns that into an alert.
						DataRecord current = rows.First(row => row.Id == student.Id);
						current["status"] = "نشط";
						SaveRows("students", rows);
						Audit("استرجاع تلميذ", "archive", Display(current));
					});
					// The caller's refresh runs only after a successful save.
					refresh();
				}
				catch (Exception ex)
				{
					Alert(ex.Message);
				}
			}));
		}
	}

	private void ShowBackups()
	{
		ActionButton("السنوات الدراسية والنسخ الاحتياطي", ShowYearsAndBackups);
		string backupFolder = System.IO.Path.Combine(Store.DataDirectory, "Backups");
		if (!System.IO.Directory.Exists(backupFolder))
		{
			Text("لا توجد نسخ احتياطية محفوظة لهذا الجهاز.");
			return;
		}
		// Only *.rsbackup files are listed, newest first by UTC write time, while the displayed
		// time is local.
		foreach (string backup in System.IO.Directory.GetFiles(backupFolder, "*.rsbackup").OrderByDescending(path => System.IO.File.GetLastWriteTimeUtc(path)))
		{
			Text($"{System.IO.Path.GetFileName(backup)} — {System.IO.File.GetLastWriteTime(backup):yyyy-MM-dd HH:mm}");
		}
		Text("النسخ المحلية خاصة بهذا الجهاز. استعادة نسخة مشتركة تتطلب إدارة النسخ في الخادم.");
	}

	private void PermissionsScreen(string dataModule, DataRecord user, string section, Action refresh)
	{
		Text(Display(user));
		// Assigned paths are newline-separated, trimmed and matched ignoring case; blank lines are
		// dropped.
		HashSet<string> assigned = user["permissionTree"].Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
		// Any unrecognised section falls back to the general catalog.
		IReadOnlyList<PermissionSpec> specs = section switch
		{
			"analysis" => PermissionCatalog.Analysis(),
			"alerts" => PermissionCatalog.Alerts(),
			"extras" => PermissionCatalog.Extras(),
			_ => PermissionCatalog.General(),
		};
		// Nested specs are flattened so each permission path gets its own checkbox.
		List<(string, string)> entries = specs.SelectMany(spec => TabFlattenPermission(spec)).Select(spec => TabPermissionEntry(spec)).ToList();
		var controls = new List<(string, CheckBox)>();
		foreach (var (path, title) in entries)
		{
			var box = new CheckBox(this) { Text = title };
			box.Checked = assigned.Contains(path);
			// Non-admins see the checklist read-only, and the save button below is not drawn for
			// them.
			box.Enabled = IsAdmin;
			Body.AddView(box);
			controls.Add((path, box));
		}
		if (dataModule == "departments")
		{
			// Department users are listed when their department field equals either the edited
			// record's name or its code.
			foreach (DataRecord member in Rows("users").Where(row => row["department"] == user["name"] || row["department"] == user["code"]))
			{
				Text("مستخدم الفرع: " + member["displayName"] + " / " + member["role"]);
			}
		}
		// The analysis and alerts subsections are reachable only from the general page of a
		// department, not from other sections or modules.
		if (dataModule == "departments" && section == "general")
		{
			ActionButton("صلاحيات التحليل", () => TabPermissions(dataModule, user, "analysis", refresh));
			ActionButton("صلاحيات التنبيهات", () => TabPermissions(dataModule, user, "alerts", refresh));
		}
		if (!IsAdmin)
		{
			Text("إدارة الصلاحيات متاحة للمدير العام.");
			return;
		}
		// The checkbox list is handed over with its paths so the save can read the current ticks.
		ActionButton("حفظ الصلاحيات", () => SavePermissions(dataModule, user, refresh, assigned, controls));
	}
}
