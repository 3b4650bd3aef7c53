/*
 * Settings record: seven switches start on, XRot and ZRot start at -60 and 135, and the rest start
 * off or zero.
 */
namespace Flux;

[HubModify]
public class BendOpPictureProps
{
    public bool Gauges=true;
    public bool Tools=true;
    public int XRot=-60;
    public int ZRot=135;
    public bool Robot=true;
    public bool Gripper=true;
    public bool Components=true;
    public bool RegripStns=true;
    public bool Pallets=true;
    public bool DieRail;
    public bool PunchRam;
    public float Lie;
    public bool BendAids;
}
