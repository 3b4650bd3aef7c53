/*
 * Rewrites a Shift_JIS label program file. The constructor loads a copy of the input into
 * CODELIST, and Add_Valdano_Label then transforms it and writes the output. Five kinds of metadata
 * line are first moved out of CODELIST into lookup dictionaries. Label, part-sub, continuation and
 * conversion lines are then rewritten using those lookups, and dot-matrix entries that resolve to
 * the same pdg file are represented by their smallest ID. Converted lines are counted, and the
 * count is put into a placeholder before the result is written.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;
using System.Linq;

// ラベル作成機能
namespace cftrumpflabel {
    class Label_encode {
        /// <summary>
        /// Stays empty when the input file does not exist, so every pass does nothing and an empty
        /// output file is written.
        /// </summary>
        public List<string> CODELIST = new List<string>();
        /// <summary>
        /// Receives the final lines in the main loop, while CODELIST is reassigned as metadata
        /// lines are filtered out.
        /// </summary>
        public List<string> CODE_OUT_LIST = new List<string>();
        public List<int> linenum = new List<int>();
        public bool EndProgram = true;
        private string _inputFilePath;
        private string _outputFilePath;
        /// <summary>
        /// Keyed by the part name number text, including its trailing '*'; each entry's FilePath is
        /// filled in only after all metadata lines are read.
        /// </summary>
        private Dictionary<string, DotmatrixIdData> _dotMatrixDic = new Dictionary<string, DotmatrixIdData>();
        /// <summary>
        /// partId to part name number, from Base64_2 lines.
        /// </summary>
        private Dictionary<int, string> _partNameNumberDic = new Dictionary<int, string>();
        /// <summary>
        /// Matching string (the text after *Base64~ in a label) to partId, from Base64_3 lines.
        /// </summary>
        private Dictionary<string, int> _partIdMatchingDic = new Dictionary<string, int>();
        /// <summary>
        /// partId to pdg file path, from Base64_4 lines.
        /// </summary>
        private Dictionary<int, string> _pdgFilePathDic = new Dictionary<int, string>();
        /// <summary>
        /// pdg file path to part type index, from PartTypeIndex lines.
        /// </summary>
        private Dictionary<string, int> _partTypeIndexDic = new Dictionary<string, int>();

        /// <summary>
        /// args must hold the input and output paths; the input is copied to cf_in2.tmp beside the
        /// executable, overwriting it, and read from that copy.
        /// </summary>
        public Label_encode(string[] args) {
            _inputFilePath = args[0];
            _outputFilePath = args[1];
            if (File.Exists(_inputFilePath)) {
                File.Copy(_inputFilePath, Application.StartupPath + "\\cf_in2.tmp", true);
                CODELIST = File.ReadAllLines(Application.StartupPath + "\\cf_in2.tmp", System.Text.Encoding.GetEncoding("shift_jis")).ToList();
            }
        }

        public void Add_Valdano_Label() {
            List<string> withoutDotMatrixIds = new List<string>();
            foreach (string item in CODELIST) {
                // Dictionary.Add throws if the same part name number appears twice, and int.Parse
                // throws if the ID digits are empty.
                var re = Regex.Match(item, "^.*? Data\\*Base64~(?<partNameNumber>.*\\*),(?<dotMatrixId>[0-9]*)$");
                if (re.Success) {
                    var data = new DotmatrixIdData();
                    data.Id = int.Parse(re.Groups["dotMatrixId"].Value);
                    _dotMatrixDic.Add(re.Groups["partNameNumber"].Value, data);
                    continue;
                }
                else {
                    withoutDotMatrixIds.Add(item);
                    continue;
                }
            }
            // Each pass keeps only the lines it did not consume, so later passes and the rewrite
            // steps never see metadata lines.
            CODELIST = withoutDotMatrixIds;

            // *Base64_2~で始まるデータを特定する
            var withoutPartNames = new List<string>();
            foreach (string item in CODELIST) {
                var re = Regex.Match(item, "^.*? LabelData\\*Base64_2~(?<partNameNumber>.*\\*),(?<partId>[0-9]*)$");
                if (re.Success) {                    
                    _partNameNumberDic.Add(int.Parse(re.Groups["partId"].Value), re.Groups["partNameNumber"].Value);
                }
                else {
                    withoutPartNames.Add(item);
                    continue;
                }
            }
            CODELIST = withoutPartNames;

            // *Base64_3~で始まるデータを特定する
            var withoutIdMatching = new List<string>();
            foreach (string item in CODELIST) {
                // The captured matching string has no *Base64~ prefix, which is why that prefix is
                // stripped from baseString before the lookup below.
                var re = Regex.Match(item, @"^.*? LabelData\*Base64_3~(?<stringForPartIdMatching>.*),(?<partId>[0-9]*)$");
                if (re.Success) {
                    _partIdMatchingDic.Add(re.Groups["stringForPartIdMatching"].Value, int.Parse(re.Groups["partId"].Value));
                }
                else {
                    withoutIdMatching.Add(item);
                    continue;
                }
            }
            CODELIST = withoutIdMatching;

            // *Base64_4~で始まるデータを特定する
            var withoutPdgPaths = new List<string>();
            foreach (string item in CODELIST) {
                // The greedy path group ends at the last comma before the trailing digits, so a
                // path may itself contain commas.
                var re = Regex.Match(item, @"^.*? LabelData\*Base64_4~,(?<pdgFilePath>.*),(?<partId>[0-9]*)$");
                if (re.Success) {
                    _pdgFilePathDic.Add(int.Parse(re.Groups["partId"].Value), re.Groups["pdgFilePath"].Value);
                }
                else {
                    withoutPdgPaths.Add(item);
                    continue;
                }
            }
            CODELIST = withoutPdgPaths;

            // PartTypeIndexデータを特定する
            var withoutPartTypeIndexes = new List<string>();
            foreach (string item in CODELIST) {
                var re = Regex.Match(item, @"^.*? Data\*PartTypeIndex~,(?<pdgFilePath>.*),(?<partTypeIndex>[0-9]*)$");
                if (re.Success) {
                    _partTypeIndexDic.Add(re.Groups["pdgFilePath"].Value, int.Parse(re.Groups["partTypeIndex"].Value));
                }
                else {
                    withoutPartTypeIndexes.Add(item);
                    continue;
                }
            }
            CODELIST = withoutPartTypeIndexes;

            // Base64_3のデータに（part nameに対するpdgファイルのpath）をセットする
            // 1. _dotMatrixDicから、*Base64_1データのkey（partNameNumber）をキーにして_partNameNumberDicのindex（partId）を獲得する
            // 2. 1:のindex（partId）をkeyにして、_partIDMatchingDicのvalue（pdgFilePath）を取得する
            foreach (var dmDicItem in _dotMatrixDic) {
                // First throws if no Base64_2 line names this part; the FilePath set here is what
                // later groups dot-matrix entries sharing a pdg file.
                var kv = _partNameNumberDic.First(pair => pair.Value == dmDicItem.Key);
                int pId = kv.Key;
                string pFilePath = _pdgFilePathDic[pId];
                dmDicItem.Value.FilePath = pFilePath;                
            }
            
            // *Base64~文字列を特定する
            foreach (var item in CODELIST
                .Select((line, index) => new { line, index })
                .ToArray()) {
                // Matches lines whose text after the first space starts with * '*Base64~; the
                // quoted text up to the next quote becomes baseString.
                var re = Regex.Match(item.line, @"(?<=^.*? )\* '(?<baseString>\*Base64~.*?)'.*$");
                if (re.Success) {
                    var baseString = re.Groups["baseString"].Value;                    
                    // Drops the head before the first space and the leading '* ', then removes
                    // baseString, leaving '' in field 0; only fields 2 and 4 are carried over.
                    var valdanoDotmatrixData = Regex.Replace(Regex.Match(item.line, @"(?<=^.*? ).*$").Value, @"^\* ","").Replace(baseString, "").Split(',');
                    string[] newString = new string[5];
                    // <1> TRUMPF固有ドットマトリックスID(旧ドットマトリックスID)
                    //     旧ドットマトリックスIDは以下の手順で計算する
                    //     (1) _partIDMatchingDicから文書中の*Base64~文字列を入力値にしてpartIDを取得する
                    //     (2) _pdgFilePathDicから1:のpartIDを入力値にしてpdgFilePathを取得する
                    //     (3) _partTypeIndexDicから2:のpdgFilePathを入力値にしてpartTypeIndexを取得する
                    int matchingIdValue = _partIdMatchingDic[Regex.Replace(baseString, @"\*Base64~","")];
                    // Each lookup in this chain throws KeyNotFoundException if its key is missing.
                    string pdgFilePath = _pdgFilePathDic[matchingIdValue];
                    int partTypeIndexValue = _partTypeIndexDic[pdgFilePath];
                    // Field 0 gets the part type index quoted and field 1 the same value unquoted.
                    newString[0] = "'" + partTypeIndexValue.ToString() + "'";
                    newString[1] = partTypeIndexValue.ToString();
                    newString[2] = valdanoDotmatrixData[2];
                    // <3> ドットマトリックスID
                    var partNameNumberValue = _partNameNumberDic[matchingIdValue];
                    DotmatrixIdData dotMatrixIdValue;
                    if (_dotMatrixDic.TryGetValue(partNameNumberValue, out dotMatrixIdValue)) {
                        // Takes the smallest ID among entries resolved to the same pdg file, e.g.
                        // IDs 5 and 2 sharing a path both yield 2; parts without an entry get -1.
                        int dmId = _dotMatrixDic.Where(pair => pair.Value.FilePath == dotMatrixIdValue.FilePath)
                            .Min(pair => pair.Value.Id);
                        newString[3] = dmId.ToString();
                    }
                    else {
                        newString[3] = "-1";
                    }
                    // <4> OriginalPartId
                    newString[4] = valdanoDotmatrixData[4];
                    
                    var head = Regex.Match(item.line, @"^.*?(?= )");
                    // head is a Match, so concatenation uses its matched text, the part before the
                    // first space.
                    CODELIST[item.index] = head + " * " + String.Join(",",newString);                    
                }
            }


        // *@@TC_LABEL_PartSub@@の文字列を特定する
            foreach (var item in CODELIST
                .Select((line, index) => new { line, index })
                .ToArray()) {
                // The N-and-digits line number sits right after the first space, e.g. X
                // N12*@@TC_LABEL_PartSub@@*,7.
                var re = Regex.Match(item.line, @"(?<=^.*? )(?<lineNumber>N[0-9]*)\*@@TC_LABEL_PartSub@@\*,(?<PartId>[0-9]*)$");
                if (re.Success) {
                    var partNameNumberValue = _partNameNumberDic[int.Parse(re.Groups["PartId"].Value)];
                    DotmatrixIdData dotMatrixIdValue;
                    if (_dotMatrixDic.TryGetValue(partNameNumberValue, out dotMatrixIdValue)) {
                        // Greedy up to the last space, which is the one before the N token, so the
                        // example becomes X N12TC_LABEL(7).
                        var head = Regex.Match(item.line, @"^.*(?= )");
                        CODELIST[item.index] = head + " " +
                            re.Groups["headerHexId"] + re.Groups["lineNumber"]
                            + "TC_LABEL(" + re.Groups["PartId"] + ")";                        
                    }
                    else {
                        // Parts without a dot-matrix entry get an empty line, which the whitespace
                        // filter below removes.
                        CODELIST[item.index] = "";
                    }
                }
            }
            // 空行の削除
            CODELIST = CODELIST.Where(item => !(string.IsNullOrWhiteSpace(item))).ToList();

            // Counts only converted lines that reach the output; the total replaces the count
            // placeholder at the end.
            int Base64_counter = 0;
            for (int i = 0; i < CODELIST.Count(); i++) {

                // *Base64CF*を削除
                // *Base64CF*と次の行の*Base64CF*を削除
                if (CODELIST[i].Contains(@"*Base64CF*")) {
                    // Removes the 10-character *Base64CF* marker taken to start at the line's
                    // first '*', appends the next line minus its first 9 characters, and deletes
                    // that line so the index stays aligned.
                    CODELIST[i] = CODELIST[i].Remove(CODELIST[i].IndexOf('*'),10);
                    CODELIST[i] = CODELIST[i] + CODELIST[i + 1].Remove(0,9);
                    CODELIST.RemoveAt(i + 1);
                }
                else {
                    // *Base64Conv*
                    List<string> fields;
                    string convString = "";
                    if (CODELIST[i].Contains(@"*Base64Conv*")) {
                        // index : 6 (Data, ValdanoDotmatrixId,0/1,1/0,StringBaseX_Y_*Base64~S*) *Base64Convを削除
                        fields = new List<string>(CODELIST[i].Split(','));
                        // ドットマトリックスIDが一致しないならばスキップ
                        string dotmatrixFilePath = _dotMatrixDic.Values.First(item => item.Id == int.Parse(fields[1])).FilePath;
                        // A line whose dot-matrix ID is not the smallest for its pdg file hits
                        // continue, so it is neither counted nor added to CODE_OUT_LIST.
                        if (_dotMatrixDic.Values.Where(item => item.FilePath == dotmatrixFilePath).Min(item => item.Id) != int.Parse(fields[1])) continue;
                        Base64_counter += 1;
                        List<string> strConv = new List<string>();
                        convString = "";
                        // Strips the 12-character *Base64Conv* prefix from field 6.
                        fields[6] = fields[6].Remove(0, 12);
                        // Text before the first I, J or K is dropped and each later piece is a
                        // decimal character code, e.g. I65J66 gives pieces '', 65, 66, the string
                        // AB, and the quoted Base64 'QUI='.
                        strConv = fields[6].Split(new string[] { "I", "J", "K" }, StringSplitOptions.None).ToList();
                        for (int j = 1; j < strConv.Count(); j++) {
                            convString += ((char)Convert.ToInt16(strConv[j])).ToString();
                        }
                        fields[6] = String.Format("'{0}'", Convert.ToBase64String(Encoding.UTF8.GetBytes(convString)));
                        if (int.Parse(fields[9]) == 3) {
                            // The width scales by the character count. For example, 2.5 with 4 pieces
                            // gives 2.5*(4-1) = 7.5.
                            fields[7] = String.Format("{0}", float.Parse(fields[7]) * (strConv.Count() - 1));
                        }
                        CODELIST[i] = String.Join(",", fields.ToArray());
                    }
                }
                // 集計結果をCODE_OUT_LISTへ格納
                CODE_OUT_LIST.Add(CODELIST[i]);
            }
            // *@@LABEL_DA_Count@@*に、Count変数の集計結果を入れる
            foreach (var item in CODE_OUT_LIST
                .Select((line, index) => new { line, index })
                .ToArray()) {
                // Runs after the loop because the count is final only then; every placeholder gets
                // the same total.
                CODE_OUT_LIST[item.index] = Regex.Replace(item.line, @"\*@@LABEL_DA_Count@@\*", Base64_counter.ToString());
            }
            // Written in Shift_JIS, the encoding used to read the input.
            File.WriteAllLines(_outputFilePath, CODE_OUT_LIST.ToArray(), System.Text.Encoding.GetEncoding("shift_jis"));
        }
    }
}
