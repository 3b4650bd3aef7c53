/*
 * Builds a byte-mode QR symbol from text and exposes it as a square grid of dark and light modules
 * surrounded by a quiet zone. Encode picks the smallest version whose capacity fits the UTF-8
 * bytes plus header, builds the data bit stream and passes it to the private constructor. The
 * constructor draws the fixed patterns and marks them in mFunc, then lays the interleaved data and
 * error-correction bytes along the zigzag DataScan path. It then chooses or applies a mask scored
 * by GetMaskPenalty, writes the format bits and copies the grid into a padded array. The static
 * constructor parses the version and format tables from sInit once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dradetor.Internal;

namespace Dradetor;

public class QRCode {
    /// <summary>
    /// The static constructor casts the numbers 0 to 3 back to these names when it builds lookup
    /// keys such as "5Q".
    /// </summary>
    public enum ECC { L = 0, M = 1, Q = 2, H = 3 }

    /// <summary>
    /// Indexed [x, y], column first. After construction it includes mPadding light modules on every
    /// side.
    /// </summary>
    public readonly bool[,] Data;
    readonly ECC ECLevel;
    readonly int Mask;
    readonly string Text;
    readonly int Version;
    readonly QRMetric mMetric;
    /// <summary>
    /// True for modules that belong to fixed patterns, the format area or the version areas.
    /// DataScan skips them and ApplyMask never flips them.
    /// </summary>
    readonly bool[,] mFunc;
    readonly int mSize;
    readonly int mPadding;
    /// <summary>
    /// GetRuns reuses this builder for every line instead of allocating a new one.
    /// </summary>
    readonly StringBuilder mSB = new StringBuilder();

    /// <summary>
    /// Keys join the version number and the level name, for example "10H". mFormatInfo keys join
    /// the level and the mask, for example "Q3".
    /// </summary>
    static readonly Dictionary<string, QRMetric> mMetrics;
    static readonly Dictionary<string, int> mFormatInfo;

    // Per version: "version,alignment centres,version bits", then one line per ECC level:
    // "level,ECC bytes per block,blocks x data bytes,total data bytes".
    // After the 40 versions: the format bits for each ECC level and mask.
    const string sInit = "1,0,0\n L,7,1x19,19\n M,10,1x16,16\n Q,13,1x13,13\n H,17,1x9,9\n2,6:18,0\n L,10,1x34,34\n M,16,1x28,28\n Q,22,1x22,22\n H,28,1x16,16\n3,6:22,0\n L,15,1x55,55\n M,26,1x44,44\n Q,18,2x17,34\n H,22,2x13,26\n4,6:26,0\n L,20,1x80,80\n M,18,2x32,64\n Q,26,2x24,48\n H,16,4x9,36\n5,6:30,0\n L,26,1x108,108\n M,24,2x43,86\n Q,18,2x15:2x16,62\n H,22,2x11:2x12,46\n6,6:34,0\n L,18,2x68,136\n M,16,4x27,108\n Q,24,4x19,76\n H,28,4x15,60\n7,6:22:38,31892\n L,20,2x78,156\n M,18,4x31,124\n Q,18,2x14:4x15,88\n H,26,4x13:1x14,66\n8,6:24:42,34236\n L,24,2x97,194\n M,22,2x38:2x39,154\n Q,22,4x18:2x19,110\n H,26,4x14:2x15,86\n9,6:26:46,39577\n L,30,2x116,232\n M,22,3x36:2x37,182\n Q,20,4x16:4x17,132\n H,24,4x12:4x13,100\n10,6:28:50,42195\n L,18,2x68:2x69,274\n M,26,4x43:1x44,216\n Q,24,6x19:2x20,154\n H,28,6x15:2x16,122\n11,6:30:54,48118\n L,20,4x81,324\n M,30,1x50:4x51,254\n Q,28,4x22:4x23,180\n H,24,3x12:8x13,140\n12,6:32:58,51042\n L,24,2x92:2x93,370\n M,22,6x36:2x37,290\n Q,26,4x20:6x21,206\n H,28,7x14:4x15,158\n13,6:34:62,55367\n L,26,4x107,428\n M,22,8x37:1x38,334\n Q,24,8x20:4x21,244\n H,22,12x11:4x12,180\n14,6:26:46:66,58893\n L,30,3x115:1x116,461\n M,24,4x40:5x41,365\n Q,20,11x16:5x17,261\n H,24,11x12:5x13,197\n15,6:26:48:70,63784\n L,22,5x87:1x88,523\n M,24,5x41:5x42,415\n Q,30,5x24:7x25,295\n H,24,11x12:7x13,223\n16,6:26:50:74,68472\n L,24,5x98:1x99,589\n M,28,7x45:3x46,453\n Q,24,15x19:2x20,325\n H,30,3x15:13x16,253\n17,6:30:54:78,70749\n L,28,1x107:5x108,647\n M,28,10x46:1x47,507\n Q,28,1x22:15x23,367\n H,28,2x14:17x15,283\n18,6:30:56:82,76311\n L,30,5x120:1x121,721\n M,26,9x43:4x44,563\n Q,28,17x22:1x23,397\n H,28,2x14:19x15,313\n19,6:30:58:86,79154\n L,28,3x113:4x114,795\n M,26,3x44:11x45,627\n Q,26,17x21:4x22,445\n H,26,9x13:16x14,341\n20,6:34:62:90,84390\n L,28,3x107:5x108,861\n M,26,3x41:13x42,669\n Q,30,15x24:5x25,485\n H,28,15x15:10x16,385\n21,6:28:50:72:94,87683\n L,28,4x116:4x117,932\n M,26,17x42,714\n Q,28,17x22:6x23,512\n H,30,19x16:6x17,406\n22,6:26:50:74:98,92361\n L,28,2x111:7x112,1006\n M,28,17x46,782\n Q,30,7x24:16x25,568\n H,24,34x13,442\n23,6:30:54:78:102,96236\n L,30,4x121:5x122,1094\n M,28,4x47:14x48,860\n Q,30,11x24:14x25,614\n H,30,16x15:14x16,464\n24,6:28:54:80:106,102084\n L,30,6x117:4x118,1174\n M,28,6x45:14x46,914\n Q,30,11x24:16x25,664\n H,30,30x16:2x17,514\n25,6:32:58:84:110,102881\n L,26,8x106:4x107,1276\n M,28,8x47:13x48,1000\n Q,30,7x24:22x25,718\n H,30,22x15:13x16,538\n26,6:30:58:86:114,110507\n L,28,10x114:2x115,1370\n M,28,19x46:4x47,1062\n Q,28,28x22:6x23,754\n H,30,33x16:4x17,596\n27,6:34:62:90:118,110734\n L,30,8x122:4x123,1468\n M,28,22x45:3x46,1128\n Q,30,8x23:26x24,808\n H,30,12x15:28x16,628\n28,6:26:50:74:98:122,117786\n L,30,3x117:10x118,1531\n M,28,3x45:23x46,1193\n Q,30,4x24:31x25,871\n H,30,11x15:31x16,661\n29,6:30:54:78:102:126,119615\n L,30,7x116:7x117,1631\n M,28,21x45:7x46,1267\n Q,30,1x23:37x24,911\n H,30,19x15:26x16,701\n30,6:26:52:78:104:130,126325\n L,30,5x115:10x116,1735\n M,28,19x47:10x48,1373\n Q,30,15x24:25x25,985\n H,30,23x15:25x16,745\n31,6:30:56:82:108:134,127568\n L,30,13x115:3x116,1843\n M,28,2x46:29x47,1455\n Q,30,42x24:1x25,1033\n H,30,23x15:28x16,793\n32,6:34:60:86:112:138,133589\n L,30,17x115,1955\n M,28,10x46:23x47,1541\n Q,30,10x24:35x25,1115\n H,30,19x15:35x16,845\n33,6:30:58:86:114:142,136944\n L,30,17x115:1x116,2071\n M,28,14x46:21x47,1631\n Q,30,29x24:19x25,1171\n H,30,11x15:46x16,901\n34,6:34:62:90:118:146,141498\n L,30,13x115:6x116,2191\n M,28,14x46:23x47,1725\n Q,30,44x24:7x25,1231\n H,30,59x16:1x17,961\n35,6:30:54:78:102:126:150,145311\n L,30,12x121:7x122,2306\n M,28,12x47:26x48,1812\n Q,30,39x24:14x25,1286\n H,30,22x15:41x16,986\n36,6:24:50:76:102:128:154,150283\n L,30,6x121:14x122,2434\n M,28,6x47:34x48,1914\n Q,30,46x24:10x25,1354\n H,30,2x15:64x16,1054\n37,6:28:54:80:106:132:158,152622\n L,30,17x122:4x123,2566\n M,28,29x46:14x47,1992\n Q,30,49x24:10x25,1426\n H,30,24x15:46x16,1096\n38,6:32:58:84:110:136:162,158308\n L,30,4x122:18x123,2702\n M,28,13x46:32x47,2102\n Q,30,48x24:14x25,1502\n H,30,42x15:32x16,1142\n39,6:26:54:82:110:138:166,161089\n L,30,20x117:4x118,2812\n M,28,40x47:7x48,2216\n Q,30,43x24:22x25,1582\n H,30,10x15:67x16,1222\n40,6:30:58:86:114:142:170,167017\n L,30,19x118:6x119,2956\n M,28,18x47:31x48,2334\n Q,30,34x24:34x25,1666\n H,30,20x15:61x16,1276\nL0,30660\n L1,29427\n L2,32170\n L3,30877\n L4,26159\n L5,25368\n L6,27713\n L7,26998\nM0,21522\n M1,20773\n M2,24188\n M3,23371\n M4,17913\n M5,16590\n M6,20375\n M7,19104\nQ0,13663\n Q1,12392\n Q2,16177\n Q3,14854\n Q4,9396\n Q5,8579\n Q6,11994\n Q7,11245\nH0,5769\n H1,5054\n H2,7399\n H3,6608\n H4,1890\n H5,597\n H6,3340\n H7,2107\n";

    /// <summary>
    /// A version of 0 or less asks for automatic choice, and a mask of -1 asks for the
    /// lowest-penalty mask. Padding is the quiet-zone width in modules.
    /// </summary>
    public static QRCode Encode(string text, ECC ecc = ECC.M, int version = -1, int mask = -1, int padding = 4) {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        if (version <= 0) {
            for (version = 1; version <= 40; version++) {
                // The header is 4 mode bits plus an 8-bit length below version 10 (16 bits from 10
                // up). With the 4-bit terminator this makes 2 or 3 whole bytes. Example: "HELLO"
                // is 5 bytes and needs 7, which fits version 1 at level M with a capacity of 16.
                int headerBytes = version <= 9 ? 2 : 3;
                if (bytes.Length + headerBytes <= mMetrics[$"{version}{ecc}"].Capacity)
                    break;
                }
            }
        // If no version fits, the loop ends at 41. That value is clamped to 40 and then rejected
        // by the length check below.
        version = version.Clamp(1, 40);
        mask = mask.Clamp(-1, 7);
        padding = padding.Clamp(0, 8);
        var bits = new QRBitBuffer();
        QRMetric metric = mMetrics[$"{version}{ecc}"];
        if (bytes.Length + (version <= 9 ? 2 : 3) > metric.Capacity)
            throw new ArgumentException("Text too long");
        // Writes mode indicator 4 in four bits, then the byte count.
        bits.Add(4, 4).Add(bytes.Length, version <= 9 ? 8 : 16);
        foreach (byte value in bytes)
            bits.Add(value, 8);
        bits.Add(0, 4);
        // Zero bits round the stream up to a byte boundary before it is sized to the full
        // capacity.
        while (bits.Length % 8 != 0)
            bits.Add(0, 1);
        // Sizing to exactly Capacity bytes lets AddECCAndInterleave cut it into blocks whose sizes
        // sum to Capacity.
        bits.Length = metric.Capacity * 8;
        return new QRCode(version, ecc, bits.ToBytes(), mask, padding, text);
        }

    /// <summary>
    /// Returns a header line, then the text with CRLF folded to LF (its own line breaks split
    /// further), then a blank line. One '#'/'.' row follows per module row, leaving out the quiet
    /// zone, and the trailing newline leaves a final empty element.
    /// </summary>
    public string[] Dump() {
        var sb = new StringBuilder();
        sb.Append($"Version:{Version}  ECC:{ECLevel}  Mask:{Mask}\n");
        sb.Append($"Text:{Text.Replace("\r\n", "\n")}\n\n");
        for (int y = 0; y < mSize; y++) {
            for (int x = 0; x < mSize; x++)
                sb.Append(Data[x + mPadding, y + mPadding] ? '#' : '.');
            sb.Append('\n');
            }
        return sb.ToString().Split('\n');
        }

    QRCode(int ver, ECC ecc, byte[] data, int mask, int padding, string text) {
        ECLevel = ecc;
        Version = ver;
        mMetric = mMetrics[$"{ver}{ecc}"];
        // The size is 4 modules per version plus 17, so version 1 is 21 across and version 40 is
        // 177.
        mSize = ver * 4 + 17;
        mPadding = padding;
        Data = new bool[mSize, mSize];
        mFunc = new bool[mSize, mSize];
        Text = text;
        // This must run first because DataScan and ApplyMask read mFunc. It also reserves the
        // format area with mask-0 bits so data never lands there.
        DrawFunctionPatterns();

        // slots counts the free modules. The codeword stream is topped up with zero bits to match,
        // because Draw throws when the counts differ.
        int slots = DataScan().Count();
        var bits = new QRBitBuffer(AddECCAndInterleave(data));
        while (bits.Length < slots)
            bits.Add(0, 1);
        Draw(DataScan(), bits, false);

        // ApplyMask inverts modules, so applying the same candidate twice restores the unmasked
        // grid before the next one is tried. Format bits are drawn first so they count toward the
        // penalty. Ties keep the lower mask, since only a strictly smaller penalty replaces best.
        if (mask == -1) {
            int best = int.MaxValue;
            for (int candidate = 0; candidate < 8; candidate++) {
                ApplyMask(candidate);
                DrawFormatBits(candidate);
                int penalty = GetMaskPenalty();
                if (penalty < best) {
                    best = penalty;
                    mask = candidate;
                    }
                ApplyMask(candidate);
                }
            }
        // Mask is recorded for Dump and applied for real. Its format bits then overwrite those
        // drawn during the search.
        ApplyMask(Mask = mask);
        DrawFormatBits(mask);

        // Padding comes last because every earlier step indexes Data without the quiet-zone
        // offset. The extra modules of the new array stay false, meaning light.
        var padded = new bool[mSize + 2 * padding, mSize + 2 * padding];
        for (int x = 0; x < mSize; x++)
            for (int y = 0; y < mSize; y++)
                padded[x + padding, y + padding] = Data[x, y];
        Data = padded;
        }

    static QRCode() {
        mMetrics = new Dictionary<string, QRMetric>();
        mFormatInfo = new Dictionary<string, int>();
        string[] lines = sInit.Split('\n');
        for (int ver = 1; ver <= 40; ver++) {
            // Each version takes five lines (its header and one line per level), so version v
            // starts at line (v-1)*5.
            string[] fields = lines[(ver - 1) * 5].Split(',').Select(s => s.Trim()).ToArray();
            int[] alignment = fields[1].Split(':').Select(s => s.ToInt(0)).ToArray();
            // Version 1 lists a single 0 that would otherwise be read as an alignment centre.
            // Replacing it with an empty list means no alignment pattern is drawn.
            if (ver == 1)
                alignment = Array.Empty<int>();
            int versionID = fields[2].ToInt(0);
            for (int level = 0; level < 4; level++) {
                fields = lines[(ver - 1) * 5 + level + 1].Split(',').Select(s => s.Trim()).ToArray();
                var metric = new QRMetric {
                    Name = $"{ver}{(ECC)level}",
                    EBlockSize = fields[1].ToInt(0),
                    Capacity = fields[3].ToInt(0),
                    Alignment = alignment,
                    VersionID = versionID
                    };
                var blocks = new List<int>();
                // A group such as "2x15:2x16" expands to block sizes 15, 15, 16, 16. Shorter
                // groups come first, and AddECCAndInterleave relies on this when it takes the last
                // size as the longest.
                foreach (string group in fields[2].Split(':')) {
                    string[] parts = group.Split('x');
                    int count = parts[0].ToInt(0);
                    int size = parts[1].ToInt(0);
                    for (int i = 0; i < count; i++)
                        blocks.Add(size);
                    }
                metric.DBlockSize = blocks.ToArray();
                // The expanded block sizes must add up to the stated data capacity, or the type
                // fails to initialise.
                if (metric.Capacity != metric.DBlockSize.Sum())
                    throw new InvalidOperationException("Inconsistent QR metric " + metric.Name);
                mMetrics[metric.Name] = metric;
                }
            }
        for (int level = 0; level < 4; level++)
            for (int mask = 0; mask < 8; mask++)
                mFormatInfo[$"{(ECC)level}{mask}"] = lines[200 + level * 8 + mask].Split(',')[1].ToInt(0);
        }

    byte[] AddECCAndInterleave(byte[] data) {
        var rs = ReedSolomonPoly.Get(mMetric.EBlockSize);
        var dataBlocks = new List<byte[]>();
        var eccBlocks = new List<byte[]>();
        // Data is cut into consecutive blocks in DBlockSize order, and each block gets EBlockSize
        // error-correction bytes from the shared polynomial.
        foreach (int size in mMetric.DBlockSize) {
            byte[] block = data.Take(size).ToArray();
            data = data.Skip(size).ToArray();
            byte[] ecc = rs.GetECCBytes(block);
            dataBlocks.Add(block);
            eccBlocks.Add(ecc);
            }
        var result = new List<byte>();
        // Interleaving takes byte i from each block in turn, and shorter blocks drop out after
        // their last index. For version 5 Q (blocks 15, 15, 16, 16), the first 60 bytes cycle
        // through all four blocks and the last two come from the 16-byte blocks only.
        for (int i = 0, longest = mMetric.DBlockSize.Last(); i < longest; i++) {
            foreach (byte[] block in dataBlocks)
                if (i < block.Length)
                    result.Add(block[i]);
            }
        // All ECC blocks have the same length, so they interleave without gaps after the data.
        for (int i = 0; i < mMetric.EBlockSize; i++) {
            foreach (byte[] ecc in eccBlocks)
                result.Add(ecc[i]);
            }
        return result.ToArray();
        }

    void ApplyMask(int mask) {
        // Each formula selects the modules to invert for its mask number. Any value outside 1 to 7
        // falls to the default formula, which is mask 0.
        Func<int, int, bool> flip = mask switch {
            1 => (x, y) => y % 2 == 0,
            2 => (x, y) => x % 3 == 0,
            3 => (x, y) => (x + y) % 3 == 0,
            4 => (x, y) => (x / 3 + y / 2) % 2 == 0,
            5 => (x, y) => x * y % 2 + x * y % 3 == 0,
            6 => (x, y) => (x * y % 2 + x * y % 3) % 2 == 0,
            7 => (x, y) => ((x + y) % 2 + x * y % 3) % 2 == 0,
            _ => (x, y) => (x + y) % 2 == 0
            };
        for (int x = 0; x < mSize; x++)
            for (int y = 0; y < mSize; y++)
                if (!mFunc[x, y] && flip(x, y))
                    Data[x, y] = !Data[x, y];
        }

    /// <summary>
    /// Writes bits in scan order. Positions off the grid still consume a bit but write nothing,
    /// which lets a finder square start one module outside the edge. With isFunc set, the written
    /// modules are also reserved in mFunc, and every bit must be consumed or it throws.
    /// </summary>
    void Draw(IEnumerable<Position> positions, QRBitBuffer bits, bool isFunc) {
        int index = 0;
        foreach (Position pos in positions.ToArray()) {
            bool bit = bits.GetBit(index++);
            if (pos.X >= 0 && pos.X < mSize && pos.Y >= 0 && pos.Y < mSize) {
                if (isFunc)
                    mFunc[pos.X, pos.Y] = true;
                Data[pos.X, pos.Y] = bit;
                }
            }
        if (index != bits.Length)
            throw new InvalidOperationException("Bit count does not match the module count");
        }

    int GetMaskPenalty() {
        int penalty = 0;
        // Pass 0 scans rows and pass 1 scans columns, using the run strings from GetRuns.
        for (int pass = 0; pass < 2; pass++) {
            for (int line = 0; line < mSize; line++) {
                string runs = GetRuns(line, pass == 0);
                foreach (char ch in runs) {
                    char upper = char.ToUpper(ch);
                    // A letter from E on is a run of five or more modules. It costs 3 for five and
                    // one more for each extra module, so 'G' (seven) adds 5.
                    if (upper >= 'E' && upper <= 'Z')
                        penalty += upper - 'B';
                    }
                // These patterns are runs of 1:1:3:1:1 and 2:2:6:2:2 starting dark. A match adds
                // 40 when a neighbouring run is a light run of four or more, because only
                // lowercase letters from 'd' on compare as >= 'd'.
                foreach (string pattern in new[] { "AaCaA", "BbFbB" }) {
                    int pos = 0;
                    while ((pos = runs.IndexOf(pattern, pos, StringComparison.Ordinal)) != -1) {
                        if (pos > 1 && runs[pos - 1] >= 'd')
                            penalty += 40;
                        else if (pos < runs.Length - 5 && runs[pos + 5] >= 'd')
                            penalty += 40;
                        // Moving past the match start keeps the same occurrence from being counted
                        // twice, while a later overlapping one can still be found.
                        pos += 3;
                        }
                    }
                }
            }

        // Each 2x2 square of one colour adds 3. Overlapping squares each count, so a solid 3x3
        // area adds 12.
        for (int x = 1; x < mSize; x++) {
            for (int y = 1; y < mSize; y++) {
                bool dark = Data[x, y];
                if (dark == Data[x - 1, y] && dark == Data[x, y - 1] && dark == Data[x - 1, y - 1])
                    penalty += 3;
                }
            }

        int total = mSize * mSize;
        int darkCount = 0;
        for (int x = 0; x < mSize; x++)
            for (int y = 0; y < mSize; y++)
                if (Data[x, y])
                    darkCount++;
        // The dark share is floored to a multiple of 5 percent and compared with the next
        // multiple. The one nearer to 50 costs 10 per 5-percent step of distance. Example: 38 %
        // gives 35 and 40, distances 3 and 2, so 20 is added. Anything from 45 % to just under 55
        // % adds nothing.
        int lower = 100 * darkCount / total / 5 * 5;
        int upper5 = lower + 5;
        lower = Math.Abs(lower - 50) / 5;
        upper5 = Math.Abs(upper5 - 50) / 5;
        penalty += 10 * Math.Min(lower, upper5);
        return penalty;
        }

    /// <summary>
    /// Encodes a row or column as one letter per run, uppercase for dark and lowercase for light.
    /// 'A' or 'a' means one module, and each further module advances the letter, so dark, dark,
    /// light, dark gives "BaA".
    /// </summary>
    string GetRuns(int line, bool horizontal) {
        mSB.Clear();
        bool previous = false;
        char run = 'A';
        for (int i = 0; i < mSize; i++) {
            bool dark = horizontal ? Data[i, line] : Data[line, i];
            // A colour change closes the previous run, except at the first module, where no run
            // exists yet.
            if (i == 0 || dark != previous) {
                if (i > 0)
                    mSB.Append(run);
                run = dark ? 'A' : 'a';
                }
            else
                run++;
            previous = dark;
            }
        // Closes the final run, which no colour change ends.
        mSB.Append(run);
        return mSB.ToString();
        }

    void DrawFunctionPatterns() {
        // Row 6 and column 6 alternate, starting dark at index 0. The finders drawn next overwrite
        // both ends.
        for (int i = 0; i < mSize; i++) {
            Data[i, 6] = Data[6, i] = i % 2 == 0;
            mFunc[i, 6] = mFunc[6, i] = true;
            }
        // A single module fixed dark in column 8, eight rows up from the bottom.
        Data[8, mSize - 8] = mFunc[8, mSize - 8] = true;

        // Each finder is a 9x9 square whose corner lies one module outside the grid. Draw clips it
        // to the 8x8 area touching that grid corner.
        var finder = new QRBitBuffer(new[] { 0, 254, 130, 186, 186, 186, 130, 254, 0 }, 9);
        Draw(SquareScan(-1, -1, 9), finder, true);
        Draw(SquareScan(mSize - 8, -1, 9), finder, true);
        Draw(SquareScan(-1, mSize - 8, 9), finder, true);

        // Alignment squares are centred on every pair of listed centres except the three pairs
        // that coincide with finders. For example, version 7 centres 6, 22, 38 form nine pairs,
        // which gives six squares.
        int[] align = mMetric.Alignment;
        var alignPattern = new QRBitBuffer(new[] { 31, 17, 21, 17, 31 }, 5);
        int last = align.Length - 1;
        for (int i = 0; i < align.Length; i++) {
            for (int j = 0; j < align.Length; j++) {
                bool finderCorner = (i == 0 && j == 0) || (i == 0 && j == last) || (i == last && j == 0);
                if (!finderCorner)
                    Draw(SquareScan(align[i] - 2, align[j] - 2, 5), alignPattern, true);
                }
            }

        // Here the mask-0 format bits only reserve the format modules in mFunc. The chosen mask's
        // bits replace them later.
        DrawFormatBits(0);
        int versionID = mMetric.VersionID;
        // Only versions with a non-zero table value get the two 18-bit version blocks, which in
        // sInit means version 7 and up.
        if (versionID > 0) {
            var versionBits = new QRBitBuffer(new[] { versionID }, 18);
            Draw(VersionScan(0), versionBits, true);
            Draw(VersionScan(1), versionBits, true);
            }
        }

    /// <summary>
    /// Looks up the 15-bit word for this level and mask and writes the same bits into both copies
    /// traced by FormatScan.
    /// </summary>
    void DrawFormatBits(int mask) {
        int format = mFormatInfo[$"{ECLevel}{mask}"];
        var bits = new QRBitBuffer(new[] { format }, 15);
        Draw(FormatScan(0), bits, true);
        Draw(FormatScan(1), bits, true);
        }

    /// <summary>
    /// Yields free modules in placement order: two-column bands from the right edge leftward,
    /// alternating up and down, right column before left. Because mSize is odd, bands start on odd
    /// columns. Shifting the band at 5 to columns 5 and 4 skips timing column 6 entirely.
    /// </summary>
    IEnumerable<Position> DataScan() {
        bool upward = true;
        for (int xBand = mSize - 2; xBand >= 0; xBand -= 2) {
            if (xBand == 5)
                xBand = 4;
            for (int j = 0; j < mSize; j++) {
                int y = upward ? mSize - 1 - j : j;
                for (int x = xBand + 1; x >= xBand; x--)
                    if (!mFunc[x, y])
                        yield return new Position(x, y);
                }
            upward = !upward;
            }
        }

    /// <summary>
    /// Pass 0 traces 15 modules around the top-left finder, along row 8 and then up column 8,
    /// skipping index 6. Pass 1 places the same 15 bits as 7 modules up column 8 from the bottom,
    /// then 8 along row 8 to the right edge.
    /// </summary>
    IEnumerable<Position> FormatScan(int pass) {
        if (pass == 0) {
            for (int i = 0; i <= 8; i++)
                if (i != 6)
                    yield return new Position(i, 8);
            for (int i = 7; i >= 0; i--)
                if (i != 6)
                    yield return new Position(8, i);
            }
        else {
            for (int i = 0; i < 7; i++)
                yield return new Position(8, mSize - 1 - i);
            for (int i = 0; i < 8; i++)
                yield return new Position(mSize - 8 + i, 8);
            }
        }

    /// <summary>
    /// Yields an n x n square whose corner is (x, y), row by row and left to right within each row.
    /// </summary>
    static IEnumerable<Position> SquareScan(int x, int y, int n) {
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
                yield return new Position(x + i, y + j);
        }

    /// <summary>
    /// Yields 18 positions as a 6x3 block near the bottom-left (pass 0) or its transpose near the
    /// top-right (pass 1), so both copies take the bits in the same order.
    /// </summary>
    IEnumerable<Position> VersionScan(int pass) {
        for (int i = 0; i < 6; i++) {
            for (int j = 0; j < 3; j++) {
                if (pass == 0)
                    yield return new Position(5 - i, mSize - 9 - j);
                else
                    yield return new Position(mSize - 9 - j, 5 - i);
                }
            }
        }

    readonly struct Position {
        public readonly int X;
        public readonly int Y;
        public Position(int x, int y) {
            X = x;
            Y = y;
            }
        }

    /// <summary>
    /// One version and level entry from sInit. EBlockSize is the ECC bytes per block, DBlockSize
    /// the data size of each block in order, and Capacity their sum. Alignment holds the centres
    /// shared across levels, and VersionID is 0 below version 7.
    /// </summary>
    struct QRMetric {
        public string Name;
        public int VersionID;
        public int[] Alignment;
        public int EBlockSize;
        public int[] DBlockSize;
        public int Capacity;
        }
    }
