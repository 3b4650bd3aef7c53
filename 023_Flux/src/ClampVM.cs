/*
 * Builds the 3D view of the clamps: ClampGroupVM keeps one ClampXfmVModel per clamp, and each
 * places a ClampVM that draws the machine's clamp mesh in one colour and shading. X comes from the
 * setup's clamp positions and Z follows the ram, so each placement matrix is rebuilt from one axis
 * while keeping the other. Each placement node takes its look from the clamp proxy it was built
 * with (hidden, error when colliding, selected or enabled) and redraws when the proxy reports a
 * selection or collision change.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
    namespace Flux
{
    internal class ClampGroupVM:VModel
    {
        public ClampGroupVM(BendMachine machine):base(null)       
            => mMachine=machine; 
        public int Count=>mClampVMs.Count;         
        public bool IsVisible
        {
            set
            {
                mClampVMs.ForEach(a=>a.IsVisible=value);
                // Kept so that clamps created by a later PopulateVMs start with the same
                // visibility.
                mIsVisible=value;
            }
        }
        public EShading Shading
        {
            set => mClampVMs.ForEach(a=>a.Shading=value);
        }
        public void PopulateVMs(BendSetup setup)
        {
            // Rebuilds from scratch: one node per entry of setup.ClampPos, paired by index with
            // setup.ClampProxies; Z starts at 0 until RamPosition is set.
            mClampVMs.Clear();
            var positions=setup.ClampPos;
            for (int i = 0; i < positions.Length; ++i)
            {
                var xpos=positions[i];
                var clamp = new ClampVM(mMachine.ClampMesh,BendMachine.ClampDef.Color);
                var xfmv = new ClampXfmVModel($"Clamp{i}",setup.ClampProxies[i],Matrix3.Translation(xpos,0,0),clamp)
                {
                    IsVisible=mIsVisible,
                };
                mClampVMs.Add(xfmv);
            }            
        }

        public void UpdateXPosition(float[] positions)
        {
            // If the count differs from the built nodes, the whole update is skipped and every
            // clamp stays where it was.
            if(positions.Length != mClampVMs.Count)
                return;
            for (int i = 0; i < positions.Length; i++)
            {
                var xpos=positions[i];
                // Keeps the current Z so that the ram height set through RamPosition survives an X
                // move.
                mClampVMs[i].Xfm=Matrix3.Translation(xpos,0,mClampVMs[i].Xfm.DZ);
            }
        }

        public override VModel? GetChildVM(int n)
        {
            return n > mClampVMs.Count - 1 ? null : mClampVMs[n];
        }

        internal double RamPosition
        {
            set
            {
                mClampVMs.Select(a=>a.Obj as ClampProxy).ForEach(a=>a!.RamPosition=value);
                // Z is the ram position less the machine's open height, so a ram at 250 with open
                // height 200 places the clamps at Z 50; X is kept.
                mClampVMs.ForEach(a=>a.Xfm=Matrix3.Translation(a.Xfm.DX,0,value-mMachine.OpenHeight));
            }
        }

        readonly BendMachine mMachine;
        readonly List<ClampXfmVModel> mClampVMs = new();
        bool mIsVisible;
    }
    internal class ClampVM:VModel
    {
        public ClampVM(CMesh mesh,Color32 color):base(null)
        {
            mMesh=mesh;
            mColor = color;
        }
        readonly CMesh mMesh;
        readonly Color32 mColor;
        EShading mShading;
        public EShading Shading
        {
            get => mShading;
            set{ if(mShading!=value){mShading=value; Redraw();} }
        }

        public override void OnClick(PickData pdata)
        {
            // Selection goes to the transform node that was picked, not to this mesh node,
            // together with the click's modifier keys.
            if(pdata.XfmSrc!=null)
                BHub.SetSelection(pdata.XfmSrc,pdata.Modifiers);
        }

        public override void Draw()
        {
            Lux.Color = mColor;
            using(new LuxShading(mShading))
                Lux.DrawMesh(mMesh);
        }        
    }
    internal class ClampXfmVModel:VModel
    {
        public ClampXfmVModel(string name,ClampProxy proxy,Matrix3 mat,ClampVM child):base(proxy)
        {
            mXfm = mat;
            mChild=child;
            mName=name;
            mProxy = proxy;
        }
        readonly string mName;
        Matrix3 mXfm;
        readonly ClampVM mChild;
        readonly ClampProxy mProxy;

        public Matrix3 Xfm
        {
            get => mXfm;
            // XfmChanged is raised only when FX.Set reports a new value.
            set { if(FX.Set(ref mXfm, value)) XfmChanged(); }
        }

        public bool IsVisible
        {
            set
            {
                mIsVisible=value;
                Redraw();
            }
        }
        bool mIsVisible;
        public EShading Shading
        {
            set
            {
                mChild.Shading = value;
                Redraw();
            }            
        }
        
        public override VModel GetChildVM(int n)
        {
            return n==0 ? mChild : null;
        }

        public override Matrix3 GetXFM()
        {
            return mXfm;
        }                    

        public override EMood Mood
        {
            get
            {
                // The order sets priority: hidden beats collision, and collision beats selection.
                // mIsVisible starts false, so a node is hidden until IsVisible is set.
                if(!mIsVisible)
                    return EMood.Hidden;
                if(mProxy.IsColliding)
                    return EMood.Err;
                return mProxy.IsSelected ? EMood.Sel : EMood.Enabled;                    
            }            
        }
        protected override void OnPropChanged(object ent, EProp prop)
        {
            base.OnPropChanged(ent, prop);
            if(prop==EProp.ProxySelect || prop==EProp.ProxyCollide)
                Redraw();
        }

        public override string ToString()
        {
            var s = mName;
            if (mXfm.IsPureTranslation)
                s=s+" ("+mXfm.TranslateComponent.ToS()+")";
            return s;
        }
    }

}
