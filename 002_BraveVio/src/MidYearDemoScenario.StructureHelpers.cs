/*
 * Helpers for the mid-year demo that work on a shared DataStore: they link demo users to demo
 * departments by department name, recount students per group from student-group relations, and
 * provide small lookup and parsing shortcuts. Day and Inv are shared scenario constants.
 */
using System.Globalization;
namespace BraveVio;

/// <summary>Demonstration scenario centered on mid-year operations.</summary>
internal static partial class MidYearDemoScenario
{
    private static DataRecord R(params (string Key, string Value)[] values) => DemoDataSeeder.Record(values);

    private static int LinkAdministrativeStructure(DataStore store)
    {
        var departments = store.GetRecords("departments").Where(DemoDataSeeder.IsDemo).ToList();
        foreach (var user in store.GetRecords("users").Where(DemoDataSeeder.IsDemo).ToList())
        {
            // Exact, case-sensitive name match; a user whose department text matches no demo
            // department gets no relation.
            var department = departments.FirstOrDefault(item => item["name"] == user["department"]);
            if (department is not null)
                store.AddRelation(department.Id, user.Id, "department-user", 0m, user["role"], "");
        }
        return 0;
    }

    private static int ReconcileGroupCounts(DataStore store)
    {
        foreach (var module in new[] { "rotations", "monthly-groups", "formations", "extra-sessions" })
        {
            var records = store.GetRecords(module);
            foreach (var group in records.Where(DemoDataSeeder.IsDemo))
                group["students"] = store.GetRelated(group.Id, "student-group", "students", false).Count.ToString(Inv);
            // Saves the full module list, so non-demo records are written back unchanged.
            store.SetRecords(module, records);
        }
        return 0;
    }

    private static DataRecord FindCode(DataStore store, string module, string code) =>
        store.GetRecords(module).First(item => item["code"].Equals(code, StringComparison.OrdinalIgnoreCase));

    private static string Display(DataRecord record) => WorkspaceUi.Display(record);

    private static string Value(DataRecord record, string key, string fallback) =>
        string.IsNullOrWhiteSpace(record[key]) ? fallback : record[key];

    private static decimal N(string value) => FinancialWorkflow.Number(value);

    private static int StudentNumber(DataRecord student) =>
        int.TryParse(student["code"].Split('-').Last(), out var number) ? number : (int)student.Id;

    private static readonly DateTime Day = DemoDataSeeder.ScenarioDate;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
