/*
 * Downloads laser technology tables and the rule records they reference as JSON from an HTTP
 * service, sending a bearer token from TechnologyAdapter.AuthenticationCode with every request.
 * Table and rule responses are cached as text files when the cache folder exists, and a cached
 * file is read back instead of downloading on later calls. Download turns the tables matching a
 * machine type, power and optional filter into LaserDBPage objects with path conditions, point
 * conditions and page settings, then collects them into a LaserDBBook. Settings that repeat across
 * conditions are lifted into the page dictionary, and settings that repeat across pages into the
 * book dictionary, through GetGoodDefaults and Sheaf.Rebase. AnalyzeRules instead builds a text
 * report of how each table's secondary rules differ from its first rule.
 */
using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using static Flux.JSObject;

namespace Flux
{
    public static class ValdanoLTTService
    {
        /// <summary>
        /// GetLTT and GetLTTRule look up files here first, and SaveAsPredownloaded writes here only
        /// when the folder already exists, so caching is switched on simply by creating it.
        /// </summary>
        private const string CacheFolder = @"C:\mm\LTTs";

        /// <summary>
        /// Returns null as failure if can't connect to VALDANO LTT Service server for any reason (e.g. no access because not on localhost:8080).
        /// </summary>
        public static List<LstLTTParameter> DownloadLttParamsList()
        {
            // The service returns its rows under a top-level "value" array, which is read below.
            string _url = "http://localhost:8080/lttAndRules/v2/RawLttParameterDefinitions?%24count=false";

            HttpWebRequest _fwq = (HttpWebRequest)WebRequest.Create(_url);
            _fwq.ContentType = "application/json";
            _fwq.Method = "GET";
            // The token is read when the request is built, so it must be set before this method is
            // called.
            _fwq.Headers.Add("Authorization", "Bearer " + TechnologyAdapter.AuthenticationCode);

            try
            {
                // GetResponse throws for network errors and for non-success HTTP statuses; the
                // catch below turns every such failure into a null result.
                var _ws = _fwq.GetResponse();

                using (var stm2 = new StreamReader(_ws.GetResponseStream()))
                {
                    var _v1 = JSONReader.ReadString(stm2.ReadToEnd())["value"];
                    var _list = new List<LstLTTParameter>();

                    for (int i = 0, _ct = _v1.Count; i < _ct; i++)
                    {
                        var _obj = _v1[i];
                        // Only definitions whose column id is above 10 are kept: a row with id 10
                        // is dropped and one with id 11 is added.
                        if (_obj["lstColumnId"].N > 10)
                        {
                            // A unit that is not a JSON string becomes "", and the last argument
                            // is true only when the type text equals "Number" exactly.
                            _list.Add(new LstLTTParameter(_obj["rawLttPropertyName"].S, (short)_obj["lstColumnId"].N, _obj["unit"].Kind == EKind.String ? _obj["unit"].S : "", _obj["type"].S == "Number"));
                        }
                    }
                    // An empty list means the call succeeded but no row passed the column filter,
                    // which callers can tell apart from the null failure result.
                    return _list;
                }
            }
            catch (Exception _x1)
            {
                // Parse errors and missing keys inside the loop are caught here too, so the caller
                // gets null rather than a partial list.
                Console.WriteLine("ERROR DOWNLOADING LTT Parameter list");
                Console.WriteLine(_x1.Message);
            }

            return null;
        }



        /// <summary>
        /// Builds the JSON keys used below from underscore-separated names: underscores are
        /// dropped, the character after an underscore is upper-cased and every other character is
        /// lower-cased. For example "PA_FLAG_RUND_VOR_LOOP" becomes "paFlagRundVorLoop" and
        /// "LT2_FOIL_TYPE" becomes "lt2FoilType", while digits pass through unchanged.
        /// </summary>
        private static string SnakeToCamel(string s)
        {
            StringBuilder _sb = new StringBuilder();
            bool _up = false;
            foreach (char _c in s)
            {
                if (_c == '_')
                    _up = true;
                else
                {
                    if (_up)
                        _sb.Append(char.ToUpper(_c));
                    else
                        _sb.Append(char.ToLower(_c));
                    // Cleared after every kept character, so only the first character after a run
                    // of underscores is upper-cased; a trailing underscore leaves nothing behind.
                    _up = false;
                }
            }
            return _sb.ToString();
        }

        /// <summary>
        /// Builds a book named after mcId from every table id returned for macName and power, with
        /// lttFilter appended to the service query when it is not null; silent suppresses the
        /// per-page and skip messages but not the count or missing-parameter lines.
        /// </summary>
        public static LaserDBBook Download(int mcId, string macName, int power, string lttFilter, bool silent)
        {
            // Indexed by the rule value PA_ANFA_RECHEN_FORM minus one: value 1 gives a one-element
            // array holding the enum's default value, 2 gives NormalRadius then Normal, 3 and 4
            // give the listed three-type orders.
            var _approachTypesArray = new[]
            {
                new Sheaf.EAppType[1],
                new[] { Sheaf.EAppType.NormalRadius, Sheaf.EAppType.Normal },
                new[] { Sheaf.EAppType.Tangent, Sheaf.EAppType.NormalRadius, Sheaf.EAppType.Normal },
                new[] { Sheaf.EAppType.NormalRadius, Sheaf.EAppType.Normal, Sheaf.EAppType.Tangent }
            };

            // The machine is loaded once per call and is read later only for its fast-piercing
            // flag.
            var _macForCut = (CutMachine)AuCurl.Load($"X:/Data/Archive/Machines/{mcId}/machine.curl");

            // ToList forces the lazy GetLTTIds iterator, so its request is sent here and the count
            // can be printed.
            var _lttIdList = GetLTTIds(macName, power, lttFilter).ToList();
            Console.WriteLine(_lttIdList.Count.ToString() + " LTTs");

            var _db = new LaserDBBook(mcId.ToString(), new[] { 0, 1, 2, 3, 4, 5, 6, 7 }, new[] { 6, 7, 9, 10, 11, 13, 14, 15 }, Array.Empty<int>()); //- AppIds { 6,7, 9,10,11, 13,14,15 }
            // Holds the viewer names already turned into pages; a later table with the same name
            // is still downloaded but adds nothing.
            var _pageIds = new HashSet<string>();

            foreach (var _lttId in _lttIdList)
            {
                var _ltt = GetLTT(_lttId);
                // The rule reference key is built by dropping the first seven characters of the
                // ltRegelStandard text, prefixing "lt" and camel-casing; the value stored under
                // that key is the rule id that GetLTTRule fetches.
                var _rule = GetLTTRule(_ltt[SnakeToCamel("lt" + _ltt["ltRegelStandard"].S.Substring(7))].S);

                // True whenever the flag is anything other than 1; it only decides the RoundLoop
                // versus LoopRound order when a condition enables both corner detours.
                bool _isRound = _rule[SnakeToCamel("PA_FLAG_RUND_VOR_LOOP")].N != 1;

                // Split keeps the text before the first '-', or the whole string when there is no
                // dash.
                var _matName = _ltt["ltAllMaterial"].S.Split('-')[0];

                var _mat = Material.Find(_matName, true);
                // A skipped table is not added to _pageIds, so a later table with the same viewer
                // name can still create the page.
                if (_mat == null)
                {
                    if (!silent) Console.WriteLine("Skipping " + _lttId);
                    continue;
                }

                //- - - - - - - - - - - - - - - - - - - 
                var _gasType = EGasTypes.Undefined;
                // Codes 1, 2 and 4 map directly; code 3 depends on a second field, and any other
                // code leaves the gas type Undefined.
                switch (_ltt["ltSchGasart"].N)
                {
                    case 1:
                        _gasType = EGasTypes.O2;
                        break;
                    case 2:
                        _gasType = EGasTypes.N2;
                        break;
                    case 3:
                        _gasType = _ltt["lt2AllGasartAnschluss3"].N switch
                        {
                            1 => EGasTypes.Argon,
                            2 => EGasTypes.N2O2,
                            _ => EGasTypes.Undefined
                        };
                        break;
                    case 4:
                        _gasType = EGasTypes.Air;
                        break;
                }
                //- - - - - - - - - - - - - - - - - - -
                var _procType = ELaserProcessTypes.Standard;
                // The double is truncated to int before matching, and 0 or any unlisted code keeps
                // the Standard process type.
                switch ((int)_ltt["lt2ProcessingTechnology1"].D)
                {
                    case 1:
                        _procType = ELaserProcessTypes.OxygenCutting;
                        break;
                    case 2:
                        _procType = ELaserProcessTypes.HiLas;
                        break;
                    case 3:
                        _procType = ELaserProcessTypes.HighSpeed;
                        break;
                    case 4:
                        _procType = ELaserProcessTypes.CompressedAir;
                        break;
                    case 5:
                        _procType = ELaserProcessTypes.NitroLinePlasma;
                        break;
                    case 6:
                        _procType = ELaserProcessTypes.HighQuality;
                        break;
                    case 7:
                        _procType = ELaserProcessTypes.BrightLine;
                        break;
                    case 8:
                        _procType = ELaserProcessTypes.ThickLine;
                        break;
                    case 9:
                        _procType = ELaserProcessTypes.ArgonCutting;
                        break;
                    case 10:
                        _procType = ELaserProcessTypes.PrecisionCutting;
                        break;
                    case 11:
                        _procType = ELaserProcessTypes.Reliable3D;
                        break;
                }


                var _name = _ltt["lt2ViewerName"].S;

                if (!_pageIds.Contains(_name))
                {
                    // Pages are numbered from 1 in the order they are added, because this page
                    // joins _db.Pages only after all its conditions are built.
                    var _pg = new LaserDBPage(_db.Pages.Count + 1, _db, _mat, (float)_ltt["ltAllMatDicke"].D, _name)
                    {
                        FocalLength = _ltt["ltAllLinsenbrennw"].F,
                        Lense = _ltt["ltAllDuesentyp"].S,
                        GasType = _gasType,
                        ProcType = _procType,
                        ProcOptions = ((int)_ltt[SnakeToCamel("LT2_PROCESSING_TECHNOLOGY_2")].D) switch
                        {
                            2 => ELaserProcessOptions.FlyLine,
                            3 => ELaserProcessOptions.CoolLine,
                            4 => ELaserProcessOptions.BevelCut,
                            6 => ELaserProcessOptions.RedFlyLine,
                            _ => ELaserProcessOptions.None
                        }
                    };
                    // OR-ed on top of the option chosen above, so a page can carry, for example,
                    // both CoolLine and NanoJoints.
                    if (_ltt["lt2NanoJointBasePowerLarge"].D > 0)
                    {
                        _pg.ProcOptions |= ELaserProcessOptions.NanoJoints;
                    }
                    _pg.Film = _ltt[SnakeToCamel("LT2_FOIL_TYPE")].N switch
                    {
                        1 => Sheaf.EFilm.OneSide,
                        2 => Sheaf.EFilm.TwoSides,
                        _ => Sheaf.EFilm.None
                    };
                    _pg.SurfaceTreatment = _ltt[SnakeToCamel("LT2_SUITABLE_FOR_COATING")].N switch
                    {
                        1 => Sheaf.ETreatment.ElectroGalv,
                        2 => Sheaf.ETreatment.HotDipGalv,
                        3 => Sheaf.ETreatment.Galv,
                        4 => Sheaf.ETreatment.Primered,
                        _ => Sheaf.ETreatment.None
                    };

                    _pg.AccelerationLimit = _ltt[SnakeToCamel("LT_SCH_BESCHL")].F;


                    //- Adding the STAMM data colums to the LaserDBPage.STAMMData field storage
                    _pg.STAMMData = new string[LstLTTParameter.Parameters.Length];  //- Allocating space for all the values

                    for (int i = 0, _ct = LstLTTParameter.Parameters.Length; i < _ct; i++)
                    {
                        var _param = LstLTTParameter.Parameters[i];
                        if (_ltt.Dict.TryGetValue(_param.Id, out var _val))
                        {
                            var _s15 = _val.ToString();
                            // For column 2300, values of 18 or more characters are cut at their
                            // first ':'; a 20-character value with a colon at index 12 keeps only
                            // its first 12 characters, while shorter values are stored whole.
                            if (_param.LstColumnId == 2300)
                                _s15 = _s15.Length >= 18 ? _s15.Substring(0, _s15.IndexOf(":")) : _s15;

                            _pg.STAMMData[i] = _s15;
                        }
                        else
                            Console.WriteLine("Missing LTT parameter " + LstLTTParameter.Parameters[i].Id);
                    }


                    // Condition ids restart at 1 on every page and keep rising through the path
                    // and non-rule conditions below.
                    var _id = 1;
                    var _sciPosfixPerMatThickness = new[] { "GR", "MI", "KL" };

                    // These six-entry arrays are indexed by film count times three plus thickness;
                    // with one film entry only the first three, "L", "M" and "S", are ever used.
                    var _conditionLayerByMatThickness = new[] { "L", "M", "S", "L.R", "M.R", "S.R" };
                    var _conditionNameByMatThickness = new[] { "Large", "Medium", "Small", "Large.R", "Medium.R", "Small.R" };

                    // This initial GeomSize is replaced further down by the rule's minimum contour
                    // size for the same thickness category.
                    var _matThicknessByLayer = new[] { 100f, 50f, 0f };

                    var _plateFilmCount = new[] { "NOR" };

                    // With one film entry and three thickness categories this creates three path
                    // conditions per page: GR with layer L, MI with layer M and KL with layer S.
                    for (int filmCountAs1or2 = 0; filmCountAs1or2 < _plateFilmCount.Length; filmCountAs1or2++)
                        for (int thickness = 0; thickness < _sciPosfixPerMatThickness.Length; thickness++)
                        {
                            // Val is sized to the book's CCField length, and slots 0 to 7 are
                            // filled below in the same order as the non-rule conditions use.
                            var _c = new LaserCondition { Kind = LaserCondition.EKind.Path, LaserOp = 0, Owner = _pg, GeomSize = _matThicknessByLayer[thickness], Layer = _conditionLayerByMatThickness[filmCountAs1or2 * _sciPosfixPerMatThickness.Length + thickness], Name = _conditionNameByMatThickness[filmCountAs1or2 * _sciPosfixPerMatThickness.Length + thickness], Val = new float[_db.CCField.Length], Id = _id++ };

                            var _sci = _sciPosfixPerMatThickness[thickness];
                            var _shFilmX = _plateFilmCount[filmCountAs1or2];

                            _c.Val[0] = thickness;   //- MatThicknessCategory
                            _c.Val[1] = filmCountAs1or2;   //- PlateFilmCount
                            _c.Val[2] = (float)_ltt[SnakeToCamel("LT_SCH_" + _sci + "_SPALT")].D;
                            // For thickness 0 this reads "LT_SCH_GR_NOR_LSTG", camel-cased to
                            // "ltSchGrNorLstg"; Val[2] above has no film part in its key.
                            _c.Val[3] = (float)_ltt[SnakeToCamel($"LT_SCH_{_sci}_{_shFilmX}_LSTG")].D;
                            _c.Val[4] = (float)_ltt[SnakeToCamel($"LT_SCH_{_sci}_{_shFilmX}_TASTFR")].D;
                            _c.Val[5] = (float)_ltt[SnakeToCamel($"LT_SCH_{_sci}_{_shFilmX}_GESCHW")].D;
                            _c.Val[6] = (float)_ltt[SnakeToCamel($"LT_SCH_{_sci}_{_shFilmX}_DUESENABST")].D;
                            _c.Val[7] = (float)_ltt[SnakeToCamel($"LT_SCH_{_sci}_{_shFilmX}_GASDRUCK")].D;

                            _c.GeomSize = thickness switch
                            {
                                0 => (float)_rule[SnakeToCamel("PA_DEF_KONTUR_GROSS_MIN")].D,
                                1 => (float)_rule[SnakeToCamel("PA_DEF_KONTUR_MITTEL_MIN")].D,
                                _ => (float)_rule[SnakeToCamel("PA_DEF_KONTUR_KLEIN_MIN")].D
                            };
                            // The condition is added before its dictionary is created, which works
                            // because the page holds the same object that is filled in below.
                            _pg.Conds.Add(_c);
                            _c.SHDict = new Dictionary<SH, object>();

                            var _r1 = _rule[SnakeToCamel("PA_ANFA_ARC_RADIUS_MIN_" + _sci)].D;
                            var _r2 = _rule[SnakeToCamel("PA_WEGF_ARC_RAD_MAX_" + _sci)].D;

                            //- PA_ANFA_ARC_RADIUS_MIN
                            _c.SHDict[SH.AnfARadius] = (float)_r1;
                            //- PA_ANFA_LINE_LEN_MAX
                            _c.SHDict[SH.AnfLTan] = (float)Math.Round(_r1 + _rule[SnakeToCamel("PA_ANFA_LINE_LEN_MAX_" + _sci)].D, 2);

                            //- PA_WEGF_ALFA
                            _c.SHDict[SH.ArupAng] = 90f - (float)_rule[SnakeToCamel("PA_WEGF_ALFA_" + _sci)].D;
                            //- PA_WEGF_ARC_RAD_MAX
                            _c.SHDict[SH.ArupARadius] = (float)_r2;
                            //- PA_WEGF_LINE_LEN_MAX
                            _c.SHDict[SH.ArupLTan] = (float)Math.Round(_r2 + _rule[SnakeToCamel("PA_WEGF_LINE_LEN_MAX_" + _sci)].D, 2);

                            //- PA_ANFA_RED_LINE_PROZ
                            _c.SHDict[SH.AnfAva] = (float)(_rule[SnakeToCamel("PA_ANFA_RED_NOR_" + _sci)].N == 2 ? (_rule[SnakeToCamel("PA_ANFA_RED_LINE_PROZ_" + _sci)].D / 100.0).Clamp(0, 1) : 0f);

                            //- PA_EINS_ART
                            _c.SHDict[SH.PierceKind] = _rule[SnakeToCamel("PA_EINS_ART_" + _sci)].N == 1 ? EPierce.Gentle : EPierce.Normal;
                            //- PA_EINS_RADIUS
                            _c.SHDict[SH.PierceRadius] = _rule[SnakeToCamel("PA_EINS_RADIUS_" + _sci)].F;

                            //- PA_ANFA_ECKE_LEN_N_MIN
                            _c.SHDict[SH.AnfPiLenMin] = _rule[SnakeToCamel("PA_ANFA_ECKE_LEN_N_MIN_" + _sci)].F;
                            // The rule value is used one-based, so value 1 picks the first entry
                            // of _approachTypesArray.
                            _c.SHDict[SH.ApproachTypes] = _approachTypesArray[_rule[SnakeToCamel("PA_ANFA_RECHEN_FORM_" + _sci)].N - 1];
                            // The middle digit counts down with thickness: GR reads
                            // "PA121_ANFA_KUEHL_GR", MI reads "PA111_ANFA_KUEHL_MI" and KL reads
                            // "PA101_ANFA_KUEHL_KL".
                            _c.SHDict[SH.AnfPlnuct] = _rule[SnakeToCamel($"PA1{2 - thickness}1_ANFA_KUEHL_{_sci}")].B;

                            _c.SHDict[SH.MarkPrelen] = _rule[SnakeToCamel("PA_ANF_VORSCHNITT_" + _sci)].N == 1 ? _rule[SnakeToCamel("")].F : (float)0;

                            var _ro = _rule[SnakeToCamel("PA_RUND_ON_OFF_" + _sci)].N == 1;
                            var _lo = _rule[SnakeToCamel("PA_LOOP_ON_OFF_" + _sci)].N == 1;

                            // Both switches on give a combined detour whose order follows
                            // _isRound, one switch gives that detour alone, and neither gives
                            // None, so CornerFilter is set in every case.
                            if (_ro || _lo)
                            {
                                if (_ro && _lo)
                                    //- Round and Loop 
                                    _c.SHDict[SH.CornerFilter] = _isRound ? Sheaf.ECornerDetours.RoundLoop : Sheaf.ECornerDetours.LoopRound;
                                else if (_ro)
                                    //- Just Round
                                    _c.SHDict[SH.CornerFilter] = Sheaf.ECornerDetours.Round;
                                else if (_lo)
                                    //- Just Loop
                                    _c.SHDict[SH.CornerFilter] = Sheaf.ECornerDetours.Loop;
                            }
                            else
                                _c.SHDict[SH.CornerFilter] = Sheaf.ECornerDetours.None;

                            _c.SHDict[SH.MightyRadius] = new DRange(_rule[SnakeToCamel("PA_RUND_RADIUS_MIN_" + _sci)].D, _rule[SnakeToCamel("PA_RUND_RADIUS_MAX_" + _sci)].D);

                            var _lrMin = _rule[SnakeToCamel("PA_LOOP_RADIUS_MIN_" + _sci)].D;
                            var _lAngMin = _rule[SnakeToCamel("PA_LOOP_ECKE_WINK_MIN_" + _sci)].D;
                            var _lrMax = _rule[SnakeToCamel("PA_LOOP_RADIUS_MAX_" + _sci)].D;
                            var _lAngMax = _rule[SnakeToCamel("PA_LOOP_ECKE_WINK_MAX_" + _sci)].D;
                            var _rAngMax = _rule[SnakeToCamel("PA_RUND_ECKE_WINK_MAX_" + _sci)].D;

                            //- PA_LOOP_RADIUS_MIN
                            _c.SHDict[SH.LoopRadius] = new DRange(_lrMin, _lrMin * 2);
                            //- PA_RUND_ECKE_WINK_MAX
                            _c.SHDict[SH.RoundAng] = (float)(180 - _rAngMax);
                        }

                    //- Adding the non-rule conditions
                    var _sciypesArray = new[] { "ABD", "KEN", "KOE_GEO" };
                    // The layer and name arrays are reused for three extra path conditions with
                    // LaserOp 1, 2 and 3, indexed in the same order as the key parts.
                    _conditionLayerByMatThickness = new[] { "Vaporize", "Mark", "DotMark" };
                    _conditionNameByMatThickness = new[] { "Vaporize", "Mark", "Dot-mark" };
                    for (var i = 0; i < _sciypesArray.Length; i++)
                    {
                        var _folge = _sciypesArray[i];

                        // The id is taken before the skip check below, so a skipped first
                        // condition still uses up its number: after ids 1 to 3 the skipped one
                        // takes 4 and the next two get 5 and 6.
                        var _c = new LaserCondition { Kind = LaserCondition.EKind.Path, LaserOp = (short)(i + 1), Owner = _pg, GeomSize = 0f, Layer = _conditionLayerByMatThickness[i], Name = _conditionNameByMatThickness[i], Val = new float[_db.CCField.Length], Id = _id++ };

                        //- MatThicknessCategory
                        _c.Val[0] = 0;
                        //- PlateFilmCount
                        _c.Val[1] = 0;
                        _c.Val[2] = (float)0;

                        _c.Val[3] = (float)_ltt[SnakeToCamel("LT_" + _folge + "_LSTG")].D;
                        // Only the first of the three conditions can be skipped, and only when its
                        // stored value is exactly -1.
                        if (i == 0 && _c.Val[3] == -1)
                            continue;   //- Don't even create the engrave for 'kein Strahlversatz'

                        _c.Val[4] = (float)_ltt[SnakeToCamel("LT_" + _folge + "_TASTFR")].D;
                        _c.Val[5] = (float)_ltt[SnakeToCamel("LT_" + _folge + "_GESCHW")].D;
                        _c.Val[6] = (float)_ltt[SnakeToCamel("LT_" + _folge + "_DUESENABST")].D;
                        _c.Val[7] = (float)_ltt[SnakeToCamel("LT_" + _folge + "_GASDRUCK")].D;

                        _pg.Conds.Add(_c);
                    }

                    //- Adding the non-rule LaserOps
                    _id = 1;
                    // Decides whether the fast, normal pierce reads its values from the separate
                    // fast-piercing keys.
                    var _perforate = _macForCut.Cut.Flags.HasFlag(CutDef.EFlags.SupportFastPiercing);
                    // The loops run fast-normal, fast-gentle, slow-normal, slow-gentle, with
                    // LaserOp 0 for normal and 2 for gentle.
                    for (var _fast = 1; _fast >= 0; _fast--)
                        for (var _gentle = 0; _gentle < 2; _gentle++)
                        {
                            var _postfix = _fast == 0 ? "" : "_PCS";
                            var _c = new LaserCondition { Kind = LaserCondition.EKind.Point, LaserOp = _gentle == 0 ? (short)0 : (short)2, Owner = _pg, GeomSize = 0f, Layer = "", Name = _gentle == 0 ? "Normal" : "Gentle", Val = new float[_db.PCField.Length], Id = 1000 + (_id++) };
                            _pg.Conds.Add(_c);

                            var _sh = _gentle == 0 ? "NOR" : "SAN";
                            var _prefix = "LT_EINST_" + _sh + "_";

                            // On machines with fast piercing, the fast-normal case reads, for
                            // example, "LT2_EINST_NOR_DUESENABST_PCS_SCHNELL", camel-cased to
                            // "lt2EinstNorDuesenabstPcsSchnell", instead of
                            // "LT_EINST_NOR_DUESENABST_PCS".
                            if (_perforate && _gentle == 0 && _fast == 1)
                            {
                                _postfix = _postfix + "_SCHNELL";
                                _prefix = "LT2_EINST_" + _sh + "_";
                            }

                            _c.Val[0] = (float)_ltt[SnakeToCamel(_prefix + "DUESENABST" + _postfix)].D;
                            _c.Val[1] = (float)_ltt[SnakeToCamel(_prefix + "GASDRUCK" + _postfix)].D;
                            // Slots 2 and 3 store the loop flags themselves, so every point
                            // condition records whether it is fast and whether it is gentle.
                            _c.Val[2] = _fast;
                            _c.Val[3] = _gentle;
                            _c.Val[4] = (float)_ltt[SnakeToCamel(_prefix + "ZEIT" + _postfix)].D;
                            _c.Val[5] = (float)_ltt[SnakeToCamel(_prefix + "AUSBLASZEIT" + _postfix)].D;
                            _c.Val[6] = (float)_ltt[SnakeToCamel(_prefix + "OEL_SPRUEH" + _postfix)].D;
                            _c.Val[7] = (float)_ltt[SnakeToCamel(_prefix + "GASART" + _postfix)].D;
                        }

                    //- Add the MarkPt3D technology condition
                    {
                        // After the four loop passes the counter is 5, so this condition gets id
                        // 1005.
                        var _c = new LaserCondition { Kind = LaserCondition.EKind.Point, LaserOp = 5, Owner = _pg, GeomSize = 0f, Layer = "", Name = "MarkPt", Val = new float[_db.PCField.Length], Id = 1000 + (_id++) };
                        _pg.Conds.Add(_c);

                        _c.Val[0] = (float)_ltt[SnakeToCamel("LT_KOE_PUN_DUESENABST")].D;
                        _c.Val[1] = (float)_ltt[SnakeToCamel("LT_KOE_PUN_GASDRUCK")].D;
                        _c.Val[2] = (float)0;
                        _c.Val[3] = (float)0;
                        _c.Val[4] = (float)_ltt[SnakeToCamel("LT_KOE_PUN_EINST_ZEIT")].D;
                        _c.Val[5] = (float)0;
                        _c.Val[6] = (float)0;
                        _c.Val[7] = (float)_ltt[SnakeToCamel("LT_KOE_PUN_GASART")].D;
                    }
                    // The page and its name are recorded only after every condition has been
                    // built.
                    _db.Pages.Add(_pg);
                    _pageIds.Add(_name);

                    if (!silent) Console.WriteLine(_pg.PageName);
                    // The page dictionary is assigned here, after the conditions are built, and
                    // CascadeUpSettings later adds the shared condition settings into it.
                    _pg.SHDict = new Dictionary<SH, object>
                    {
                        //- LT_KOE_UMLAUFSINN
                        [SH.DirectionIn] = _rule[SnakeToCamel("PA_DEF_UMLAUFSINN_IN")].D == 1,
                        [SH.DirectionOut] = _rule[SnakeToCamel("PA_DEF_UMLAUFSINN_OUT")].D == 1,

                        //- LT_KOE_PIERCE_OPEN
                        [SH.OpenPiercing] = _rule[SnakeToCamel("PA_DEF_KONTUR_OPEN_EINSTART")].N == 1 ? EPierce.Gentle : EPierce.Normal
                    };
                    //- LT_SCH_ECKENK_ZEIT
                    var _cornerDwell = (float)_ltt[SnakeToCamel("LT_SCH_ECKENK_ZEIT")].D;
                    // Dwell times of 0.001 or less count as off: 0.0005 stores false and no
                    // AccelCornerDwell, while 0.5 stores true and 0.5.
                    if (_cornerDwell > 0.001)
                    {
                        _pg.SHDict[SH.OnCornerDwell] = true;
                        _pg.SHDict[SH.AccelCornerDwell] = _cornerDwell;
                    }
                    else _pg.SHDict[SH.OnCornerDwell] = false;

                    //---------------------------------------------
                    //- PA_MJ_LEN_AK_GR - may come as a string or as a number
                    if (_rule[SnakeToCamel("PA_MJ_LEN_AK_GR")].Kind == EKind.String)
                    {
                        // double.Parse follows the current culture, so the text must match its
                        // decimal separator.
                        _pg.SHDict[SH.ToolLength] = (float)double.Parse(_rule[SnakeToCamel("PA_MJ_LEN_AK_GR")].S);
                    }
                    else
                        _pg.SHDict[SH.ToolLength] = (float)_rule[SnakeToCamel("PA_MJ_LEN_AK_GR")].D;
                    //-------------------------------------------------------

                    CascadeUpSettings(_pg);
                }
            }

            // Id synchronisation runs only when a factory book exists for this machine, and before
            // the book-level cascade.
            var _facBook = LaserDBBook.GetFactoryDB(mcId);
            if (_facBook != null)
                _db.SynchIds(_facBook);
            // Runs once after all pages are built, because it compares the dictionaries of every
            // page.
            CascadeUpSettings(_db);

            return _db;
        }

        /// <summary>
        /// For each table id, the first non-empty rule among ltRegel01 to ltRegel10 becomes the
        /// baseline, and each later rule is listed with the keys whose text differs from that
        /// baseline or is absent from it. Keys present only in the baseline are not reported, and
        /// the report ends with change counts per rule name and every changed key.
        /// </summary>
        public static string AnalyzeRules(string macName, int power, string lttFilter)
        {
            var _lttIdList = GetLTTIds(macName, power, lttFilter).ToList();
            Console.WriteLine(_lttIdList.Count.ToString() + " LTTs");

            string[] ruleNameRefs =
            {
                "ltRegel01",
                "ltRegel02",
                "ltRegel03",
                "ltRegel04",
                "ltRegel05",
                "ltRegel06",
                "ltRegel07",
                "ltRegel08",
                "ltRegel09",
                "ltRegel10",
            };

            var _sb = new StringBuilder();

            // Descriptive and bookkeeping fields are skipped so that only parameter values are
            // compared.
            var _exceptKeys = new HashSet<string>(new[] { "@odata.context", "paName", "paInfo", "paInfoTextnr", "paParent", "pa20ViewerName", "pa201Datelastmodifiedldm" });
            var _changingKeys = new Dictionary<string, List<string>>();

            //- Save the parameter name with its' corresponding rule name (like P01, P02 etc)
            void addChangingKey(string paramName, string ruleName)
            {
                // Each key keeps a list of rule names in first-seen order without duplicates.
                if (_changingKeys.TryGetValue(paramName, out var _list))
                {
                    if (!_list.Contains(ruleName))
                        _list.Add(ruleName);
                }
                else
                    _changingKeys.Add(paramName, new List<string> { ruleName });
            }

            // Counts, per rule name, the secondary rules that changed at least one key; the same
            // name seen in two tables counts twice.
            var _ruleCounts = new Dictionary<string, int>();

            foreach (var _lttId in _lttIdList)
            {
                var _ltt = GetLTT(_lttId);
                JSObject _stdRule = null;

                _sb.AppendLine("---- LTT: " + _lttId + " --------------------------------------------");

                foreach (var ruleNameRef in ruleNameRefs)
                {
                    var _r = _ltt[ruleNameRef];
                    if (_r.Kind == EKind.Null) continue;

                    var _ruleId = _r.S;
                    // A reference holding blank text or the literal text "null" counts as absent,
                    // the same as a JSON null.
                    if (_ruleId.IsBlank() || _ruleId == "null") continue;

                    var _rule = GetLTTRule(_ruleId);

                    // The first usable rule is stored as the baseline and never appears in the
                    // report itself.
                    if (_stdRule == null)
                    {
                        _stdRule = _rule;
                        continue;
                    }

                    _sb.AppendLine("++++ Rule: " + _ruleId + " ++++++++++++++++");

                    // The rule name is the digit and 'P' at the very end of the id, so an id
                    // ending in "3P" yields "3P"; an id without that ending yields an empty name.
                    var _ruleName = Regex.Match(_ruleId, @"\dP$").Value;

                    var _didChangeKeyInThisRule = false;
                    var _keyDict = _rule.Dict;
                    foreach (var kv in _keyDict)
                    {
                        if (_exceptKeys.Contains(kv.Key)) continue;

                        // Values are compared by their ToString text, so two values with equal
                        // text count as unchanged.
                        if (_stdRule.Dict.TryGetValue(kv.Key, out var _jo1))
                        {
                            var _sa = _jo1.ToString();
                            var _sb2 = kv.Value.ToString();
                            if (_sa != _sb2)
                            {
                                _sb.AppendFormat("key:{0}  VStd:{1}  V:{2}", kv.Key, _sa, _sb2).AppendLine();
                                addChangingKey(kv.Key, _ruleName);
                                _didChangeKeyInThisRule = true;
                            }
                        }

                        else
                        {
                            _sb.AppendFormat("key:{0}  VStd:missing  V:{1}", kv.Key, kv.Value.ToString()).AppendLine();
                            addChangingKey(kv.Key, _ruleName);
                            _didChangeKeyInThisRule = true;
                        }
                    }

                    if (_didChangeKeyInThisRule)
                    {
                        //- Record rule usage counts
                        if (_ruleCounts.TryGetValue(_ruleName, out var _cnt))
                            _ruleCounts[_ruleName] = _cnt + 1;
                        else
                            _ruleCounts[_ruleName] = 1;
                    }

                    _sb.AppendLine();
                }

                _sb.AppendLine().AppendLine();
            }

            _sb.AppendLine().AppendLine("============= Secondary Rules Summary ==============================================");
            _sb.AppendLine("Total LTTs: " + _lttIdList.Count.ToString());
            foreach (var _ruleSummary in _ruleCounts)
            {
                _sb.AppendFormat("{0} provided for {1} LTTs", _ruleSummary.Key, _ruleSummary.Value).AppendLine();
            }

            _sb.AppendLine().AppendLine("============= Full List of Parameters Ever Modified in Secondary Rules =============");
            foreach (var ii in _changingKeys)
            {
                _sb.AppendLine(ii.Key + ": " + ii.Value.ToCSV(",", "'"));
            }

            return _sb.ToString();
        }


        /// <summary>
        /// Returns the cached table when a file exists; otherwise downloads it, caches the raw text
        /// and parses it, returning null on any failure. Colons in the id are encoded for the URL
        /// and replaced with underscores in the cache file name.
        /// </summary>
        private static JSObject GetLTT(string lttId)
        {
            JSObject _rslt = CheckAndLoadPredownloaded(lttId);
            if (_rslt != null) return _rslt;

            var _url = "http://localhost:8080/lttAndRules/v2/RawLtts('" + lttId.Replace(":", "%3A") + "')?api-version=1.0";

            HttpWebRequest _fwq = (HttpWebRequest)WebRequest.Create(_url);
            _fwq.ContentType = "application/json";
            _fwq.Method = "GET";
            _fwq.Headers.Add("Authorization","Bearer "+TechnologyAdapter.AuthenticationCode);

            try
            {
                WebResponse _ws = _fwq.GetResponse();
                using (var _stm = new StreamReader(_ws.GetResponseStream()))
                {
                    var _s = _stm.ReadToEnd();

                    // The raw response text is written to the cache before it is parsed.
                    SaveAsPredownloaded(lttId, _s);

                    return JSONReader.ReadString(_s);
                }
            }
            catch (Exception _x1)
            {
                Console.WriteLine("ERROR DOWNLOADING LTT - "+lttId);
                Console.WriteLine(_x1.Message);
                return null;
            }
        }

        /// <summary>
        /// A lazy iterator: the request is sent only when enumeration starts, and because there is
        /// no catch here, network and parse errors reach whoever enumerates it.
        /// </summary>
        private static IEnumerable<string> GetLTTIds(string macType, int power, string filter)
        {
            // The filter text is inserted into the query as a further "and" clause exactly as
            // given, so it must already be a valid filter expression in URL form.
            string _url =
                filter == null ?
                $"http://localhost:8080/lttAndRules/v2/RawLtts?api-version=1.0&%24select=ltAllTabName&%24filter=ltAllMaschTyp%20eq%20'{macType}'%20and%20ltAllLaserLstg%20eq%20{power}&%24count=false"
                :
                $"http://localhost:8080/lttAndRules/v2/RawLtts?api-version=1.0&%24select=ltAllTabName&%24filter=ltAllMaschTyp%20eq%20'{macType}'%20and%20ltAllLaserLstg%20eq%20{power}%20and%20{filter}&%24count=false";

            HttpWebRequest _fwq = (HttpWebRequest)WebRequest.Create(_url);
            _fwq.ContentType = "text/plain";
            _fwq.Method = "GET";

            _fwq.Headers.Add("Authorization", "Bearer " + TechnologyAdapter.AuthenticationCode);

            var _ws = _fwq.GetResponse();
            using (var stm2 = new StreamReader(_ws.GetResponseStream()))
            {
                var _v1 = JSONReader.ReadString(stm2.ReadToEnd())["value"];
                for (int i = 0, _ct = _v1.Count; i < _ct; i++)
                {
                    var lttIdString = _v1[i]["ltAllTabName"].S;

                    //- Skip dependent TRO files
                    if (lttIdString.StartsWithIC("TRO"))
                        continue;

                    //- Only include 2nd generation LTTs
                    if (lttIdString.Length >= 18 && (lttIdString[17] != '2' || lttIdString[6] == 'G'))
                        continue;

                    yield return lttIdString;
                }
            }

            yield break;
        }

        /// <summary>
        /// Works like GetLTT, but for rule ids and the rules endpoint, sharing the same cache
        /// folder and naming.
        /// </summary>
        private static JSObject GetLTTRule(string ruleId)
        {
            JSObject _rslt = CheckAndLoadPredownloaded(ruleId);
            if (_rslt != null) return _rslt;

            var _url = "http://localhost:8080/lttAndRules/v2/RawRules('" + ruleId.Replace(":", "%3A") + "')?api-version=1.0";

            HttpWebRequest _fwq = (HttpWebRequest)WebRequest.Create(_url);
            _fwq.ContentType = "text/plain";
            _fwq.Method = "GET";
            _fwq.Headers.Add("Authorization", "Bearer " + TechnologyAdapter.AuthenticationCode);

            try
            {
                WebResponse _ws = _fwq.GetResponse();
                using (var _stm = new StreamReader(_ws.GetResponseStream()))
                {
                    var _s = _stm.ReadToEnd();

                    SaveAsPredownloaded(ruleId, _s);

                    return JSONReader.ReadString(_s);
                }
            }
            catch (Exception _x1)
            {
                Console.WriteLine("ERROR DOWNLOADING LTTRule - " + ruleId);
                Console.WriteLine(_x1.Message);
                return null;
            }
        }

        ///<summary>
        ///Adjusts <paramref name="page"/> so that if all of its conds are given the settings
        ///in <paramref name="page"/>.SHDict, then no change will occur to their settings.
        ///</summary>
        private static void CascadeUpSettings(LaserDBPage page)
        {
            // Created when missing, because the defaults below are added into it with Add.
            if (page.SHDict == null) page.SHDict = new Dictionary<SH, object>();

            // Only values used by more than one condition come back, and each is added as a page
            // default.
            var _defs = GetGoodDefaults(page.Conds.Select(a => a.SHDict));

            foreach (var _def in _defs)
                page.SHDict.Add(_def.Key, _def.Value);

            foreach (var _cond in page.Conds)
                Sheaf.Rebase(new SheafHolder("", page.SHDict, null), _cond.SHDict);
        }

        /// <summary>
        /// Moves the settings shared by most pages of <paramref name="book"/> up into the book's dictionary.
        /// </summary>
        internal static void CascadeUpSettings(LaserDBBook book)
        {
            // The book dictionary is replaced, not merged, with the values shared by more than one
            // page.
            book.SHDict = GetGoodDefaults(book.Pages.Select(a => a.SHDict));

            foreach (var p in book.Pages)
                Sheaf.Rebase(new SheafHolder("", book.SHDict, null), p);
        }

        private static JSObject CheckAndLoadPredownloaded(string name)
        {
            // The file name is the id with ':' replaced by '_' plus ".txt", so "A:B" maps to
            // "A_B.txt"; null means nothing was cached.
            var _path = Path.Combine(CacheFolder, name.Replace(':', '_') + ".txt");
            return File.Exists(_path) ? JSONReader.Read(_path) : null;
        }

        private static Dictionary<SH, object> GetGoodDefaults(IEnumerable<Dictionary<SH, object>> dicts)
        {
            // Null dictionaries are ignored, and the union of all keys is gathered first so that
            // each key is counted once.
            var _keys = dicts.NonNull().SelectMany(a => a.Keys).Distinct().ToArray();

            var _rslt = new Dictionary<SH, object>();
            //- For each key, find all the unique values that it is given in our dictionaries and count the number of uses of each one
            foreach (var _key in _keys)
            {
                var _itemList = new List<SettingItem>();

                foreach (var _dict in dicts.NonNull())
                {
                    if (_dict.TryGetValue(_key, out var _val))
                    {
                        // Values are grouped by FX.Equal, and a value matching no existing group
                        // starts a new one.
                        var _item = _itemList.FirstOrDefault(a => FX.Equal(_val, a.Value));
                        if (_item == null)
                            _itemList.Add(new SettingItem { Value = _val });
                        else
                            _item.Count++;
                    }
                }
                if (_itemList.Count > 0)
                {
                    var _mostUsed = _itemList.MaxBy(a => a.Count);
                    // A value is promoted only when more than one dictionary shares it: values 1,
                    // 1 and 2 promote 1, while 1, 2 and 3 promote nothing.
                    if (_mostUsed.Count > 1)
                        _rslt.Add(_key, _mostUsed.Value);
                }
            }

            return _rslt;
        }

        private class SettingItem
        {
            public object Value;
            /// <summary>
            /// Starts at 1 because an item is created on the first sighting of its value.
            /// </summary>
            public int Count = 1;
        }


        private static void SaveAsPredownloaded(string name, string content)
        {
            if (Directory.Exists(CacheFolder))
            {
                // An existing cache file with the same name is overwritten.
                File.WriteAllText(Path.Combine(CacheFolder, name.Replace(':', '_') + ".txt"), content);
            }
        }
    }
}
