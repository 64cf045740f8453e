/*
 * Rebuilds a disc image from a user's arcade ROM ZIP and CD image, through either a small form or
 * the command line; both paths end in Build. Reconstruct reads a gzip-compressed recipe resource
 * in one fixed order. It checks each ROM against a stored SHA-256 hash and places program, fix,
 * sprite and voice data into a zero-filled ISO buffer. The recipe also fills the fields that hold
 * the ISO hash, cue sheet and per-track offsets, lengths and hashes, which Build uses later. Build
 * XORs a second resource over the buffer, checks the result, copies 39 audio tracks from the CD
 * image, and renames a temporary folder into place only after every written file is re-read and
 * verified.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class FirstBuild
{
    /// <summary>
    /// Step sizes indexed by the decoder's step index, which Sound clamps to 0..48 so it always
    /// lands inside these 49 entries.
    /// </summary>
    private static readonly int[] Steps = new int[] { 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66, 73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408, 449, 494, 544, 598, 658, 724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552 };
    /// <summary>
    /// Change to the step index, chosen by the low three bits of each nibble: 0..3 step down by
    /// one, while 4..7 step up by 2, 5, 7 or 9.
    /// </summary>
    private static readonly int[] Adjust = new int[] { -1, -1, -1, -1, 2, 5, 7, 9 };

    /// <summary>
    /// Set by Reconstruct from the recipe, so Build must call Reconstruct before it reads this
    /// field or the track fields below.
    /// </summary>
    private byte[] isoHash;
    private byte[] cue;
    private int[] offsets = new int[39], lengths = new int[39];
    private byte[][] trackHash = new byte[39][];
    /// <summary>
    /// A no-op by default, so command-line builds print no progress; the form swaps in a delegate
    /// that updates its controls.
    /// </summary>
    private Action<int, string> report = delegate {};

    private static BinaryReader Resource(string name)
    {
        return new BinaryReader(new GZipStream(Assembly.GetExecutingAssembly().GetManifestResourceStream(name), CompressionMode.Decompress));
    }

    private static void Check(bool ok, string s) { if (!ok) throw new InvalidDataException(s); }

    private static byte[] Sha(byte[] b) { using (var a = SHA256.Create()) return a.ComputeHash(b); }

    private static byte[] FileHash(string path)
    {
        using (var a = SHA256.Create())
        using (var s = File.OpenRead(path)) return a.ComputeHash(s);
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked; a zero-byte read before n bytes
    /// arrive ends the build with an error instead of returning a short array.
    /// </summary>
    private static byte[] Take(Stream s, int n)
    {
        byte[] b = new byte[n]; int i = 0;
        while (i < n)
        {
            int r = s.Read(b, i, n - i);
            Check(r > 0, "Unexpected end of file. Check that your input files are complete.");
            i += r;
        }
        return b;
    }

    /// <summary>
    /// Matches by entry name only, ignoring folders inside the ZIP and case, and returns the first
    /// entry that has that name.
    /// </summary>
    private static byte[] Rom(ZipArchive z, string zip, string name, int length, byte[] expected)
    {
        foreach (var e in z.Entries)
            if (name.Equals(e.Name, StringComparison.OrdinalIgnoreCase))
            {
                Check(e.Length == length, "Unexpected ROM size: " + name);
                using (var s = e.Open())
                {
                    byte[] b = Take(s, length);
                    Check(Sha(b).SequenceEqual(expected), "ROM checksum mismatch: " + name);
                    return b;
                }
            }

        // Only the 000-lo.lo lookup falls back to a neogeo.zip beside the given ZIP; the recursive
        // call passes a null zip so the fallback cannot repeat.
        if (name == "000-lo.lo" && zip != null)
        {
            string parent = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(zip)), "neogeo.zip");
            if (File.Exists(parent))
                using (var p = ZipFile.OpenRead(parent)) return Rom(p, null, name, length, expected);
            throw new InvalidDataException("Missing 000-lo.lo. Place a neogeo.zip containing this file next to your arcade ROM ZIP.");
        }
        throw new InvalidDataException("Missing ROM file: " + name);
    }

    /// <summary>
    /// Decodes one 4-bit ADPCM voice from the voice ROM, trims its silence, resamples it with the
    /// given FIR taps, and writes size signed 8-bit samples at dest.
    /// </summary>
    private static void Sound(byte[] output, int dest, int size, byte[] table, int ptr, byte[] adpcm, int rate, int[] filter)
    {
        // Both table words count 256-byte blocks, and the end word is inclusive: words 0x10 and
        // 0x11 give bytes 4096..4607, which hold 1024 nibbles.
        int start = BitConverter.ToUInt16(table, ptr) * 256;
        int end = (BitConverter.ToUInt16(table, ptr + 2) + 1) * 256;
        int[] pcm = new int[(end - start) * 2];
        int value = 0, step = 0, first = -1, last = 0, pos, nibble, delta;
        for (pos = 0; pos < pcm.Length; pos++)
        {
            // Even positions take the high nibble and odd positions the low one.
            nibble = (adpcm[start + pos / 2] >> ((1 - pos % 2) * 4)) & 15;
            // Example: at step 0 (size 16), nibble 3 gives delta (2*3+1)*16/8 = 14, and bit 3 of
            // the nibble picks the sign.
            delta = (2 * (nibble & 7) + 1) * Steps[step] / 8;
            value = Math.Min(2047, Math.Max(-2048, value + ((nibble & 8) == 0 ? delta : -delta)));
            step = Math.Min(48, Math.Max(0, step + Adjust[nibble & 7]));
            pcm[pos] = value * 16;
            // Marks the first and last samples louder than 16 that are not pinned at the negative
            // limit; these set the trim window.
            if (value != -2048 && Math.Abs(value) > 16)
            {
                if (first < 0) first = pos;
                last = pos;
            }
        }

        // The window keeps 16 samples before the first loud one and runs to 64 past the last, and
        // an all-quiet voice keeps the whole decode. The output length scales count by
        // rate/18518.5185 and is clamped to 1..65500.
        int begin = Math.Max(0, first - 16), count = ((first < 0 ? pcm.Length : Math.Min(pcm.Length, last + 64)) - begin), length = Math.Min(65500, Math.Max(1, (int)Math.Round(count * rate / 18518.5185)));
        // The stored size must equal the computed length raised to at least 16 and rounded up to
        // even, so a recipe that disagrees with the decode stops the build.
        Check(size == ((Math.Max(16, length) + 1) & ~1), "Voice sample length mismatch.");

        int half = filter.Length / 2;
        int[] padded = new int[count + half * 2 + 2];
        int j, mirror;
        // Reflects the window at both edges without repeating the edge sample: with half 2,
        // padded[0] takes pcm[begin+2], so every filter tap reads in range.
        for (j = 0; j < padded.Length; j++)
        {
            mirror = Math.Abs(j - half) % (2 * count - 2);
            padded[j] = pcm[begin + (mirror < count ? mirror : 2 * count - 2 - mirror)];
        }

        double[] samples = new double[length];
        double peak = 0, position;
        int k, whole;
        long left, right, coefficient;
        int tap;
        for (k = 0; k < length; k++)
        {
            // Each output sample advances 18518.5185/rate source samples and is capped at the last
            // kept sample.
            position = Math.Min(count - 1, k * (18518.5185 / rate));
            whole = (int)position;
            left = 0;
            right = 0;
            for (tap = 0; tap < filter.Length; tap++)
            {
                coefficient = filter[tap];
                // Filters the two neighbouring source positions and blends them linearly by the
                // fractional part; the 64-bit sums keep large taps times 16-bit-scale samples from
                // overflowing.
                left += coefficient * padded[whole + tap];
                right += coefficient * padded[whole + 1 + tap];
            }
            samples[k] = (left + (right - left) * (position - whole)) / 16777216;
            peak = Math.Max(peak, Math.Abs(samples[k]));
        }

        // Quiet voices (peak up to 2000) are left as they are; louder ones are scaled toward a
        // peak of 28000, capped at double. A peak of 20000 gives gain 1.4, and a sample of 20000
        // then becomes round(20000*1.4/256) = 109.
        double gain = peak > 2000 ? Math.Min(2, 28000 / peak) : 1;
        for (int q = 0; q < length; q++) output[dest + q] = (byte)Math.Min(127, Math.Max(-128, (int)Math.Round(samples[q] * gain / 256)));
    }

    /// <summary>
    /// Every read from r must stay in this order, because the recipe is a plain sequence with no
    /// tags.
    /// </summary>
    private byte[] Reconstruct(string zip)
    {
        using (var r = Resource("recipe"))
        using (var z = ZipFile.OpenRead(zip))
        {
            byte[] iso = new byte[r.ReadInt32()];
            isoHash = r.ReadBytes(32);
            cue = r.ReadBytes(r.ReadInt32());
            for (int track = 0; track < 39; track++)
            {
                offsets[track] = r.ReadInt32();
                lengths[track] = r.ReadInt32();
                trackHash[track] = r.ReadBytes(32);
            }

            report(3, "Verifying arcade ROM files");
            List<string> names = new List<string> { "000-lo.lo", "063-p1.bin", "063-s1.bin", "063-m1.bin" };
            for (int i = 1; i <= 8; i++) names.Add("063-c" + i + ".bin");
            for (int i = 1; i <= 4; i++) names.Add("063-v" + i + ".bin");
            // ToArray runs Rom once per name in list order, and each call's length and hash are
            // read just before it, so the recipe's ROM entries must follow the order of names.
            byte[][] roms = names.Select(name => Rom(z, zip, name, r.ReadInt32(), r.ReadBytes(32))).ToArray();

            int loOffset = r.ReadInt32(), programHigh = r.ReadInt32(), programLow = r.ReadInt32(), fixOffset = r.ReadInt32(), fixCopy = r.ReadInt32(), spriteOffset = r.ReadInt32();

            Array.Copy(roms[0], 0, iso, loOffset, 0x10000);

            for (int k = 0; k < 0x100000; k++)
            {
                // k ^ 1 swaps every byte pair; the ROM's second megabyte goes to programHigh and
                // its first to programLow.
                iso[programHigh + k] = roms[1][0x100000 + (k ^ 1)];
                iso[programLow + k] = roms[1][k ^ 1];
            }
            for (int k = 0; k < 0x20000; k++)
            {
                // Reorders bytes inside each 32-byte group: k = 5 reads source (5 % 4 ^ 2) * 8 +
                // (5 / 4) % 8 = 25. The nibbles of each byte are then swapped.
                int source = (k & ~31) + (k % 4 ^ 2) * 8 + ((k / 4) % 8);
                byte value = roms[2][source];
                iso[fixOffset + k] = (byte)((value << 4) | (value >> 4));
            }
            // Duplicates the first 0x2000 converted fix bytes at fixCopy, so the whole fix area
            // must already be written.
            Array.Copy(iso, fixOffset, iso, fixCopy, 0x2000);

            report(10, "Converting sprite tiles and fonts");
            for (int tile = 0; tile < 0x20000; tile++)
            {
                // One index per output tile; a negative index leaves that tile zero for the patch
                // to fill. Indices 0..0x7FFF read c1/c2, the next 0x8000 read c3/c4, and so on.
                int sourceTile = r.ReadInt32();
                if (sourceTile >= 0)
                {
                    int romIndex = 4 + 2 * (sourceTile / 0x8000), sourceOffset = (sourceTile % 0x8000) * 64, target = spriteOffset + tile * 128;
                    byte[] planes01 = roms[romIndex], planes23 = roms[romIndex + 1];
                    for (int row = 0; row < 16; row++)
                        for (int half = 0; half < 2; half++)
                        {
                            // Each source tile is 64 bytes per ROM; half 0 reads the row's bytes
                            // 32 bytes in, and half 1 reads them from the start.
                            int at = sourceOffset + 2 * row + 32 * (1 - half);
                            int p0 = planes01[at], p1 = planes01[at + 1], p2 = planes23[at], p3 = planes23[at + 1];
                            for (int pair = 0; pair < 4; pair++)
                            {
                                // Each output byte holds two pixels built from one bit of each of
                                // the four planes. With p0=1, p1=0, p2=1, p3=0, high is 5;
                                // shifting the planes by two moves on to the next pixel pair.
                                int high = (p0 & 1) | ((p1 & 1) << 1) | ((p2 & 1) << 2) | ((p3 & 1) << 3);
                                int low = ((p0 & 2) >> 1) | (p1 & 2) | ((p2 & 2) << 1) | ((p3 & 2) << 2);
                                iso[target++] = (byte)((high << 4) | low);
                                p0 >>= 2; p1 >>= 2; p2 >>= 2; p3 >>= 2;
                            }
                        }
                }
            }

            // Taps are keyed by sample rate, and a voice whose rate has no entry stops the build
            // with a lookup error.
            Dictionary<int, int[]> filters = new Dictionary<int, int[]>();
            for (int remaining = r.ReadInt32(); remaining > 0; remaining--)
            {
                int key = r.ReadInt32();
                int[] taps = new int[r.ReadInt32()];
                for (int k = 0; k < taps.Length; k++) taps[k] = r.ReadInt32();
                filters.Add(key, taps);
            }
            byte[] voiceRom = new byte[0x700000];
            // The four voice ROMs sit 0x200000 apart, which matches the addresses the table words
            // in m1 point to.
            for (int k = 0; k < 4; k++) Array.Copy(roms[12 + k], 0, voiceRom, k * 0x200000, roms[12 + k].Length);

            int voiceCount = r.ReadInt32();
            for (int voice = 0; voice < voiceCount; voice++)
            {
                // Reports every 25 voices and spreads progress from 15 to just under 40.
                if (voice % 25 == 0) report(15 + 25 * voice / voiceCount, "Converting voices and sound effects  " + (voice + 1) + " / " + voiceCount);
                int pointer = r.ReadInt32(); int rate = r.ReadInt32(); int dest = r.ReadInt32(); int size = r.ReadInt32();
                Sound(iso, dest, size, roms[3], pointer, voiceRom, rate, filters[rate]);
            }
            return iso;
        }
    }

    private static string[] DiscFiles(string path)
    {
        path = Path.GetFullPath(path);
        if (path.EndsWith(".bin", StringComparison.OrdinalIgnoreCase)) return new[] { path };
        Check(path.EndsWith(".cue", StringComparison.OrdinalIgnoreCase), "Select the original Neo Geo CD CUE or full-disc BIN.");
        List<string> list = new List<string>();
        // Reads the cue sheet in the system's default ANSI code page and keeps only FILE lines
        // marked BINARY, with or without quotes.
        foreach (string line in File.ReadLines(path, Encoding.Default))
        {
            Match match = Regex.Match(line, @"^\s*FILE\s+""?(.+?)""?\s+BINARY\s*$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                string name = match.Groups[1].Value;
                // Rejects paths inside the cue sheet so that every listed BIN resolves next to the
                // cue file.
                Check(name == Path.GetFileName(name) && name.EndsWith(".bin", StringComparison.OrdinalIgnoreCase), "All BIN files must be in the same folder as the CUE file.");
                list.Add(Path.Combine(Path.GetDirectoryName(path), name));
            }
        }
        // Either one BIN holding the whole disc or one BIN per track is accepted, and anything
        // else is an error.
        Check(list.Count == 1 || list.Count == 40, "Select a Neo Geo CD image with one BIN or 40 separate BIN files.");
        return list.ToArray();
    }

    private void Build(string zip, string disc, string folder)
    {
        // All input and output checks run before Reconstruct, so a bad path fails at once instead
        // of after the slow conversion.
        string[] files = DiscFiles(disc);
        foreach (string f in files) Check(File.Exists(f), "Neo Geo CD file not found: " + f);
        if (files.Length == 1) Check(new FileInfo(files[0]).Length == 723402288, "Unexpected disc size. Select the full-disc BIN (723,402,288 bytes) or a compatible multi-track CUE.");

        string target = Path.Combine(Path.GetFullPath(folder), "samsho2");
        Check(Directory.Exists(folder), "Select an existing output folder.");
        Check(!File.Exists(target) && !Directory.Exists(target), "The output folder already contains samsho2. Choose another folder to avoid overwriting it.");

        byte[] iso = Reconstruct(zip);
        report(40, "Applying the Saturn patch and verifying the ISO");
        using (var delta = Resource("delta"))
        {
            // The patch must be at least as long as the ISO; each byte is XORed in place, and the
            // whole-image hash then proves the result.
            byte[] patch = delta.ReadBytes(iso.Length);
            Check(patch.Length == iso.Length, "The patch data is incomplete.");
            for (int k = 0; k < iso.Length; k++) iso[k] ^= patch[k];
        }
        Check(Sha(iso).SequenceEqual(isoHash), "The generated ISO failed verification.");

        // A random hidden-style name keeps a partial build apart from any existing folder until
        // the final Move.
        string temp = Path.Combine(folder, ".samsho2-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            string isoPath = Path.Combine(temp, "samsho2_ss.iso");
            File.WriteAllBytes(isoPath, iso);
            Check(FileHash(isoPath).SequenceEqual(isoHash), "The ISO failed verification after writing.");

            for (int t = 0; t < 39; t++)
            {
                report(42 + t * 57 / 39, "Extracting and verifying CD track  " + (t + 2) + " / 40");
                byte[] data;
                using (var s = File.OpenRead(files.Length == 1 ? files[0] : files[t + 1]))
                {
                    // The whole-disc BIN uses the recipe's offset. Per-track BINs are read from
                    // their tail, so any extra leading bytes are skipped; files[t + 1] skips the
                    // first (data) track.
                    long offset = files.Length == 1 ? offsets[t] : s.Length - lengths[t];
                    // A file shorter than the stored track length gives a negative offset and
                    // fails here.
                    Check(offset >= 0 && offset % 2352 == 0, "Unexpected length for track " + (t + 2));
                    s.Position = offset;
                    data = Take(s, lengths[t]);
                }
                Check(Sha(data).SequenceEqual(trackHash[t]), "Neo Geo CD track " + (t + 2) + " failed verification. Check the disc version and track order.");
                string output = Path.Combine(temp, (t + 2).ToString("00") + "_ngcd.bin");
                File.WriteAllBytes(output, data);
                Check(FileHash(output).SequenceEqual(trackHash[t]), "Verification failed after writing track " + (t + 2));
            }

            string cuePath = Path.Combine(temp, "samsho2_ss.cue");
            File.WriteAllBytes(cuePath, cue);
            Check(File.ReadAllBytes(cuePath).SequenceEqual(cue), "The CUE file failed verification after writing.");

            // Renames the verified folder to samsho2 only after all 41 files pass, so the target
            // never holds a partial build.
            Directory.Move(temp, target);
        }
        finally
        {
            // After a successful Move the temp folder is gone and nothing is deleted; after a
            // failure the top-level files it holds are removed. Nothing else is ever written
            // there.
            if (Directory.Exists(temp))
            {
                foreach (string file in Directory.GetFiles(temp)) File.Delete(file);
                Directory.Delete(temp);
            }
        }
        report(100, "Done. ISO, CUE and all 39 audio tracks verified.");
    }

    /// <summary>
    /// The form and its file dialogs need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // No arguments opens the form, and exactly three run a console build that returns 1 and
        // writes the message to stderr on any failure.
        if (args.Length == 0)
        {
            Application.EnableVisualStyles();
            Application.Run(new Wizard());
            return 0;
        }
        try
        {
            Check(args.Length == 3, "Usage: SamSho2-Saturn-Builder.exe samsho2.zip NGCD.cue OUTPUT_FOLDER");
            new FirstBuild().Build(args[0], args[1], args[2]);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    private sealed class Wizard : Form
    {
        private readonly TextBox[] fields = new TextBox[3];
        private readonly Label info;
        private readonly ProgressBar bar;
        private bool working;
        private Color ivory = Color.FromArgb(246, 238, 215), gold = Color.FromArgb(241, 188, 108);

        private Label Caption(string text, int x, int y, int w, int h, float size, Color c)
        {
            Label l = new Label { Text = text, Left = x, Top = y, Width = w, Height = h, Font = new Font("Segoe UI", size), ForeColor = c };
            Controls.Add(l);
            return l;
        }

        private Button ButtonAt(string text, int x, int y, int w, int h, Color color)
        {
            Button b = new Button { Text = text, Left = x, Top = y, Width = w, Height = h, ForeColor = Color.White, BackColor = color, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderSize = 0;
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Builds input row i (0 ROM ZIP, 1 disc image, 2 output folder) 76 pixels apart. Because i
        /// and t are per call, each row's handlers edit only their own text box.
        /// </summary>
        private void Field(int i, string title)
        {
            int y = 141 + i * 76;
            Caption("0" + (i + 1) + "    " + title, 32, y, 590, 24, 10, ivory);
            TextBox t = fields[i] = new TextBox { Left = 32, Top = y + 27, Width = 490, Font = new Font("Segoe UI", 11), BorderStyle = BorderStyle.FixedSingle, ForeColor = Color.White, BackColor = Color.FromArgb(46, 52, 62), AllowDrop = true };
            Controls.Add(t);
            t.DragEnter += delegate(object s, DragEventArgs e) { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            // When several files are dropped, only the first path is kept.
            t.DragDrop += delegate(object s, DragEventArgs e) { t.Text = ((string[])e.Data.GetData(DataFormats.FileDrop))[0]; };
            ButtonAt("Browse", 532, y + 25, 88, 31, Color.FromArgb(70, 78, 94)).Click += delegate
            {
                if (i == 2)
                {
                    using (FolderBrowserDialog d = new FolderBrowserDialog { Description = "Choose an output folder for the Saturn disc." })
                        if (d.ShowDialog() == DialogResult.OK) t.Text = d.SelectedPath;
                }
                else
                {
                    using (OpenFileDialog d = new OpenFileDialog { Title = i == 0 ? "Select the arcade ROM ZIP" : "Select the Neo Geo CD disc image", Filter = i == 0 ? "Arcade ROM archive|*.zip" : "Neo Geo CD disc image|*.cue;*.bin" })
                        if (d.ShowDialog() == DialogResult.OK) t.Text = d.FileName;
                }
            };
        }

        public Wizard()
        {
            Text = "DRATATO  /  Samurai Shodown II - Saturn Disc Builder"; Font = new Font("Segoe UI", 10); BackColor = Color.FromArgb(20, 26, 35);
            ClientSize = new Size(652, 510); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            Caption("DRATATO     /     SEGA SATURN                                      352 × 224     •     4 MB", 32, 22, 602, 26, 10, gold);
            Caption("Samurai Shodown II   /   Disc Builder", 27, 52, 585, 48, 22, ivory);
            Caption("Build the Saturn edition from your arcade ROM and Neo Geo CD disc image.", 32, 104, 594, 26, 10, Color.Silver);
            Field(0, "Arcade ROM     /     samsho2.zip");
            Field(1, "Neo Geo CD     /     CUE or full-disc BIN");
            Field(2, "Output folder     /     A new samsho2 subfolder will be created.");
            bar = new ProgressBar { Left = 32, Top = 374, Width = 588, Height = 8 };
            Controls.Add(bar);
            info = Caption("Drag and drop files or click Browse. Allow at least 750 MB of free space.", 32, 395, 600, 30, 10, gold);
            ButtonAt("Build Saturn Disc", 32, 435, 588, 48, Color.FromArgb(165, 48, 42)).Click += Start;
            // Blocks closing while a build runs, since the worker thread would otherwise call
            // Invoke on a disposed form.
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (working) e.Cancel = true; };
        }

        private async void Start(object sender, EventArgs e)
        {
            // Strips spaces and surrounding double quotes so quoted pasted paths work.
            string[] values = fields.Select(x => x.Text.Trim().Trim('"')).ToArray();
            if (values.Any(string.IsNullOrEmpty)) { info.Text = "Select both input files and an output folder."; return; }
            working = true; bar.Value = 0;
            foreach (Control c in Controls) if (c is Button || c is TextBox) c.Enabled = false;
            try
            {
                await Task.Run(delegate
                {
                    // Build runs on a pool thread, so progress goes through Invoke. Invoke is
                    // synchronous, so the worker waits for each update to be shown.
                    FirstBuild job = new FirstBuild { report = delegate(int n, string text) { Invoke((Action)delegate { bar.Value = n; info.Text = text; }); } };
                    job.Build(values[0], values[1], values[2]);
                });
                MessageBox.Show(this, "Created: " + Path.Combine(values[2], "samsho2") + "\r\nOpen samsho2_ss.cue or copy the entire samsho2 folder to SAROO\\ISO.", "Build complete");
            }
            catch (Exception ex)
            {
                info.Text = "Build failed. Check your files and try again.";
                MessageBox.Show(this, ex.Message, "Build failed");
            }
            finally
            {
                working = false;
                // Re-enables every control, not only the buttons and text boxes disabled above.
                foreach (Control c in Controls) c.Enabled = true;
            }
        }
    }
}
