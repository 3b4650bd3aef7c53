/*
 * Models one clamp on the bend machine's clamp rail: its fixed travel range, its selection and
 * collision flags with change notifications, and a Move that drags neighbouring clamps along to
 * keep their spacing. Move reads every position from Setup.ClampPos, edits a copy and writes the
 * whole array back, so the setup holds the positions.
 */
using System.Runtime.CompilerServices;
using System.Linq;
namespace Flux
{
    [NoGang]
    public class ClampProxy:INotifyPropChanged
    {
        public ClampProxy(BendSetup setup,int id)
        {        
            Setup=setup;
            Id=id;
            var owner=Setup.Owner;
            var m=owner.BMachine;
            mPitch=m.Clamp.MinPitch;
            // Each limit leaves room for the other clamps at minimum pitch: with pitch 100, rail 0
            // to 1000 and 4 clamps, clamp 1 may travel from 100 to 800.
            MinPosition=Id*mPitch+m.ClampMinPos;
            MaxPosition=m.ClampMaxPos-(Setup.ClampCount-Id-1)*mPitch;
        }      
        public int Id { get; }
        public bool IsColliding 
        { 
            get => mColliding; 
            set { if(BA.Set(ref mColliding, value)) PFire(EProp.ProxyCollide); }
        }
        
        public bool IsSelected 
        { 
            get => mSelected; 
            set { if(BA.Set(ref mSelected, value)) PFire(EProp.ProxySelect); }
        }

        public double MinPosition { get; }
        public double MaxPosition { get; }
        public double RamPosition { get; set; }
        public BendSetup Setup { get; }
        public void PWatch(PropChangedHandler h,[CallerFilePath] string f="", [CallerLineNumber] int n=0) => BA.PWatch(ref mPCHandler,h,f,n);
        public void PUnwatch(PropChangedHandler h) => BA.PUnwatch(ref mPCHandler,h);
        public void PFire(EProp prop) => mPCHandler.Fire(this,prop);
               
        public void Move(double oldPos, double newPos) 
        {        
            var pval=Setup.ClampPos.ToArray();
            // The allowed range comes from the neighbours' current positions; the end clamps use
            // their own limits instead.
            double minallow = Id == 0 ? MinPosition : pval[Id - 1] + mPitch;
            double maxallow = Id == Setup.ClampCount - 1 ? MaxPosition : pval[Id + 1] - mPitch;
            double newPosWorking = newPos + oldPos;
            float newAbsPos=(float)newPosWorking.Clamp(MinPosition,MaxPosition).Round(1);

            // When the target crosses a neighbour's limit, the clamps on that side are pushed one
            // after another to keep a full pitch gap. With pitch 100, positions 50, 200, 400 and
            // clamp 1 moved to 120, clamp 0 goes to 20.
            if(newPosWorking<minallow)
            {
                var test=newAbsPos;
                for (int i = Id-1; i>=0; i--)
                {
                    if(test-pval[i]<mPitch)
                        pval[i]=(float)(test-mPitch);
                    test=pval[i];                
                }                
            }
            if(newPosWorking>maxallow)
            {
                var test=newAbsPos;
                for (int i = Id + 1; i < pval.Length; i++)
                {
                    if(pval[i]-test<mPitch)
                        pval[i]=(float)(test+mPitch);
                    test=pval[i];
                }
            }            
            pval[Id] = newAbsPos;
            Setup.ClampPos=pval;
        }
        readonly double mPitch;
        bool mColliding;
        bool mSelected;        
        PropChangedHandler? mPCHandler;  
    }
}
