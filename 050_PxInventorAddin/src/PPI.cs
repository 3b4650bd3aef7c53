/*
 * Holds one part's file, material and thickness, and writes them as a three-line .ppi text file
 * named after the part.
 */
using System.IO;

namespace PxInventor.Addin;

internal class PPI
{
    public string? FileName { get; set; }
    public string? MaterialName { get; set; }
    public string? RawMaterialName { get; set; }
    public float Thickness { get; set; }

    public PPI()
    {
    }
    
    public bool SavePartPPI(string outputDir)
    {
        try
        {
            var partName = Path.GetFileNameWithoutExtension(this.FileName);
            Directory.CreateDirectory(outputDir);
            var ppiFileName = Path.Combine(outputDir, partName + ".ppi");
            // A non-empty raw material name takes precedence over MaterialName.
            var materialName = string.IsNullOrEmpty(RawMaterialName) ? MaterialName : RawMaterialName;
    
            // For FileName "C:\p\plate.ipt", this writes plate.ppi, starting with "(+PARTNO
            // C:\p\plate.ipt+)". Thickness is formatted with the current culture.
            var content = $"(+PARTNO {this.FileName}+)\n" +
                          $"(+pxRawMaterial {materialName}+)\n" +
                          $"(+pxThickness {this.Thickness}+)\n";
    
            File.WriteAllText(ppiFileName, content);
            return true;
        }
        catch {
            // Any exception becomes false.
            return false;
        }
    }

}
