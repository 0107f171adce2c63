/*
 * Tests age-based cleanup of dated import folders. Dated creates a yyyy-MM-dd folder that holds
 * one 1000-byte file. A sweep run through ImportCoordinator with a 30-day limit must remove only
 * the 100-day-old folder and report exactly 1000 bytes freed. A direct FolderRetentionPolicy.Sweep
 * by access time must judge a folder by when it was last opened rather than by its name. The last
 * test checks that access tracking starts off and can be turned on.
 */
using AutoIngest.Core;
using AutoIngest.Engine;
using Xunit;

namespace AutoIngest.Tests;

public class RetentionTests
{
    private static string Dated(string root, int daysAgo, string file = "photo.jpg")
    {
        var folder = Path.Combine(root, DateTime.Today.AddDays(-daysAgo).ToString("yyyy-MM-dd"));
        Directory.CreateDirectory(folder);
        // A fixed 1000-byte file makes the freed byte count exact.
        File.WriteAllBytes(Path.Combine(folder, file), new byte[1000]);
        return folder;
    }

    [Fact]
    public void A_sweep_recycles_only_import_folders_older_than_the_age()
    {
        var old = Dated(TestFiles.Pictures, 100);
        var recent = Dated(TestFiles.Pictures, 20);
        Dated(TestFiles.Pictures, 0, "today.jpg");
        // Holiday's name is not a date, so the sweep must ignore it at any age.
        var holiday = Directory.CreateDirectory(Path.Combine(TestFiles.Pictures, "Holiday")).FullName;
        var config = new AppConfig { RetentionEnabled = true, RetentionDays = 30 };
        var coordinator = new ImportCoordinator(new DeviceImporter(new ImageConverter(), config),
            new DeviceRegistry(config), config, new List<IDeviceSource>());

        var (deleted, freed) = coordinator.RunRetentionSweepNow();

        Assert.Equal((1, 1000L), (deleted, freed));
        Assert.False(Directory.Exists(old));
        Assert.True(Directory.Exists(recent) && Directory.Exists(holiday) && Directory.Exists(TestFiles.Today));
    }

    [Fact]
    public void By_access_time_an_old_folder_opened_lately_is_kept()
    {
        var root = TestFiles.NewFolder();
        var opened = Dated(root, 100);
        var untouched = Dated(root, 99);
        // The untouched file's access time is set 60 days back. The freshly written file in the
        // 100-day folder counts as recently opened, so only the 99-day folder is removed.
        File.SetLastAccessTime(Path.Combine(untouched, "photo.jpg"), DateTime.Today.AddDays(-60));

        var (deleted, _) = FolderRetentionPolicy.Sweep(root, 30, useAccessTime: true, (_, _) => { });

        Assert.Equal(1, deleted);
        Assert.True(Directory.Exists(opened));
        Assert.False(Directory.Exists(untouched));
    }

    [Fact]
    public void Access_tracking_is_off_until_enabled()
    {
        // IsEnabled is checked before TryEnable within the same test, so the sequence also proves
        // that tracking was off at the start.
        Assert.False(AccessTimeTracker.IsEnabled());
        Assert.True(AccessTimeTracker.TryEnable());
        Assert.True(AccessTimeTracker.IsEnabled());
    }
}
