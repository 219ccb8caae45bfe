/*
 * Links demo users to demo departments whose name matches their department field, and rewrites
 * each demo group's student counter in four group modules from the count of its related learners;
 * the remaining members are small lookup and parsing shortcuts.
 */
namespace BraveVio
{
    using System;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Complete local school-operation scenario used to verify every module with realistic,
    /// demonstration-only data inside a normal installation.
    /// </summary>
    static partial class MidYearDemoScenario
    {
        static readonly DateTime Day = DemoDataSeeder.ScenarioDate;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Link structures without adding directory records.</summary>
        static int LinkAdministrativeStructure(DataStore store)
        {
            var departments = store.GetRecords("departments").Where(DemoDataSeeder.IsDemo).ToList();
            foreach (var user in store.GetRecords("users").Where(DemoDataSeeder.IsDemo).ToList())
            {
                // Takes the first department whose name equals the user's department value; a user
                // with no matching department gets no link.
                var dep = departments.FirstOrDefault(item => item["name"] == user["department"]);
                if (dep != null) store.AddRelation(dep.Id, user.Id, "department-user", 0, user["role"], "");
            }
            // Always returns zero.
            return 0;
        }

        /// <summary>Refresh student counters from the learners linked to each group.</summary>
        static int ReconcileGroupCounts(DataStore store)
        {
            foreach (var moduleKey in new[] { "rotations", "monthly-groups", "formations", "extra-sessions" })
            {
                var rows = store.GetRecords(moduleKey);
                foreach (var group in rows.Where(DemoDataSeeder.IsDemo))
                    group["students"] = store.GetRelated(group.Id, "student-group", "students", false).Count.ToString(Inv);
                // The full list, including non-demo rows read unchanged, is written back for the
                // module.
                store.SetRecords(moduleKey, rows);
            }
            return 0;
        }

        /// <summary>
        /// The code match ignores case; First throws if no record has the code.
        /// </summary>
        static DataRecord FindCode(DataStore store, string module, string code) => store.GetRecords(module).First(item => item["code"].Equals(code, StringComparison.OrdinalIgnoreCase));
        static string Display(DataRecord record) => WorkspaceUi.Display(record);
        /// <summary>
        /// Empty or whitespace-only values return the fallback.
        /// </summary>
        static string Value(DataRecord record, string key, string fallback) => string.IsNullOrWhiteSpace(record[key]) ? fallback : record[key];
        static decimal N(string value) => FinancialWorkflow.Number(value);
        static int StudentNumber(DataRecord student)
        {
            // The last dash-separated part of the code is parsed, so "ST-0042" gives 42; a code
            // such as "ABC" fails to parse and the record Id is used instead.
            return int.TryParse(student["code"].Split('-').Last(), out var n) ? n : (int)student.Id;
        }
        static DataRecord R(params (string Key, string Value)[] values) => DemoDataSeeder.Record(values);
    }
}
