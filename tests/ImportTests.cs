/*
 * Exercises the import path on fake cards, which are folders named like drive roots and built by
 * TestFiles. The Coordinator helper wires the registry, importer and device sources together and
 * funnels the ImportDone, ImportError and LogMessage events into lists. Tests then poll those
 * lists with WaitFor or a fixed sleep. The other tests call DeviceImporter directly to cover name
 * clashes, files that cannot be converted and the photo search rules. A final test covers
 * ImageConverter's auto-orient and EXIF strip.
 */
using AutoIngest.Core;
using AutoIngest.Engine;
using ImageMagick;
using Xunit;

namespace AutoIngest.Tests;

public class ImportTests
{
    /// <summary>
    /// The coordinator, importer and sources joined as MainForm joins them (the phone source
    /// finds nothing here), with every finished import collected and every error and log line kept.
    /// </summary>
    private static (ImportCoordinator, List<(int moved, int converted)>, List<string>) Coordinator(
        AppConfig config, Func<DeviceIdentity, UnknownDeviceResolution> resolve)
    {
        var registry = new DeviceRegistry(config);
        var importer = new DeviceImporter(new ImageConverter(), config);
        var coordinator = new ImportCoordinator(importer, registry, config,
            new List<IDeviceSource> { new SDCardMonitor(), new MtpDeviceSource(() => false) });
        var done = new List<(int, int)>();
        var log = new List<string>();
        // The lock guards done, because the test polls it while imports run. Only the moved and
        // converted counts are kept.
        coordinator.ImportDone += (moved, converted, _, _) => { lock (done) done.Add((moved, converted)); };
        coordinator.ImportError += log.Add;
        coordinator.LogMessage += (m, _) => log.Add(m);
        coordinator.ResolveUnknownDevice += resolve;
        return (coordinator, done, log);
    }

    [Fact]
    public void A_registered_card_is_moved_into_todays_folder_and_a_second_card_imports_too()
    {
        var config = TestFiles.Config();
        // The resolver registers every unknown card, so the first card ends up as the single entry
        // in config.Devices.
        var (coordinator, done, log) = Coordinator(config, _ => UnknownDeviceResolution.RegisterAndImport);
        var dcim = TestFiles.InsertCard('E', "job_a.jpg", "job_b.JPG", "job_c.heic");
        using (coordinator)
        {
            coordinator.Start();
            Assert.True(TestFiles.WaitFor(() => done.Count == 1), string.Join("; ", log));
            // Three files are moved and one is converted: the HEIC arrives as job_c.jpg. The
            // upper-case extension of job_b.JPG is expected to come out lower case.
            Assert.Equal((3, 1), done[0]);
            // An empty DCIM shows that the files were moved off the card, not copied.
            Assert.Empty(Directory.GetFiles(dcim));
            foreach (var name in new[] { "job_a.jpg", "job_b.jpg", "job_c.jpg" })
                Assert.Equal(MagickFormat.Jpeg, new MagickImageInfo(Path.Combine(TestFiles.Today, name)).Format);
            Assert.Single(config.Devices);

            // A label tells the second card apart; two cards without label or serial share one weak id.
            File.WriteAllText(Path.Combine(TestFiles.InsertCard('G', "job_d.jpg"), "..", "..", ".volume"), "SECOND\n");
            Assert.True(TestFiles.WaitFor(() => done.Count == 2), string.Join("; ", log));
            Assert.True(File.Exists(Path.Combine(TestFiles.Today, "job_d.jpg")));
        }
        // The cards are removed only after the coordinator is disposed.
        TestFiles.RemoveCard('E');
        TestFiles.RemoveCard('G');
    }

    [Fact]
    public void With_prompting_off_an_unknown_card_is_neither_asked_about_nor_imported()
    {
        var config = TestFiles.Config();
        config.PromptOnUnknown = false;
        int asked = 0;
        // The resolver counts its calls, so the test can prove that it was never asked.
        var (coordinator, done, _) = Coordinator(config, _ => { asked++; return UnknownDeviceResolution.ImportOnce; });
        var dcim = TestFiles.InsertCard('H', "unknown.jpg");
        using (coordinator)
        {
            coordinator.Start();
            // Nothing should happen here, so there is no condition to wait for, only a fixed
            // pause.
            Thread.Sleep(1500);
            Assert.Equal(0, asked);
            Assert.Empty(done);
            Assert.Single(Directory.GetFiles(dcim));
            // The card is still reported as connected even though it was not imported.
            Assert.Contains(coordinator.GetCurrentlyConnected(), d => d.DisplayName.StartsWith("H:"));
        }
        TestFiles.RemoveCard('H');
    }

    /// <summary>
    /// Card finds an inserted card through a fresh SDCardMonitor by its drive-letter prefix. Single
    /// throws if no card matches or if several do.
    /// </summary>
    private static DeviceIdentity Card(char letter) =>
        new SDCardMonitor().GetConnectedDevices().Single(d => d.DisplayName.StartsWith(letter + ":"));

    [Fact]
    public void A_name_taken_in_todays_folder_keeps_the_earlier_photo()
    {
        // The earlier photo is 10 pixels wide and the card's photo has the default width of 64, so
        // the widths show which file kept which name.
        var earlier = TestFiles.Photo(Path.Combine(TestFiles.Today, "taken.jpg"), 10, 10);
        TestFiles.InsertCard('J', "taken.jpg");
        var result = new DeviceImporter(new ImageConverter(), TestFiles.Config()).Import(Card('J'));
        Assert.Equal(1, result.moved);
        Assert.Equal(10u, new MagickImageInfo(earlier).Width);
        // The incoming photo takes the name with a _1 suffix instead of overwriting the earlier
        // one.
        Assert.Equal(64u, new MagickImageInfo(Path.Combine(TestFiles.Today, "taken_1.jpg")).Width);
        TestFiles.RemoveCard('J');
    }

    [Fact]
    public void A_photo_that_cannot_be_converted_is_reported_and_stays_on_the_card()
    {
        var dcim = TestFiles.InsertCard('K', "good.jpg");
        File.WriteAllText(Path.Combine(dcim, "broken.jpg"), "not a photo");
        var importer = new DeviceImporter(new ImageConverter(), TestFiles.Config());
        var errors = new List<string>();
        importer.ImportError += errors.Add;

        var result = importer.Import(Card('K'));

        // Both files are found but only good.jpg is moved. The error for broken.jpg starts with
        // its file name.
        Assert.Equal((1, 2), (result.moved, result.found));
        Assert.Contains(errors, e => e.StartsWith("broken.jpg"));
        Assert.Equal(new[] { "broken.jpg" }, Directory.GetFiles(dcim).Select(Path.GetFileName));
        TestFiles.RemoveCard('K');
    }

    [Fact]
    public void Photo_folders_are_searched_without_thumbnails_and_other_files()
    {
        var root = TestFiles.NewFolder();
        // Only files in photo folders with photo extensions are expected, and raw .cr2 counts as
        // one. The .txt file, the THM folder, lower-case dcim/MISC and Other are all left out, in
        // the order asserted.
        foreach (var path in new[] { "DCIM/100/a.JPG", "DCIM/100/b.cr2", "DCIM/100/c.txt", "DCIM/THM/d.jpg",
                                     "dcim/MISC/e.jpg", "Pictures/f.heic", "Other/g.jpg" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path))!);
            // The files are empty, so the search can only judge them by path and extension.
            File.WriteAllText(Path.Combine(root, path), "");
        }
        Assert.Equal(new[] { "a.JPG", "b.cr2", "f.heic" },
            DeviceImporter.FindPhotosOnRoot(root).Select(Path.GetFileName));
    }

    [Fact]
    public void Auto_orient_turns_the_photo_upright_and_strip_leaves_no_exif()
    {
        var folder = TestFiles.NewFolder();
        var source = Path.Combine(folder, "rotated.jpg");
        using (var image = new MagickImage(MagickColors.Gray, 40, 20))
        {
            image.Orientation = OrientationType.RightTop;
            var exif = new ExifProfile();
            // EXIF orientation 6 means the stored image must be turned 90 degrees. A 40x20 source
            // should therefore come out 20x40.
            exif.SetValue(ExifTag.Orientation, (ushort)6);
            // The GPS tag gives the strip something besides orientation to remove.
            exif.SetValue(ExifTag.GPSLatitude, new[] { new Rational(48, 1), new Rational(51, 1), new Rational(0, 1) });
            image.SetProfile(exif);
            image.Write(source, MagickFormat.Jpeg);
        }
        var config = new AppConfig { AutoOrient = true, StripExif = true };
        var (path, converted) = new ImageConverter().Convert(source, TestFiles.NewFolder(), config, (_, _) => { });

        using var result = new MagickImage(path);
        // A JPEG stays a JPEG, so converted is false even though the pixels were turned.
        Assert.False(converted);
        Assert.Equal((20u, 40u), (result.Width, result.Height));
        Assert.Null(result.GetExifProfile());
    }
}
