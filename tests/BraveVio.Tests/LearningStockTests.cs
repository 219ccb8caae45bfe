/*
 * Checks the group, payment, waiting-list and stock jobs by calling the services directly on a
 * demo school seeded into a fresh store for each test. The constructor configures permissions,
 * then creates the store and loads the demo data into it. Dispose clears the SQLite pools before
 * deleting the folder, since pooled connections can keep database files open. GroupWithStudents
 * picks the first eligible group with at least one linked student, which the session and payment
 * tests need.
 */
using BraveVio;
using Xunit;

namespace BraveVio.Tests;

/// <summary>The Learning and Stock screens' jobs, through the services those screens call, on the demo school.</summary>
public sealed class LearningStockTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance gives each test its own data folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "bravevio-learning-" + Guid.NewGuid().ToString("N"));
    private readonly DataStore _store;

    public LearningStockTests()
    {
        // Permissions are configured before the store is created, with the user set to director.
        PermissionRuntime.Configure(true, [], "director", "المدير");
        _store = new DataStore(_folder);
        DemoDataSeeder.Load(_store);
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A folder that cannot be deleted yet is left behind rather than failing the test.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// First throws if no eligible group in the demo data has a linked student.
    /// </summary>
    private DataRecord GroupWithStudents() => SessionGenerationService.EligibleGroups(_store, "rotations")
        .First(group => _store.GetRelated(group.Id, "student-group", "students", false).Count > 0);

    [Fact]
    public void ASessionIsGeneratedForAGroupAndEveryoneMarkedPresent()
    {
        var group = GroupWithStudents();
        // Generates a session today at 17:00. On failure the session is null and error carries the
        // reason, which the assertion shows.
        var (session, attendance, error) = SessionGenerationService.GenerateSession(_store, "rotations", group, DateTime.Today, new TimeSpan(17, 0, 0), null);
        Assert.True(session is not null, error);
        Assert.True(attendance > 0);

        // Marking everyone present must touch exactly as many rows as generation created for the
        // session.
        Assert.Equal(attendance, SessionGenerationService.MarkEveryonePresent(_store, "rotations", session));
        var rows = _store.GetRecords("attendance:rotations").Where(row => row["sessionId"] == session.Id.ToString()).ToList();
        Assert.All(rows, row => Assert.Equal("حاضر", row["presence"]));
    }

    [Fact]
    public void AGroupPaymentIsBookedForTheStudent()
    {
        var group = GroupWithStudents();
        var student = _store.GetRelated(group.Id, "student-group", "students", false).First();
        // Posts 2000 for one of the group's students, dated 2026-02-10; the result is the payment
        // record.
        var paid = FinancialWorkflow.PostGroupPayment(_store, group, student, new DataRecord { ["amount"] = "2000", ["date"] = "2026-02-10" }, "rotations", "دفع فوج");
        Assert.NotNull(paid);
        Assert.Contains(_store.GetRecords("group-payments:rotations"), row => row["parentId"] == group.Id.ToString() && row["amount"] == "2000");
        // The payment must also produce a deposit movement whose sourceId is the payment's Id.
        Assert.Contains(_store.GetRecords("cashbox-movements"), row => row["sourceId"] == paid.Id.ToString() && row["type"] == "إيداع");
    }

    [Fact]
    public void AWaitingGroupIsLaunchedOnceIntoAGroup()
    {
        // Picks a waiting entry with no launched group and a status that does not contain the
        // launched wording.
        var waiting = _store.GetRecords("waiting-list").First(row => string.IsNullOrWhiteSpace(row["launchedGroupId"]) && !row["status"].Contains("إطلاق"));
        // A student the screen's "إضافة تلميذ" links to the entry goes into the launched group.
        var joined = _store.GetRecords("students").First(student => student["code"] != waiting["studentCode"]);
        // Links the student to the waiting entry with the same relation kind the test then expects
        // on the new group.
        _store.AddRelation(joined.Id, waiting.Id, "student-group");
        var teacher = _store.GetRecords("teachers").First();
        // Launches the entry into rotations with a new group name, a teacher and a start date.
        var group = SecondaryWorkflowService.LaunchWaitingGroup(_store, waiting, "rotations", "فوج الانتظار الجديد", teacher, "2026-03-01", 1800);

        Assert.Contains(_store.GetRecords("rotations"), row => row.Id == group.Id && row["teacherId"] == teacher.Id.ToString());
        Assert.Contains(_store.GetRelated(group.Id, "student-group", "students", false), student => student.Id == joined.Id);
        // The stored waiting entry must now point at the new group.
        Assert.Equal(group.Id.ToString(), _store.GetRecord(waiting.Id)!["launchedGroupId"]);
        // Launching the same entry a second time must throw, with a fixed message.
        var again = Assert.Throws<InvalidOperationException>(() =>
            SecondaryWorkflowService.LaunchWaitingGroup(_store, waiting, "rotations", "مرة ثانية", teacher, "2026-03-01", 1800));
        Assert.Equal("أُطلق هذا الفوج مسبقاً.", again.Message);
    }

    [Fact]
    public void APurchaseWithAStockLineAndAPaymentKeepsItsBalance()
    {
        var article = _store.GetRecords("articles").First();
        var before = FinancialWorkflow.Number(article["quantity"]);
        // Creates the purchase header, then adds one line of 10 at 50. That raises the article's
        // stock by 10 and gives the document a total of 10 × 50 = 500.
        var purchase = AndroidBusinessOnlineWorkflow.SaveDocumentHeader(_store, "purchases", new DataRecord { ["supplier"] = "مكتبة النور", ["date"] = "2026-02-12" });
        AndroidBusinessOnlineWorkflow.AddStockLine(_store, "purchases", purchase, article, 10, 50, 0, "");
        Assert.Equal(before + 10, FinancialWorkflow.Number(_store.GetRecord(article.Id)!["quantity"]));

        // A payment of 200 leaves 500 - 200 = 300 remaining.
        SecondaryWorkflowService.PostDocumentPayment(_store, "purchases", _store.GetRecord(purchase.Id)!, 200, "2026-02-12", "", "FIN", "director");
        var balance = SecondaryWorkflowService.BalanceForDocument(_store, "purchases", _store.GetRecord(purchase.Id)!);
        Assert.Equal((500m, 200m, 300m), (balance.Total, balance.Paid, balance.Remaining));
        // 301 is one more than the 300 remaining, so the payment must be refused.
        var tooMuch = Assert.Throws<InvalidOperationException>(() =>
            SecondaryWorkflowService.PostDocumentPayment(_store, "purchases", _store.GetRecord(purchase.Id)!, 301, "2026-02-12", "", "FIN", "director"));
        Assert.Equal("المبلغ أكبر من باقي المستند.", tooMuch.Message);
    }

    [Fact]
    public void ALossTakesItsQuantityOffTheArticleAndCannotExceedTheStock()
    {
        // Needs an article with at least 2 in stock so the first loss of 2 is allowed.
        var article = _store.GetRecords("articles").First(row => FinancialWorkflow.Number(row["quantity"]) >= 2);
        var stock = FinancialWorkflow.Number(article["quantity"]);
        SecondaryWorkflowService.PostLoss(_store, article, new DataRecord { ["quantity"] = "2", ["reason"] = "تلف", ["date"] = "2026-02-12" });
        Assert.Equal(stock - 2, FinancialWorkflow.Number(_store.GetRecord(article.Id)!["quantity"]));

        // Asks for one more than the original stock, which also exceeds what is left after the
        // first loss.
        var refused = Assert.Throws<InvalidOperationException>(() => SecondaryWorkflowService.PostLoss(_store, article,
            new DataRecord { ["quantity"] = (stock + 1).ToString(), ["reason"] = "تلف", ["date"] = "2026-02-12" }));
        Assert.Equal("كمية الخسارة أكبر من المخزون المتاح.", refused.Message);
        // The refused loss must leave the quantity where the first loss put it.
        Assert.Equal(stock - 2, FinancialWorkflow.Number(_store.GetRecord(article.Id)!["quantity"]));
    }
}
