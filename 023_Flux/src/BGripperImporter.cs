/*
 * Imports gripper definitions from files, sorting each loaded entry by name, case-insensitively,
 * into new or replacing entries and recording each failed file with a reason; Save then stores
 * both groups in one call, so Load must run first. Repeated Load calls add to the same lists.
 * BRobotHider hides the robot and gripper, and optionally the workpiece, when constructed, and its
 * Dispose brings the view back.
 */
using System.Text;

namespace Flux;

public class BGripperImporter
{
    readonly List<BCupGrip> _imported = [], _updated = [];
    readonly List<(string path, string cause)> _failed = [];

    /// <summary>
    /// The file extension picks the loader. An .arv file with any missing cups is rejected whole,
    /// while other files go through the drawing importer with Encoding. A drawing yielding zero
    /// cups, and any loader exception, is recorded under the same generic message.
    /// </summary>
    public void Load(IEnumerable<string> files)
    {
        // Fetched once before the loop, so two files in one batch that share a new name both land
        // in _imported.
        var existing = BGripper.GetAll(true);
        foreach (var path in files)
        {
            BCupGrip[] cuplists = null;
            try
            {
                if (path.EndsWithIC(".arv"))
                {
                    BCupGripImport imp = new();
                    cuplists = imp.Load(path, false);
                    if (imp.MissingCups.Count > 0)
                    {
                        _failed.Add((path, "Cups missing: " + imp.MissingCups.ToCSV(",", "'")));
                        cuplists = null;
                    }
                }
                else if (path.EndsWithIC(".fxbgrip"))
                {
                    cuplists = [BCupGrip.LoadFXBGrip(path)];
                }
                else
                {
                    BCupGrip a = new BCupGripImportDwg().Load(path, Encoding);
                    if (a.NCups == 0)
                    {
                        throw new IOException();
                    }
                    cuplists = [a];
                }
            }
            catch
            {
                _failed.Add((path, 4514.XL()));
            }

            if (cuplists != null)
            {
                foreach (var a in cuplists)
                {
                    if (existing.Any(b => b.Name.EqualsIC(a.Name)))
                    {
                        _updated.Add(a);
                    }
                    else
                    {
                        _imported.Add(a);
                    }
                }
            }
        }

        // Mesh caches are flushed only when some existing name was loaded again.
        if (_updated.Count > 0)
        {
            Mechanism.FlushMeshCaches();
        }
    }

    public void Save()
    {
        BCupGrip.Add(_imported.Concat(_updated), true);
    }

    public IReadOnlyList<BCupGrip> Imported => _imported;
    public IReadOnlyList<BCupGrip> Updated => _updated;
    public IReadOnlyList<(string path, string cause)> Failed => _failed;
    public Encoding Encoding { get; init; }
}

/// <summary>
/// Meant for a using block: the constructor hides things and records the previous workpiece and
/// robot shading, which Dispose restores.
/// </summary>
internal class BRobotHider : IDisposable
{
    readonly BendTech mTech;
    readonly EShading mWorkpiece, mRobot;

    public BRobotHider(BendTech tech, bool hideWorkpiece)
    {
        EShading wps, rbs;
        var vs = (mTech = tech).Settings.View;
        (wps, rbs) = (vs.ShowBWorkpiece, vs.ShowBRobot);
        (mWorkpiece, mRobot) = (wps, rbs);
        vs.ShowBRobot = EShading.Hidden;
        if (hideWorkpiece)
        {
            vs.ShowBWorkpiece = EShading.Hidden;
        }

        SetGripper(EShading.Hidden);
    }

    void SetGripper(EShading gripShade)
    {
        BCComponent gripBc = mTech.Cell.GripperBC;
        var m = gripBc.Mech;
        m.Shading = gripShade;
        BCupGrip.UpdateCupColors(m, mTech.Cell.Pickup.GripConfig, true);
        m.EnumTree.ForEach(a => a.IsSelected = false);
    }

    public void Dispose()
    {
        var vs = mTech.Settings.View;
        vs.ShowBRobot = mRobot;
        vs.ShowBWorkpiece = mWorkpiece;
        // The gripper is restored to the current ShowBGripper view setting rather than to a
        // recorded value; SetGripper also clears selection on every node of its tree.
        SetGripper(vs.ShowBGripper);
    }
}
