/*
 * Runs the builder the way a user would: through its private static Main, found by reflection, and
 * through its nested form on an STA thread, using the sample inputs under stubs/out. Run swaps
 * Console.Error for a StringWriter, so each case sees both the exit code and the exact message
 * text. Folder makes unique temporary folders, and Dispose deletes them after each test. Zip
 * repacks the sample archives so one ROM entry can be altered or dropped. Verified checks a
 * finished output folder and is shared by the command-line test and the form test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Runs the program as a user does, through Main or the form, on the stand-in's sample input in
/// stubs/out. One class, so the tests run one at a time and stderr can be captured.
/// </summary>
public class BuildTests : IDisposable
{
    /// <summary>
    /// Matches non-public members, both static and instance. It is used to reach Main, Sound and
    /// the form's private fields, and also Control's protected OnDragEnter and OnDragDrop.
    /// </summary>
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    /// <summary>
    /// Passing true for throwOnError makes a missing assembly or type fail while the class
    /// initialises, instead of surfacing later as a null Program.
    /// </summary>
    private static readonly Type Program = Type.GetType("FirstBuild, SamSho2-Saturn-Builder", true);

    /// <summary>
    /// GetFullPath collapses the ".." segments, so the result compares equal to paths the program
    /// echoes back, as the drop check on fields[1] requires.
    /// </summary>
    private static string Sample(string name) { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/out", name)); }

    /// <summary>
    /// The list is static but Dispose clears it after every test. Tests in one class run one at a
    /// time, so it only holds the current test's folders.
    /// </summary>
    private static readonly List<string> Folders = new List<string>();

    private static string Folder()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each call gets a new folder name.
        string path = Path.Combine(Path.GetTempPath(), "samsho2-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        Folders.Add(path);
        return path;
    }

    public void Dispose()
    {
        // The delete is recursive because successful builds leave a samsho2 subfolder with 41
        // files behind.
        foreach (string path in Folders) Directory.Delete(path, true);
        Folders.Clear();
    }

    private static int Run(out string error, params string[] args)
    {
        // Console.Error is restored in finally, so a Main that throws still hands stderr back
        // before the TargetInvocationException reaches the test.
        TextWriter saved = Console.Error;
        StringWriter writer = new StringWriter();
        Console.SetError(writer);
        // The args array is wrapped as the single element of the argument list, and the int cast
        // expects Main to return an exit code.
        try { return (int)Program.GetMethod("Main", Hidden).Invoke(null, new object[] { args }); }
        finally { Console.SetError(saved); error = writer.ToString().Trim(); }
    }

    /// <summary>
    /// Writes samsho2.zip into a new folder with 000-lo.lo inside it, every entry in a subfolder
    /// and upper case; change may alter an entry or drop it with null.
    /// </summary>
    private static string Zip(Func<string, byte[], byte[]> change)
    {
        string path = Path.Combine(Folder(), "samsho2.zip");
        // Entries from neogeo.zip and samsho2.zip end up in one archive. This puts 000-lo.lo
        // beside the game ROMs, and each entry sits under roms/ with an upper-case name.
        using (var z = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (string source in new[] { "neogeo.zip", "samsho2.zip" })
                using (var s = ZipFile.OpenRead(Sample(source)))
                    foreach (var e in s.Entries)
                    {
                        byte[] b;
                        // change receives the entry name without its folder plus the full bytes.
                        // Returning b unchanged copies the entry as it is.
                        using (var m = new MemoryStream()) { using (var i = e.Open()) i.CopyTo(m); b = change(e.Name, m.ToArray()); }
                        if (b != null) using (var o = z.CreateEntry("roms/" + e.Name.ToUpperInvariant(), CompressionLevel.NoCompression).Open()) o.Write(b, 0, b.Length);
                    }
        return path;
    }

    /// <summary>
    /// The ISO is the image the stand-in expects, each track the tail of its input BIN (track 2's
    /// BIN has two extra leading sectors), and no temporary folder is left.
    /// </summary>
    private static void Verified(string folder)
    {
        string done = Path.Combine(folder, "samsho2");
        // Only the samsho2 folder may remain, which proves that no working folder was left next to
        // it.
        Assert.Equal(new[] { "samsho2" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName));
        // 41 files are expected: the ISO, the CUE, and one BIN for each of tracks 2 to 40, which
        // is 39.
        Assert.Equal(41, Directory.GetFiles(done).Length);
        Assert.True(File.ReadAllBytes(Sample("expected.iso")).SequenceEqual(File.ReadAllBytes(Path.Combine(done, "samsho2_ss.iso"))));
        string cue = File.ReadAllText(Path.Combine(done, "samsho2_ss.cue"));
        Assert.Contains("FILE \"samsho2_ss.iso\" BINARY", cue);
        for (int t = 2; t <= 40; t++)
        {
            byte[] input = File.ReadAllBytes(Sample("NGCD (Track " + t.ToString("00") + ").bin")), output = File.ReadAllBytes(Path.Combine(done, t.ToString("00") + "_ngcd.bin"));
            Assert.Contains("FILE \"" + t.ToString("00") + "_ngcd.bin\" BINARY", cue);
            // Track 2's output is 2 × 2352 = 4704 bytes shorter than its input. Every other track
            // keeps its full length.
            Assert.Equal(input.Length - (t == 2 ? 2 * 2352 : 0), output.Length);
            // The output must equal the last output.Length bytes of the input, so any trimming has
            // to come off the front.
            Assert.True(input.Skip(input.Length - output.Length).SequenceEqual(output));
        }
    }

    [Fact]
    public void BuildsFromCueWithFortyBins()
    {
        string folder = Folder(), error;
        Assert.Equal(0, Run(out error, Sample("samsho2.zip"), Sample("NGCD.cue"), folder));
        Assert.Equal("", error);
        Verified(folder);
    }

    [Fact]
    public void BuildsFromFullDiscBinWithLoInRomZip()
    {
        string folder = Folder(), error;
        // The archive is built with each entry unchanged, so 000-lo.lo is found inside it rather
        // than in a neogeo.zip next to it.
        Assert.Equal(0, Run(out error, Zip((n, b) => b), Sample("NGCD.bin"), folder));
        Assert.Equal("", error);
        Verified(folder);
    }

    [Fact]
    public void BadInputStopsWithItsMessageAndLeavesNothing()
    {
        // disc holds hand-written CUE and BIN files, and held already contains a samsho2 folder.
        // tracks will hold the multi-track set without the full-disc BIN, and alone places
        // samsho2.zip in a folder with no neogeo.zip.
        string zip = Sample("samsho2.zip"), cue = Sample("NGCD.cue"), disc = Folder(), held = Folder(), tracks = Folder(), alone = Path.Combine(Folder(), "samsho2.zip");
        File.Copy(zip, alone);
        File.WriteAllText(Path.Combine(disc, "other.cue"), "FILE \"sub/a.bin\" BINARY\r\n");
        File.WriteAllText(Path.Combine(disc, "two.cue"), "FILE \"a.bin\" BINARY\r\nFILE a2.bin BINARY\r\n");
        File.WriteAllText(Path.Combine(disc, "forty.cue"), string.Concat(Enumerable.Range(1, 40).Select(i => "FILE \"t" + i + ".bin\" BINARY\r\n")));
        File.WriteAllBytes(Path.Combine(disc, "small.bin"), new byte[2352]);
        Directory.CreateDirectory(Path.Combine(held, "samsho2"));
        // NGCD.bin is left out, so the copied CUE can only be served by the separate track files.
        foreach (string f in Directory.GetFiles(Path.GetDirectoryName(cue), "NGCD*")) if (f != Sample("NGCD.bin")) File.Copy(f, Path.Combine(tracks, Path.GetFileName(f)));
        // OpenWrite does not truncate, so track 5 keeps its length and only the byte at offset 100
        // is overwritten with 1.
        using (var s = File.OpenWrite(Path.Combine(tracks, "NGCD (Track 05).bin"))) { s.Position = 100; s.WriteByte(1); }

        // Every case must exit with 1 and print exactly its message. A null third argument is
        // filled in with a fresh empty output folder.
        var cases = new[]
        {
            new { Args = new[] { zip, cue }, Error = "Usage: SamSho2-Saturn-Builder.exe samsho2.zip NGCD.cue OUTPUT_FOLDER" },
            new { Args = new[] { Zip((n, b) => n == "063-p1.bin" ? b.Skip(1).ToArray() : b), cue, null }, Error = "Unexpected ROM size: 063-p1.bin" },
            new { Args = new[] { Zip((n, b) => { if (n == "063-c7.bin") b[5] ^= 1; return b; }), cue, null }, Error = "ROM checksum mismatch: 063-c7.bin" },
            new { Args = new[] { Zip((n, b) => n == "063-v4.bin" ? null : b), cue, null }, Error = "Missing ROM file: 063-v4.bin" },
            new { Args = new[] { alone, cue, null }, Error = "Missing 000-lo.lo. Place a neogeo.zip containing this file next to your arcade ROM ZIP." },
            new { Args = new[] { zip, zip, null }, Error = "Select the original Neo Geo CD CUE or full-disc BIN." },
            new { Args = new[] { zip, Path.Combine(disc, "other.cue"), null }, Error = "All BIN files must be in the same folder as the CUE file." },
            new { Args = new[] { zip, Path.Combine(disc, "two.cue"), null }, Error = "Select a Neo Geo CD image with one BIN or 40 separate BIN files." },
            new { Args = new[] { zip, Path.Combine(disc, "forty.cue"), null }, Error = "Neo Geo CD file not found: " + Path.Combine(disc, "t1.bin") },
            new { Args = new[] { zip, Path.Combine(disc, "small.bin"), null }, Error = "Unexpected disc size. Select the full-disc BIN (723,402,288 bytes) or a compatible multi-track CUE." },
            new { Args = new[] { zip, cue, Path.Combine(disc, "none") }, Error = "Select an existing output folder." },
            new { Args = new[] { zip, cue, held }, Error = "The output folder already contains samsho2. Choose another folder to avoid overwriting it." },
            new { Args = new[] { zip, Path.Combine(tracks, "NGCD.cue"), null }, Error = "Neo Geo CD track 5 failed verification. Check the disc version and track order." },
        };
        foreach (var c in cases)
        {
            // The usage case has only two arguments, so it still gets a folder to watch. Assigning
            // into c.Args[2] makes Run receive that same folder.
            string error, folder = c.Args.Length == 3 ? c.Args[2] ?? (c.Args[2] = Folder()) : Folder();
            string[] before = Directory.Exists(folder) ? Directory.GetFileSystemEntries(folder) : new string[0];
            Assert.Equal(1, Run(out error, c.Args));
            Assert.Equal(c.Error, error);
            // The listing before and after must match, so a failed build leaves nothing behind. A
            // folder that does not exist counts as empty both times.
            Assert.Equal(before, Directory.Exists(folder) ? Directory.GetFileSystemEntries(folder) : new string[0]);
        }
    }

    /// <summary>
    /// Reflection wraps anything Sound throws in a TargetInvocationException.
    /// </summary>
    private static void Sound(byte[] output, int size, byte[] adpcm)
    {
        // Table words 0 and 0 give the first 256 bytes, 512 nibbles; at rate 18518 a window of
        // count samples comes out count long, and the filter passes samples as they are.
        Program.GetMethod("Sound", Hidden).Invoke(null, new object[] { output, 0, size, new byte[4], 0, adpcm, 18518, new[] { 0, 1 << 24, 0 } });
    }

    [Fact]
    public void SoundTrimsScalesAndChecksItsLength()
    {
        // 100 quiet nibbles, then loud ones to the end: the window starts 16 before the first loud
        // one, 428 samples, and the peak is scaled toward 28000, then /256.
        byte[] output = new byte[512], quiet = Enumerable.Repeat((byte)0x08, 256).ToArray();
        // 50 quiet bytes give 100 nibbles, and 206 loud bytes give 412. The window starts at 100 −
        // 16 = 84 and runs to 512, which is 428 samples.
        Sound(output, 428, quiet.Take(50).Concat(Enumerable.Repeat((byte)0x77, 206)).ToArray());
        // 28000 / 256 is about 109.4, so the loudest signed byte comes out as 109.
        Assert.Equal(109, output.Max(b => (sbyte)b));
        // An all-quiet voice keeps its whole decode and rounds to silence.
        Sound(output = new byte[512], 512, quiet);
        Assert.All(output, b => Assert.Equal(0, b));
        // An all-quiet input still decodes to 512 samples, so asking for 510 fails the length
        // check.
        var e = Assert.Throws<TargetInvocationException>(() => Sound(new byte[512], 510, quiet));
        Assert.Equal("Voice sample length mismatch.", e.InnerException.Message);
    }

    /// <summary>
    /// Answers the message box with this title on the form's thread, then waits for the build's
    /// controls to come back.
    /// </summary>
    private static async Task Dismiss(string title, Control build)
    {
        bool seen = false;
        // The loop runs at most 1200 × 100 ms, or two minutes. After each await it resumes on the
        // form's thread, so OpenForms is read and DialogResult is set there, and setting
        // DialogResult closes the modal box.
        for (int wait = 0; wait < 1200 && !build.Enabled; wait++, await Task.Delay(100))
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                if (f.Text == title) { f.DialogResult = DialogResult.OK; seen = true; }
        // The box must have been answered, and the build's controls must be enabled again.
        Assert.True(seen && build.Enabled, title);
    }

    private static async Task Drive(Form form, string folder)
    {
        // fields holds the archive path, the disc path and the output folder, in that order.
        TextBox[] fields = (TextBox[])form.GetType().GetField("fields", Hidden).GetValue(form);
        Label info = (Label)form.GetType().GetField("info", Hidden).GetValue(form);
        ProgressBar bar = (ProgressBar)form.GetType().GetField("bar", Hidden).GetValue(form);
        Button build = form.Controls.OfType<Button>().Single(b => b.Text == "Build Saturn Disc");
        List<string> shown = new List<string>();
        // Each status change records the progress value with its text, so the exact step sequence
        // can be checked later.
        info.TextChanged += delegate { shown.Add(bar.Value + " " + info.Text); };

        // With empty fields the click only shows the prompt, and nothing is written to the folder.
        build.PerformClick();
        Assert.Equal("Select both input files and an output folder.", info.Text);
        Assert.Empty(Directory.GetFileSystemEntries(folder));

        // A quoted pasted path, a drop of two files (the first is kept) and a typed folder.
        fields[0].Text = "\"" + Sample("samsho2.zip") + "\" ";
        DragEventArgs drop = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { Sample("NGCD.cue"), Sample("NGCD.bin") }), 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
        // OnDragEnter must set the Copy effect and OnDragDrop must keep only the first dropped
        // path. Calling them in this order on the box mimics a real drop.
        foreach (string step in new[] { "OnDragEnter", "OnDragDrop" }) typeof(Control).GetMethod(step, Hidden).Invoke(fields[1], new object[] { drop });
        Assert.Equal(DragDropEffects.Copy, drop.Effect);
        Assert.Equal(Sample("NGCD.cue"), fields[1].Text);
        fields[2].Text = folder;
        build.PerformClick();
        // While the worker runs, the build button and the input fields are disabled.
        Assert.False(build.Enabled || fields[0].Enabled);
        form.Close();
        // Closing during a build is refused, so the form stays visible and undisposed.
        Assert.True(form.Visible && !form.IsDisposed);
        await Dismiss("Build complete", build);
        Verified(folder);
        Assert.Contains("3 Verifying arcade ROM files", shown);
        Assert.Equal("100 Done. ISO, CUE and all 39 audio tracks verified.", shown.Last());

        // A second build into the same folder hits the existing samsho2 folder and must fail.
        // Afterwards it re-enables every control.
        build.PerformClick();
        await Dismiss("Build failed", build);
        Assert.Equal("Build failed. Check your files and try again.", info.Text);
        Assert.True(build.Enabled && fields.All(f => f.Enabled));
    }

    [Fact]
    public void FormBuildsOnItsWorker()
    {
        string folder = Folder();
        Exception failure = null;
        Thread thread = new Thread(delegate()
        {
            // Wizard is a non-public nested type, and passing true lets CreateInstance call its
            // non-public constructor.
            Form form = (Form)Activator.CreateInstance(Program.GetNestedType("Wizard", BindingFlags.NonPublic), true);
            form.Shown += async delegate
            {
                try { await Drive(form, folder); }
                catch (Exception e) { failure = e; }
                // Closing the form ends Application.Run, so the thread finishes even when Drive
                // failed.
                form.Close();
            };
            Application.Run(form);
        });
        // Windows Forms and OLE drag-and-drop data need a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // The wait lasts up to 300000 ms, five minutes. A failure recorded inside the form is
        // rethrown before the timeout is checked, so the real cause is the one reported.
        bool ended = thread.Join(300000);
        if (failure != null) throw failure;
        Assert.True(ended);
    }
}
