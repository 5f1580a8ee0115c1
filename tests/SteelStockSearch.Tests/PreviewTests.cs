/*
 * Tests the offline preview. The plan scene, run on a MainWindow while SteelTheme.OfflinePreview
 * is set, must show three batches, newest day first. It must write only synthetic-plan.json into
 * the current folder and never call the update fetch. An unknown scene name must be refused by
 * Program.Main.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class PreviewTests {
    [Fact]
    public void PlanSceneShowsThreeSyntheticBatchesNewestFirst() => Ui.Run(() => {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), before = Environment.CurrentDirectory; Directory.CreateDirectory(folder);
        // OfflinePreview is static state, so the finally block resets it, together with the
        // current directory, for the tests that follow.
        int fetched = 0; SteelTheme.OfflinePreview = true;
        try {
            Environment.CurrentDirectory = folder;
            using (var window = new MainWindow(new AppUpdateService(token => { fetched++; return Task.FromResult(new byte[0]); }, () => DateTimeOffset.UtcNow, url => { }, new Version(1, 0)))) {
                window.Show(); Application.DoEvents(); Program.Scenes["plan"](window);
                // Only rows tagged with an InquiryBatch are counted, and their CreatedAtUtc days
                // must read 8, 7, 6.
                var batches = Ui.Grid(window.Search, "对比结果").Rows.Cast<DataGridViewRow>().Where(r => r.Tag is InquiryBatch).Select(r => ((InquiryBatch)r.Tag).CreatedAtUtc.Day);
                Assert.Equal(new[] { 8, 7, 6 }, batches);
            }
            Assert.Equal(new[] { "synthetic-plan.json" }, Directory.GetFiles(folder).Select(Path.GetFileName));
            // fetched counts calls to the update fetch delegate, and it must stay 0 through the
            // scene.
            Assert.Equal(0, fetched);
        } finally { SteelTheme.OfflinePreview = false; Environment.CurrentDirectory = before; }
    });

    [Fact]
    public void UnknownSceneIsRefused() => Ui.Run(() => {
        // Main returns 2 for an unknown scene and must leave OfflinePreview false.
        Assert.Equal(2, Program.Main(new[] { "--offline-preview", "no-such-scene" }));
        Assert.False(SteelTheme.OfflinePreview);
    });
}
