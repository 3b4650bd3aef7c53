/*
 * Builds a gripper-design request from a bending part and gets a gripper back, either from an HTTP
 * service or from a local designer program. The constructor gathers part, machine, cup and tool
 * data into one Request; Get then picks the path by whether an exchange directory was set. The
 * service path posts the request as a multipart form built by reflection and parses a typed JSON
 * Response. The designer path writes the geometry and the request JSON into a temporary folder,
 * runs the executable and reads its result JSON as a dynamic object. Both paths poll a background
 * task once a second, import the gripper model and copy build-plan files into the data directory.
 */
using System.Dynamic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.CSharp.RuntimeBinder;

namespace Flux;

/// <summary>
/// Results are read from Ok, Gripper, GripperPos, MultiPos and CupName after Get returns; each
/// instance carries one request built in the constructor.
/// </summary>
public class GripperTool
{
    private Part      mPart;
    private BCellTech mCell;
    /// <summary>
    /// Stays false unless the service reports GripperFound or the designer returns a model
    /// location.
    /// </summary>
    private bool      mOk;
    /// <summary>
    /// Built once by the constructor; RunDesigner later adds GeoFiles to it before writing it as
    /// JSON.
    /// </summary>
    private Request   mRequest;

    /// <summary>
    /// CupFamily keeps only uppercase letters, so "sp-FLAT" becomes "FLAT". The machine code is the
    /// first four digits of the NC name, e.g. "XR5170-2" gives "5170" and a press table distance of
    /// 144.5. A blank tempName becomes null, so GripperName is left out of the JSON.
    /// </summary>
    public GripperTool(Part part, EBGripperType type, string cupFamily, int? cupDiameter, bool allowRegrip, string tempName, bool useDesigner, string zipPath)
    {
        mPart              = part;
        mCell              = part.BendTech.Cell;
        Dictionary<string, object>? meta;
        // The part metadata is passed along with the drawing to the geometry writer for the geo
        // bytes.
        mPart.GetInfo(out meta);
        mRequest = new Request
                   {
                       PartData = new Request.GTPartData
                                  {
                                      Thickness = mPart.Thickness,
                                      Density   = mPart.Info.Material.Density,
                                      Name      = mPart.DisplayName
                                  },
                       geo = GEOWriter.SaveToByteArray(mPart.Dwg, true, meta, false),
                       MachineData = new Request.GTMachineData
                                     {
                                         PressTableObstructionDistance = GetPressTableObstrcutionDistance(
                                             new string(mPart.BendTech.BMachine.NCName.Where(char.IsDigit).Take(4).ToArray())),
                                         RobotHeadDiameter               = GetHeadDia(mPart.BendTech.BMachine.ECell),
                                         RegrippingStationCupDiameter    = GetRegripCupDia(),
                                     },
                       GripperData = new Request.GTGripperData
                                     {
                                         GripperDesign = type,
                                         CupFamily = new string(cupFamily.Where(c => char.IsLetter(c) && char.IsUpper(c)).ToArray()),
                                         CupDiameter = cupDiameter,
                                         GripperName = tempName.IsBlank()? null : tempName
                                     },
                       AlgorithmData = new Request.GTAlgorithmData
                                       {
                                           Regripping = allowRegrip
                                       },
                       ToolData = new Request.GTToolData()
                                  {
                                      MaxLowerToolObstructionDistance = GetMaxLowerToolObstructionDistance()
                                  },
                       Language        = FX.Env.Language.ToString()
                   };
        // Setting ExchangeDirectory is what selects the designer path in Get. The random name
        // gives each instance its own folder; RunDesigner creates it if no zip was copied here.
        if (useDesigner)
        {
            mRequest.ExchangeDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        }
        // An empty zipPath skips the copy, so GripperProject stays null and is omitted from the
        // JSON.
        if (useDesigner && zipPath != "")
        {
            // copy gripper project zip to tmp directory
            Directory.CreateDirectory(mRequest.ExchangeDirectory);
            var new_zipPath = Path.Combine(mRequest.ExchangeDirectory, Path.GetFileName(zipPath));
            using (var stream = BA.OpenRead(zipPath))
            using (var fileStream = BA.OpenWrite( new_zipPath) )
                stream.CopyTo(fileStream);
            // The copy lives inside the exchange folder, so the cleanup in GetFromGripperDesigner
            // removes it together with the folder.
            mRequest.GripperProject = new_zipPath;
        }
    }

    public bool Ok { get => mOk; set => mOk = value; }
    public BCupGrip? Gripper { get; set; }
    public List<Response.GTPosition>? GripperPos { get; set; }
    public Response.GTCupPositions? MultiPos { get; set; }
    public string? CupName { get; set; }

    public void Get()
    {
        if (mRequest.ExchangeDirectory is null)
            GetFromGripperTool();
        else
            GetFromGripperDesigner();
    }
    /// <summary>
    /// Runs the service call on a worker task, blocks until it finishes, then imports a Profile
    /// gripper or stores multi-cup positions, and finally sets the front and rear gripper
    /// positions.
    /// </summary>
    private void GetFromGripperTool()
    {
            // Seconds, applied as HttpClient.Timeout in GetGripper; an expired timeout faults the
            // task and ends in message 8561.
            int timeout = 30;
            // call service
            var task = Task.Run(() => GetGripper(timeout));
            // Download result package
            byte[] GetPackage(string address)
            {
                // Synchronous GET that returns the response body as bytes; it is used for the
                // model, report and package downloads.
                using var client = new HttpClient(new HttpClientHandler());
                var       req    = new HttpRequestMessage();
                req.Headers.Add("Accept", "application/octet-stream");
                req.Method     = HttpMethod.Get;
                req.RequestUri = new Uri(address);
                var response = client.SendAsync(req).Result;
                return response.Content.ReadAsByteArrayAsync().Result;
            }

            void DownloadPackageTo(string address, string output)
            {
                byte[] package = GetPackage(address);
                File.WriteAllBytes(output, package);
            }

            int k = 1;
            // Polls once a second until the task leaves its running states; Faulted and Canceled
            // both fall through to the error check below.
            while (task.Status == TaskStatus.Running || 
                   task.Status == TaskStatus.WaitingToRun ||
                   task.Status == TaskStatus.WaitingForChildrenToComplete)
            {
                Thread.Sleep(1000);
                ++k;
            }

            // Error or unable to import
            if (task.Status != TaskStatus.RanToCompletion)
            {
                FX.Out(EOut.Error, 8561);   
                return; 
            }
            else
            {
                // GetGripper returns null after already reporting 8564 for an unauthorized call,
                // so nothing more is reported here.
                if (task.Result is null)
                {
                    return;
                }
            }
            
            Response reply;
            try
            {
                // Uses the shared camelCase options, so JSON keys such as "gripperFound" map to
                // GripperFound.
                reply = System.Text.Json.JsonSerializer.Deserialize<Response>(task.Result, mOptions);
            }
            catch
            {
                FX.Out(EOut.Error, 8561);   
                return; 
            }
            // When no gripper is found, the service's Message text is shown instead of a numbered
            // message.
            mOk = reply.GripperFound;
            try
            {
                if (!mOk)
                {
                    FX.Out(EOut.Error, reply.Message);
                    return;
                }
            }
            catch
            {
                FX.Out(EOut.Error, 8561);
                return;
            }
            
            // In testing mode the parsed reply is written back out as indented JSON for
            // inspection.
            if (BA.Testing) File.WriteAllText(FX.TmpJSONFile    , System.Text.Json.JsonSerializer.Serialize(reply, mOptions));

            // Only the Profile design has a downloadable model; any other design keeps the cup
            // positions and cup name from the reply.
            if (mRequest.GripperData.GripperDesign == EBGripperType.Profile)
            {
                // take name from gripper
                string? name = Path.GetFileName(reply.Gripper.GripperName);
                // A GripperName of "dir/G1" gives "G1" and the temp file "G1.geo"; a blank name
                // falls back to "GripperTool".
                if (name.IsBlank()) name = "GripperTool";
                string path = Path.GetTempPath() + name + ".geo";
                try
                {
                    DownloadPackageTo(reply.GripperModelAddress, path);
                   
                    var importer = new BGripperImporter { Encoding = Encoding.UTF8 };
                    // Any failed import stops here with warning 8562, before Gripper is set or any
                    // file is copied.
                    importer.Load(new[] { path });
                    if (importer.Failed.Count > 0)
                    {
                        FX.Out(EOut.Warning, 8562);
                        return;
                    }

                    if (importer.Imported.Count > 0) Gripper = importer.Imported[0];
                    // When the importer reports both an imported and an updated gripper, the
                    // updated one wins.
                    if (importer.Updated.Count > 0) Gripper  = importer.Updated[0];
                    Gripper.Flags |= BCellItem.EFlags.GripperTool;

                    // copy setup plan pdf  // ZIP to bgrippers directory
                    string pdir = FX.DataDir + "/BGrippers/BuildPlan/";
                    if (!Directory.Exists(pdir)) Directory.CreateDirectory(pdir);
                    // The report and package files are named after the gripper's file name, so a
                    // later gripper with the same name overwrites them.
                    if (reply.ReportFileAddress is not null)
                        DownloadPackageTo(reply.ReportFileAddress     , pdir + "/" + Path.GetFileName(Gripper.Name) + ".pdf");
                    if (reply.GripperPackageAddress is not null)
                        DownloadPackageTo(reply.GripperPackageAddress , pdir + "/"  + Path.GetFileName(Gripper.Name) + ".zip");
                    
                    // Saved only after the build-plan files are in place.
                    importer.Save();
                }
                finally
                {
                    // The downloaded geo file is removed even when the download or import throws.
                    File.Delete(path);
                }
            }
            else
            {
                // MultiCup
                MultiPos = reply.Gripper.Position;
                CupName  = reply.Gripper.CupName;
            }

            // Front position comes first and rear second; this runs for both the Profile and the
            // multi-cup branch.
            GripperPos = new List<Response.GTPosition> { reply.GripperPosition.GripperPosF, reply.GripperPosition.GripperPosR };
    }

    /// <summary>
    /// Runs the local designer on a worker task, reads its result JSON, imports the model from the
    /// path it names and copies the setup plan and package, then always tries to delete the
    /// exchange folder.
    /// </summary>
    private void GetFromGripperDesigner()
    {
        // Read before the try so the finally block can delete the folder whatever happens.
        var tempFolder = mRequest.ExchangeDirectory!;
        try
        {
            // run designer
            var task = Task.Run(() => RunDesigner());

            int k = 1;
            while (task.Status == TaskStatus.Running ||
                   task.Status == TaskStatus.WaitingToRun ||
                   task.Status == TaskStatus.WaitingForChildrenToComplete)

            {
                Thread.Sleep(1000);
                ++k;
            }

            // Error or unable to import
            if (task.Status != TaskStatus.RanToCompletion)
            {
                FX.Out(EOut.Error, 8561);
                return;
            }
            else
            {
                if (task.Result is null)
                {
                    return;
                }
            }

            // Values in the ExpandoObject are JsonElements, so ToString yields their text; keys
            // keep the exact JSON spelling, and a missing key throws RuntimeBinderException, which
            // reaches the caller after the folder is deleted.
            dynamic reply = System.Text.Json.JsonSerializer.Deserialize<ExpandoObject>(task.Result, mOptions)!;
            // An empty model location means the designer failed, and its ErrorMessage is shown.
            if (reply.GripperModelLocation.ToString() == "")
            {
                FX.Out(EOut.Error, reply.ErrorMessage.ToString());
                return;
            }

            // success
            mOk = true;

            // Ok is already true here, so an import failure below still leaves Ok set.
            var importer = new BGripperImporter { Encoding = Encoding.UTF8 };
            importer.Load(new string[] { (string)reply.GripperModelLocation.ToString() });
            if (importer.Failed.Count > 0)
            {
                FX.Out(EOut.Warning, 8562);
                return;
            }

            if (importer.Imported.Count > 0) Gripper = importer.Imported[0];
            if (importer.Updated.Count > 0) Gripper  = importer.Updated[0];
            Gripper.Flags |= BCellItem.EFlags.GripperTool;

            // copy setup plan pdf  // ZIP to bgrippers directory
            string pdir = FX.DataDir + "/BGrippers/BuildPlan/";
            if (!Directory.Exists(pdir)) Directory.CreateDirectory(pdir);
            // Copies overwrite any earlier plan or package of the same gripper name.
            if (!string.IsNullOrEmpty((string)reply.SetupPlanLocation.ToString()))
                System.IO.File.Copy(reply.SetupPlanLocation.ToString(), Path.Combine(pdir, Path.GetFileName(Gripper.Name) + ".pdf"), true);

            if (!string.IsNullOrEmpty((string)reply.GripperPackageLocation.ToString()))
                File.Copy(reply.GripperPackageLocation.ToString(), Path.Combine(pdir, Path.GetFileName(Gripper.Name) + ".zip"), true);

            importer.Save();
      }
      finally
      {
        // cleanup: delete temporary directory
        try
        {
          // The folder holds the geo file, both JSON files and any copied project zip; a failed
          // delete is only reported with message 8576 and the folder path.
          Directory.Delete(tempFolder, recursive: true);
        }
        catch
        {
          FX.Out(EOut.Error, MiscExtensions.XL(8576, new object[] { tempFolder }));
        }
      }
    }

    /// <summary>
    /// Shared by the designer request file, the service reply parsing and the test dump. Null
    /// properties are left out, so unset ExchangeDirectory, GripperProject or GeoFiles do not
    /// appear in the JSON.
    /// </summary>
    private static JsonSerializerOptions mOptions = new JsonSerializerOptions
                                                    {
                                                        PropertyNamingPolicy   = JsonNamingPolicy.CamelCase,
                                                        Converters             = { new CustomJsonStringEnumConverter() },
                                                        WriteIndented          = true,
                                                        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                                                    };



    /// <summary>
    /// Holds one component reference, fixed at construction.
    /// </summary>
    public class Proxy
    {
        public readonly BCComponent Comp;

        public Proxy(BCComponent comp) => Comp = comp;
    }

    public enum EProgress
    {
        Request,
        Import,
        Set
    }

    /// <summary>
    /// Sent two ways: as form fields through AddToForm for the service, and as JSON for the
    /// designer. The geometry is a public field, not a property, so both skip it; it goes
    /// separately as the "geoFile" part or as a written .geo file.
    /// </summary>
    private class Request
    {
        public GTPartData PartData { get; set; }
        public GTMachineData MachineData { get; set; }
        public GTGripperData GripperData { get; set; }
        public GTAlgorithmData AlgorithmData { get; set; }
        public GTToolData ToolData { get; set; }
        public string Language { get; set; }
        public bool AnalyticsEnabled { get; set; }
        public string? ExchangeDirectory { get; set; }
        public string? GripperProject { get; set; }
        /// <summary>
        /// Filled only by RunDesigner, just before the request is written as JSON.
        /// </summary>
        public string[]?GeoFiles { get; set; }
        
        public byte[] geo;
        
        public class GTPartData
        {
            public double Thickness { get; set; }
            public double Density { get; set; }
            public string Name { get; set; }
        }

        public class GTMachineData
        {
            public double PressTableObstructionDistance { get; set; }
            public double RobotHeadDiameter { get; set; }
            public double RegrippingStationCupDiameter { get; set; }
        }

        public class GTGripperData
        {
            public EBGripperType GripperDesign { get; set; }
            public string CupFamily { get; set; }

            /// <summary>
            /// AddToForm also skips a null CupDiameter, so it is absent from both the form and the
            /// JSON.
            /// </summary>
            [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
            public int? CupDiameter { get; set; }
            
            [System.Text.Json.Serialization.JsonIgnore (Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull) ]
            public string? GripperName { get; set; }
        }

        public class GTAlgorithmData
        {
            public bool Regripping { get; set; }
        }

        public class GTToolData
        {
            public double MaxLowerToolObstructionDistance { get; set; }
        }
    }
    
    
    /// <summary>
    /// Shape of the service's JSON reply, matched through the camelCase naming policy.
    /// </summary>
    public class Response
    {
        public bool          GripperFound   { get; set; }
        public GTGripperPos  GripperPosition { get; set; }
        public GTGripper     Gripper         { get; set; }
        public string        Message         { get; set; }
        public string        ErrorCode       { get; set; }
        public string? ReportFileAddress     { get; set; }
        public string GripperModelAddress    { get; set; }
        public string? GripperPackageAddress { get; set; }

        public class GTPosition
        {
            public double X        { get; set; }
            public double Y        { get; set; }
            public double Rotation { get; set; }
        }

        public class GTGripperPos
        {
            public GTPosition GripperPosF { get; set; }
            public GTPosition GripperPosR { get; set; }
        }

        public class GTGripper
        {
            public string        GripperDesign { get; set; }
            public string        GripperName   { get; set; }
            public double        CupNum        { get; set; }
            public string        CupName       { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("position")]
            public GTCupPositions Position     { get; set; }
        }

        /// <summary>
        /// Keys are uppercase in the JSON; the explicit names are needed because camelCase would
        /// look for "a" and "a1".
        /// </summary>
        public class GTCupPositions
        {
            [System.Text.Json.Serialization.JsonPropertyName("A")]
            public double[]             A { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("A1")]
            public GTMultiMCupPositions A1 { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("A2")]
            public GTMultiMCupPositions A2 { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("B")]
            public double[]             B  { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("B1")]
            public GTMultiMCupPositions B1 { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("B2")]
            public GTMultiMCupPositions B2 { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("C")]
            public double[]             C  { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("C1")]
            public GTMultiMCupPositions C1 { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("C2")]
            public GTMultiMCupPositions C2 { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("D")]
            public double[]             D  { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("D1")]
            public GTMultiMCupPositions D1 { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("D2")]
            public GTMultiMCupPositions D2 { get; set; }
        }

        /// <summary>
        /// Position coordinates of one cup together with whether that cup is in use.
        /// </summary>
        public class GTMultiMCupPositions
        {
            public double[] Position { get; set; }
            public bool     Enabled  { get; set; }
        }
    }

    /// <summary>
    /// Only two cell types have a known head diameter, e.g. BM150 gives 180; any other value gives
    /// 0.
    /// </summary>
    private static double GetHeadDia(Sheaf.EBendCell eBendCell)
    {
      switch (eBendCell)
      {
        case Sheaf.EBendCell.BM150:
          return 180;
        case Sheaf.EBendCell.BM60:
          return 120;
      }
      return 0;
    }


    /// <summary>
    /// Largest diameter among the first cup type of every regrip station, e.g. radii 20 and 25 give
    /// 50; with no stations the result is 0.
    /// </summary>
    private double GetRegripCupDia()
    {
        double res = 0.0;
        foreach (var sta in mCell.RegripStns)
        {
            var dia = BSuctionCup.SafeGet(sta.CupTypes[0]).Radius * 2.0f;
            if (dia > res)
                res = dia;
        }
        return res;
    }   
    
    /// <summary>
    /// Maps the four-digit machine code from the constructor to a distance; an unknown code gives
    /// 0.0.
    /// </summary>
    private static double GetPressTableObstrcutionDistance(string type)
    {
        switch (type)
        {
            case "5130": return 114.5;
            case "5170": return 144.5;
            case "5230": return 144.5;
            case "5320": return 151.5;
        }    
        return 0.0;
    }

    /// <summary>
    /// Finds the lowest YMin over all lower mounts in all setups and negates it, so YMin values of
    /// -80 and -120 give 120. If no lower mount goes below zero, the result is 0.
    /// </summary>
    private double GetMaxLowerToolObstructionDistance()
    {
        double result = 0.0;
        foreach (var setup in mPart.BendTech.Setups)
        {
            foreach (var bmount in setup.Mounts.Where(a=> !a.IsUpper))
            {
                if(bmount.Bound.YMin < result)
                    result = bmount.Bound.YMin;
            }
        }

        return result*-1.0;
    }

    /// <summary>
    /// Walks the public properties of obj by reflection and adds each non-null value as a form
    /// field. Nested objects recurse with a dotted prefix, e.g. "MachineData.RobotHeadDiameter".
    /// </summary>
    internal static void AddToForm(
       object obj,
       MultipartFormDataContent form,
       string prefix = "")
    {
        var type = obj.GetType();
        var props = type.GetProperties();

        foreach (var prop in props)
        {
            var name = prop.Name;
            var value = prop.GetValue(obj);
            var propertyType = prop.PropertyType;

            if (value != null)
            {
                // checking original for nullable types    
                if (Nullable.GetUnderlyingType(propertyType) != null)
                    propertyType = Nullable.GetUnderlyingType(propertyType);

                // Primitive property type or string or decimal
                if (propertyType.IsPrimitive || propertyType == typeof(string) || propertyType == typeof(decimal) || propertyType == typeof(int))
                {
                    // Nullable types were unwrapped above, so a set int? such as CupDiameter is
                    // written as its plain number.
                    form.Add(new StringContent(value.ToString() ?? string.Empty), prefix + name);
                }
                // Enum type
                else if  (propertyType.IsEnum)
                {
                    // Enums are sent by their Description attribute when present, else by name.
                    form.Add(new StringContent(GetEnumDescription(value)), prefix + name);
                }
                else if (propertyType.IsClass && propertyType != typeof(string))
                {
                    // complex recursive class e.g. another class property
                    AddToForm(value, form, prefix + name + ".");
                }
            }
        }
    }

    /// <summary>
    /// Returns the DescriptionAttribute text of an enum member, or its name when there is none; a
    /// non-enum argument throws ArgumentException.
    /// </summary>
    internal static string GetEnumDescription<T>(T enumerationValue)
    {
 
        var type = enumerationValue.GetType();
        if (!type.IsEnum)
        {
            throw new ArgumentException("EnumerationValue must be of Enum type", "enumerationValue");
        }

        //Tries to find a DescriptionAttribute for a potential friendly name
        //for the enum
        var memberInfo = type.GetMember(enumerationValue.ToString());
        // A combined flags value such as "A, B" matches no single member, so it falls back to
        // ToString.
        if (memberInfo != null && memberInfo.Length > 0)
        {
            var attrs = memberInfo[0].GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);

            if (attrs != null && attrs.Length > 0)
            {
                //Pull out the description value
                return ((System.ComponentModel.DescriptionAttribute)attrs[0]).Description;
            }
        }
        //If we have no description attribute, just return the ToString of the enum
        return enumerationValue.ToString();

    }

    /// <summary>
    /// Posts the geometry and all request fields as one multipart form to the connection set in the
    /// part settings, blocking until the reply arrives. A 401 is reported as 8564 and returns null;
    /// any other status returns the body text for JSON parsing.
    /// </summary>
    private string GetGripper(int timeout)
    {
        var form = new MultipartFormDataContent();

        // Additional header requirements
        var fileContent = new ByteArrayContent(mRequest.geo);

        // The geometry is the "geoFile" part, with the part name as its file name.
        fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data");
        // Add API request to MultipartContent object
        form.Add(fileContent, "geoFile", mRequest.PartData.Name);

        AddToForm(mRequest, form, "");
        // Create Connection to API TOOL
        using var client = new HttpClient(new HttpClientHandler());
        client.Timeout = TimeSpan.FromSeconds(timeout);
        // The product flavour and the analytics switch travel as headers rather than form fields.
        client.DefaultRequestHeaders.Add("User-Agent", Permit.Flavor.ToString());
        client.DefaultRequestHeaders.Add("Valdano-Analytics", FX.ValdanoAnalyticsOn.ToString());
        client.DefaultRequestHeaders.Add("Accept", "application/json");
        client.BaseAddress =  new Uri(mPart.Settings.Bend.Cell.GripperToolConnection);
        // An empty relative URI posts straight to BaseAddress.
        var response       =  client.PostAsync("", form).GetAwaiter().GetResult();

        if (response.StatusCode==System.Net.HttpStatusCode.Unauthorized)
        {
            FX.Out(EOut.Error,8564);
            return null;
        }

        return response.Content.ReadAsStringAsync().Result;
    }

    /// <summary>
    /// Writes the part geometry and the request JSON into the exchange folder, starts the designer
    /// with the JSON path and waits for it to exit without a time limit. It returns the text of
    /// metadata.json and throws FileNotFoundException when that file is missing, which faults the
    /// task and leads to message 8561.
    /// </summary>
    private string RunDesigner()
    {
      var exchangeDirectory = mRequest.ExchangeDirectory!;
      if (!Directory.Exists(exchangeDirectory)) 
        Directory.CreateDirectory(exchangeDirectory);
      
      // write part file
      string geoFilepath = Path.Combine(exchangeDirectory, mRequest.PartData.Name + ".geo");
      File.WriteAllBytes(geoFilepath, mRequest.geo);
      // Must be set before the serialization below so the JSON lists the geo file.
      mRequest.GeoFiles = new []{ geoFilepath };
      
      // write metadata
      string jsonFilepath = Path.Combine(exchangeDirectory, "fluxdata.json");
      string description = null;
      File.WriteAllText(jsonFilepath, System.Text.Json.JsonSerializer.Serialize(mRequest, mOptions));

      // run tool
      var toolDir = @"C:\Program Files\Bendworks\GripperToolService";
      var startInfo = new ProcessStartInfo
      {
        FileName = Path.Combine(toolDir, "GripperEditor.exe"),
        Arguments = $"\"{jsonFilepath}\"",
        WorkingDirectory = toolDir,
      };
      Process gripperTool = Process.Start(startInfo);
      gripperTool.WaitForExit();

      // read result json
      var resultJsonPath = Path.Combine(exchangeDirectory, "metadata.json");
      if (File.Exists(resultJsonPath))
      {
        // success
        description = File.ReadAllText(resultJsonPath);
      }
      else
      {
        // A missing result file means the designer produced nothing; the exception faults the
        // worker task.
        throw new FileNotFoundException($"File: {resultJsonPath} not found.");
      }
      return description;
    }
}
