using BraveVio;
using Xunit;

namespace BraveVio.Tests;

/// <summary>
/// The desktop screens read the school settings through LocalSettings, the cache that is filled
/// from store.Data.Settings after a save.
/// </summary>
public sealed class LocalSettingsTests
{
    [Fact]
    public void SavedSettingsReadAsTheSettingsFormWroteThem()
    {
        var folder = Path.Combine(Path.GetTempPath(), "bravevio-settings-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new DataStore(folder);
            // What the settings form stores: booleans as "true"/"false", numbers as invariant text,
            // and an emptied field as "".
            store.Data.Settings["showYearOnBadge"] = "false";
            store.Data.Settings["allowDoubleRegistration"] = "نعم";
            store.Data.Settings["libraryLoanDays"] = "21.5";
            store.Data.Settings["registrationDate"] = " ";
            store.Data.Settings["coherenceCheck"] = "";
            store.Data.Settings["registrationFee"] = "خمسمائة";
            store.Save();
            LocalSettings.Configure(new DataStore(folder).Data.Settings);

            Assert.False(LocalSettings.Bool("showYearOnBadge", true));
            Assert.True(LocalSettings.Bool("allowDoubleRegistration", false));
            Assert.True(LocalSettings.Bool("coherenceCheck", true));
            Assert.Equal(21.5m, LocalSettings.Number("libraryLoanDays", 15));
            Assert.Equal(500m, LocalSettings.Number("registrationFee", 500));
            Assert.Equal("2026-09-01", LocalSettings.Get("registrationDate", "2026-09-01"));
        }
        finally
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
}
