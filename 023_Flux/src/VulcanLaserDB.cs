/*
 * Reads a laser parameter database from XML into field, table-definition and page records, then
 * turns it into a LaserDBBook of cutting, marking, vaporizing and piercing conditions for each
 * page. The constructor builds three lookups in a set order, because table definitions look up
 * fields by id and pages look up table definitions by id. ToFluxLaserDB finds the field ids it
 * needs by display name, then reads each page's named tables through those ids to fill the
 * conditions. Pages whose material cannot be found, or that have a zero kerf width, are left out
 * of the book.
 */
using System.Xml.Linq;

namespace Flux;

public class VulcanLaserDB
{
    /// <summary>
    /// Keyed by each field's Id attribute; ToDictionary throws if two fields share an id.
    /// </summary>
    readonly Dictionary<int,Field> mFieldMap;
    readonly Dictionary<int, TableDef> mTableDefMap;
    readonly Page[] mPages;

    /// <summary>
    /// Only the first Fields, TableDefs and Pages elements are read, and First throws if one is
    /// absent. The lambdas read mFieldMap and mTableDefMap when they are called, and
    /// ToDictionary/ToArray run them at once, so the three assignments must stay in this order.
    /// </summary>
    public VulcanLaserDB(XElement root)
    {
        this.mFieldMap=root.Descendants("Fields").First().Descendants("Field").Select(a=> { return new Field(a); }).ToDictionary(a=>a.Id);
        this.mTableDefMap=root.Descendants("TableDefs").First().Descendants("TableDef").Select(a=> { return new TableDef(a, (id)=> { return mFieldMap[id]; }); }).ToDictionary(a=>a.Id);
        this.mPages=root.Descendants("Pages").First().Descendants("Page").Select(a=> { return new Page(a, (id)=> { return mTableDefMap[id]; }); }).ToArray();
    }

    /// <summary>
    /// Resolves the required field ids, then for each page adds three sized cutting conditions, a
    /// mark and a vaporize condition, and six pierce conditions, all taken from tables the page
    /// must contain by exact name.
    /// </summary>
    public LaserDBBook ToFluxLaserDB(string mcid)
    {
        var book=new LaserDBBook(mcid, new int[]{0, 2, 3, 4, 5, 6, 7}, new int[]{7, 11}, []);
        
        // -1 means the field was not found. If two fields have the same display name, whichever is
        // enumerated later overwrites the id.
        int kerfWidthId = -1;
        int powerId = -1;
        int frequencyId = -1;
        int feedrateId = -1;
        int nozzleGapId = -1;
        int gasPressureId = -1;
        int pierceTimeId = -1;
        int coolDownTime = -1;
        int stepTime = -1;
        int stepCount = -1;

        foreach (var field in mFieldMap.Values)
        {
            switch (field.Name)
            {
                case "Power":
                    powerId=field.Id;
                    break;
                case "Freq":
                    frequencyId=field.Id;
                    break;
                case "Nozzle Gap":
                    nozzleGapId=field.Id;
                    break;
                case "Gas Pressure":
                    gasPressureId=field.Id;
                    break;
                case "Feedrate":
                    feedrateId=field.Id;
                    break;
                case "Kerf Width":
                    kerfWidthId=field.Id;
                    break;
                case "Total Pierce Time":
                    pierceTimeId=field.Id;
                    break;
                case "Cool Time":
                    coolDownTime=field.Id;
                    break;
                case "Step Time":
                    stepTime=field.Id;
                    break;
                case "Step Count":
                    stepCount=field.Id;
                    break;
                default:
                    break;
            }
        }

        // All ten fields are required, even those used only for piercing, and the first one
        // missing throws before any page is read.
        if(kerfWidthId==-1){
             throw new Exception("Kerf width field not found");
        }
        if(powerId==-1){
            throw new Exception("Power field not found");
        }
        if(frequencyId==-1){
            throw new Exception("Frequency field not found");
        }
        if(feedrateId==-1){
            throw new Exception("Feedrate field not found");
        }
        if(nozzleGapId==-1){
            throw new Exception("Nozzle gap field not found");
        }
        if(gasPressureId==-1){
            throw new Exception("Gas pressure field not found");
        }
        if(pierceTimeId==-1){
            throw new Exception("Total pierce time field not found");
        }
        if(coolDownTime==-1){
            throw new Exception("Cool time field not found");
        }
        if(stepTime==-1){
            throw new Exception("Step time field not found");
        }
        if(stepCount==-1){
            throw new Exception("Step count field not found");
        }

        foreach(var page in this.mPages){

            // "MS" is renamed only for the material lookup; the page name built below still uses
            // the raw page.Material.
            string matName = page.Material;
            if (matName=="MS"){
                matName="Steel";
            }

            // Pages whose material cannot be found are skipped without an error.
            var mat = Material.Find(matName, true);
            if(mat==null){
                continue;
            }

            // The page name joins material, thickness, gas, treatment, film and nozzle diameter
            // with underscores, so pages that differ only in another attribute get the same name.
            var fluxPage = new LaserDBPage(page.Id, book, mat, (float)page.Thickness,
                    $"{page.Material}_{page.Thickness.ToS(2)}mm_{page.GasType}_{page.SurfaceTreatment}_{page.Film}_{page.NozzleDiameter}mm"){
                GasType=page.GasType,
                SurfaceTreatment=page.SurfaceTreatment,
                Film=page.Film,
                Lense=page.NozzleDiameter,
            };

            // IsStitchCutEnabled defaults to true when the attribute is missing, so FlyLine is set
            // unless the XML says false.
            if(page.IsStitchCutEnabled){
                fluxPage.ProcOptions |= ELaserProcessOptions.FlyLine;
            }

            // Path condition ids run on from 1 across both loops: Large=1, Medium=2, Small=3,
            // Mark=4, Vaporize=5.
            int nextConditionId=1;

            // size and layer are parallel arrays indexed by nextLayerIndex, which steps 0, 1, 2 in
            // step with Large, Medium, Small.
            float[] size = [6.2831855f, 1.5707964f, 0f];
            string[] layer = [ "L", "M", "S"];
            int nextLayerIndex = 0;
            bool valid=true;

            // Kerf width comes from the Common table and every other value from the Contour table.
            // A missing table name or field id throws KeyNotFoundException.
            foreach(var sizeStr in new string[]{"Large", "Medium", "Small"}){
                var commonName="Cutting."+sizeStr+".Common";
                var contourName="Cutting."+sizeStr+".Contour";
                
                var kw=page.Tables[commonName].Values[kerfWidthId];
                var power=page.Tables[contourName].Values[powerId];
                var freq=page.Tables[contourName].Values[frequencyId];
                // Feedrate is divided by 1000, so a stored 12000 becomes 12.
                var fr=(float)(page.Tables[contourName].Values[feedrateId]/1000d);
                var nozGap=page.Tables[contourName].Values[nozzleGapId];
                var gasPress=page.Tables[contourName].Values[gasPressureId];

                // A zero kerf width for any size stops the loop and marks the page invalid, so
                // book.Pages.Add is never reached for it.
                if (kw==0){
                    valid=false;
                    break;
                }

                // Val is sized from book.CCField; only indexes 0 to 6 are written and any later
                // slots stay 0.
                var condition=new LaserCondition(){
                    Kind=LaserCondition.EKind.Path,
                    LaserOp=0,
                    Owner=fluxPage,
                    GeomSize=size[nextLayerIndex],
                    Layer=layer[nextLayerIndex],
                    Name=sizeStr,
                    Val=new float[book.CCField.Length],
                    Id=nextConditionId++
                };

                // Slot 0 holds the layer index as a float: 0 for Large, 1 for Medium, 2 for Small.
                condition.Val[0]=nextLayerIndex;
                condition.Val[1]=kw;
                condition.Val[2]=power;
                condition.Val[3]=freq;
                condition.Val[4]=fr;
                condition.Val[5]=nozGap;
                condition.Val[6]=gasPress;

                fluxPage.Conds.Add(condition);

                nextLayerIndex++;
            }

            if(valid){
                // Mark and vaporize both read the Large contour tables and get kerf width, layer
                // index and GeomSize of 0.
                foreach(var op in new ECut[]{ECut.Mark,ECut.Vaporize}){

                    var tableDef = op==ECut.Mark ?
                        page.Tables["Marking.Large.Contour"]
                        :page.Tables["Evapourating.Large.Contour"];
                    
                    //vaporize or mark condition
                    var condition=new LaserCondition(){
                        Kind=LaserCondition.EKind.Path,
                        LaserOp=(short)op,
                        Owner=fluxPage,
                        GeomSize=0f,
                        Layer=op.ToString(),
                        Name=op.ToString(),
                        Val=new float[book.CCField.Length],
                        Id=nextConditionId++
                    };

                    condition.Val[0]=0f;
                    condition.Val[1]=0f;
                    condition.Val[2]=tableDef.Values[powerId];
                    condition.Val[3]=tableDef.Values[frequencyId];
                    condition.Val[4]=(float)(tableDef.Values[feedrateId]/1000d);
                    condition.Val[5]=tableDef.Values[nozzleGapId];
                    condition.Val[6]=tableDef.Values[gasPressureId];

                    fluxPage.Conds.Add(condition);

                }

                // Point conditions restart their count and add 1000, giving ids 1001 to 1006,
                // which cannot collide with the path ids 1 to 5.
                nextConditionId=1;

                //Pierce points
                foreach(var op in new EPierce[]{EPierce.Peck,EPierce.Multi,EPierce.RampPower,EPierce.RampDuty,EPierce.RampFocus,EPierce.Mark}){
                    // Point conditions size Val from book.PCField rather than CCField and write
                    // only slots 0 and 1.
                    var condition=new LaserCondition(){
                        Kind=LaserCondition.EKind.Point,
                        LaserOp=(short)op,
                        Owner=fluxPage,
                        Layer="",
                        Name=op.ToString(),
                        Val=new float[book.PCField.Length],
                        Id=1000+nextConditionId++
                    };

                    switch(op){
                        // Peck adds cool time and step time from its Common table; for example 0.2
                        // + 0.5 gives 0.7.
                        case EPierce.Peck:
                            //Start Focus
                            condition.Val[0]=page.Tables["Piercing.Peck.Start"].Values[gasPressureId];

                            //On Time + Off Time
                            condition.Val[1]=page.Tables["Piercing.Peck.Common"].Values[coolDownTime] + page.Tables["Piercing.Peck.Common"].Values[stepTime];
                            break;
                        // Multi multiplies the Common step count by the Step1 cool and step times,
                        // so 3 steps of 0.2 + 0.5 give 2.1.
                        case EPierce.Multi:
                            //Start Focus
                            condition.Val[0]=page.Tables["Piercing.Multiple.Step1"].Values[gasPressureId];

                            //On Time * Step Count + Off Time
                            condition.Val[1]= page.Tables["Piercing.Multiple.Common"].Values[stepCount]
                                * (page.Tables["Piercing.Multiple.Step1"].Values[coolDownTime] +
                                    page.Tables["Piercing.Multiple.Step1"].Values[stepTime]);
                            break;
                        case EPierce.RampPower:
                            //Start Focus
                            condition.Val[0]=page.Tables["Piercing.Ramp.Power"].Values[gasPressureId];

                            //Ramp Time
                            condition.Val[1]=page.Tables["Piercing.Ramp.Power"].Values[pierceTimeId];
                            break;
                        case EPierce.RampDuty:
                            //Start Focus
                            condition.Val[0]=page.Tables["Piercing.Ramp.Duty"].Values[gasPressureId];

                            //Ramp Time
                            condition.Val[1]=page.Tables["Piercing.Ramp.Duty"].Values[pierceTimeId];
                            break;
                        case EPierce.RampFocus:
                            //Start Focus
                            condition.Val[0]=page.Tables["Piercing.Ramp.Nozzle_Gap"].Values[gasPressureId];

                            //Ramp Time
                            condition.Val[1]=page.Tables["Piercing.Ramp.Nozzle_Gap"].Values[pierceTimeId];
                            break;
                        // Mark has no ramp, so slot 1 is fixed at 0.
                        case EPierce.Mark:
                            //Start Focus
                            condition.Val[0]=page.Tables["Piercing.DotPunch"].Values[gasPressureId];

                            //Ramp Time
                            condition.Val[1]=0;
                            break;
                        // Not reachable with the fixed list above, but it makes any pierce type
                        // without a case fail loudly.
                        default:
                            throw new Exception("Unknown pierce type");
                    }

                    fluxPage.Conds.Add(condition);
                }

                // Reached only when all three sizes have a non-zero kerf width.
                book.Pages.Add(fluxPage);
            }
        }

        return book;
    }
    /// <summary>
    /// Id, DisplayName and Units are required attributes; if one is missing, reading .Value throws
    /// NullReferenceException.
    /// </summary>
    readonly struct Field{
        public readonly int Id;
        public readonly string Name;
        public readonly string Units;

        public Field(XElement node)
        {
            this.Id=int.Parse(node.Attribute("Id").Value);
            this.Name=node.Attribute("DisplayName").Value;
            this.Units=node.Attribute("Units").Value;
        }
    }

    /// <summary>
    /// The order of the Field children sets the order of values in every Table that uses this
    /// definition.
    /// </summary>
    readonly struct TableDef{
        public readonly int Id;
        public readonly string Name;
        public readonly Field[] Fields;

        public TableDef(XElement node, Func<int, Field> getField)
        {
            this.Id=int.Parse(node.Attribute("Id").Value);
            this.Name=node.Attribute("Name").Value;
            // Each child's FieldId must already be in the field map, or the lookup throws
            // KeyNotFoundException.
            this.Fields=node.Descendants("Field").Select(a=> { return getField(int.Parse(a.Attribute("FieldId").Value)); }).ToArray();
        }
    }

    /// <summary>
    /// Maps one table's space-separated values onto its definition's fields by position.
    /// </summary>
    readonly struct Table{
        public readonly TableDef TDef;
        public readonly Dictionary<int,float> Values;

        public Table(XElement node, Func<int, TableDef> getTableDef)
        {
            this.TDef=getTableDef(int.Parse(node.Attribute("TableDefId").Value));
            // Splits on single spaces, so two spaces in a row leave an empty token that
            // float.Parse rejects.
            var Vals=node.Attribute("Values").Value.Split(' ').Select(a=> { return float.Parse(a); }).ToArray();
            this.Values=new Dictionary<int, float>(Vals.Length);
            // The i-th value goes with the i-th field. Extra values are ignored, and too few
            // throws IndexOutOfRangeException.
            for (int i = 0; i < TDef.Fields.Length; i++)
            {
                this.Values[TDef.Fields[i].Id]=Vals[i];
            }
        }
    }

    readonly struct Page{
        public readonly int Id;
        public readonly string Material;
        public readonly double Thickness;
        public readonly string NozzleDiameter;
        public readonly EGasTypes GasType;
        public readonly Sheaf.EFilm Film;
        public readonly Sheaf.ETreatment SurfaceTreatment;
        public readonly bool IsStitchCutEnabled;
        public readonly Dictionary<string,Table> Tables;

        /// <summary>
        /// Id, Material, Thickness and NozzleDiameter are required; the other attributes have
        /// defaults.
        /// </summary>
        public Page(XElement node, Func<int, TableDef> getTableDef)
        {
            this.Id=int.Parse(node.Attribute("Id").Value);
            this.Material=node.Attribute("Material").Value;
            this.Thickness=double.Parse(node.Attribute("Thickness").Value);
            this.NozzleDiameter=node.Attribute("NozzleDiameter").Value;
            IsStitchCutEnabled=bool.Parse((string?)node.Attribute("IsStitchCutEnabled") ?? "true");
            // If a name does not parse, the return value is ignored and the field keeps its enum's
            // default value.
            Enum.TryParse<EGasTypes>((string?)node.Attribute("Gas") ?? "Undefined", out GasType);
            Enum.TryParse<Sheaf.ETreatment>((string?)node.Attribute("Surface") ?? "None", out SurfaceTreatment);
            Enum.TryParse<Sheaf.EFilm>((string?)node.Attribute("Film") ?? "None", out Film);
            // Tables are keyed by their definition's Name, so two tables of the same definition on
            // one page throw on the duplicate key.
            this.Tables=node.Descendants("Table").Select(a=> { return new Table(a, getTableDef); }).ToDictionary(a=>a.TDef.Name);
        }
    }
}
