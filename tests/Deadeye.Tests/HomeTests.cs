/*
 * Checks that the home page loads the changelog it ships with: entries are present, none are
 * empty, and their date strings are in ordinal descending order.
 */
using Deadeye.ViewModels;

namespace Deadeye.Tests;

public class HomeTests
{
    [Fact]
    public void Home_reads_the_embedded_changelog_newest_first()
    {
        var home = new HomeViewModel();

        Assert.True(home.HasChanges);
        Assert.All(home.Changes, c => Assert.NotEmpty(c.Lines));
        var dates = home.Changes.Select(c => c.Date).ToList();
        Assert.Equal(dates.OrderByDescending(d => d, StringComparer.Ordinal), dates);
    }
}
