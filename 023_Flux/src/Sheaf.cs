/*
 * Holds a group of settings whose values live in a site's dictionary keyed by SH, with lookups
 * falling back along the chain of parent sites. Get walks that chain, Set writes only to the
 * site's own dictionary, and Clear and Rebase drop local entries so inherited values show through.
 * Save reflects over the public properties declared on the concrete type and recurses into nested
 * Sheaf properties. Load reads the same brace format back into one flat dictionary, using PropToSH
 * to map property names to SH keys and value types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Flux.Internal;

namespace Flux
{
	public class Sheaf
	{
		public readonly ISheafSite Site;
		protected Sheaf(ISheafSite site) { Site = site; }
		protected Sheaf() { }
		
		/// <summary>
		/// Returns false as soon as this site stores a local value for a scalar property declared
		/// on this type, or a nested Sheaf is not empty. Null values, the SSite property and values
		/// inherited from parent sites do not count.
		/// </summary>
		bool IsEmpty()
		{
			var t = GetType();
			
			const BindingFlags flags=System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.DeclaredOnly;
			foreach(var pi in t.GetProperties(flags)) {
				object val=pi.GetValue(this);
				if(val==null || pi.Name=="SSite")
					continue;
				
				var st=val as Sheaf;
				if(st!=null) {
					if(!st.IsEmpty())
						return false;
				} else {
					var sh=PropToSH(pi.Name).Item1;
					if(Site.SHDict!=null && Site.SHDict.ContainsKey(sh))
						return false;
				}
			}
			
			return true;
		}

		public static void Rebase(ISheafSite baseSheaf, ISheafSite newSheaf) { Rebase(baseSheaf,newSheaf.SHDict); }
		/// <summary>
		/// Removes every entry whose value equals the nearest value for the same key in baseSheaf
		/// or its parents, so only real overrides remain. Example: if the base holds 5 for a key,
		/// an entry of 5 is removed and an entry of 6 is kept. A key found nowhere in the chain is
		/// compared with null.
		/// </summary>
		public static void Rebase(ISheafSite baseSheaf, Dictionary<SH,object> dict)
		{
			if(dict==null)
				return;

			// Keys are copied first because entries are removed during the loop.
			var keys=dict.Keys.ToList();
			foreach(var k in keys) {
				var val=dict[k];
				
				object valParent=null;
				var baseS=baseSheaf;
				do {
					if(baseS.SHDict!=null && baseS.SHDict.TryGetValue(k,out valParent))
						break;
					baseS=baseS.SHParent;
				} while(baseS!=null);
				
				if(FX.Equal(val,valParent))
					dict.Remove(k);
			}
		}

		public static void Load(Stream stm, Dictionary<SH,object> dict)
		{
			if(stm==null)
				return;

			using(var sr=new StreamReader(stm)) {
				var au=new AuLoadState(sr.ReadToEnd(),sr.GetFilename());
				// The first token is discarded, and the body that follows must start with an
				// opening brace.
				au.Next();
				
				LoadImp(dict,au);
			}
		}
		/// <summary>
		/// Reads one brace-enclosed block of key and value pairs into dict. A key followed by a
		/// brace recurses into the nested block, whose entries land in the same flat dictionary;
		/// the nested key itself is not stored.
		/// </summary>
		static void LoadImp(Dictionary<SH,object> dict, AuLoadState au)
		{
			var tok=au.Next();
			if(tok.Kind!=AuToken.EKind.OCurl)
				throw new IOException("Expecting {");
			
			for(;;) {
				tok=au.Next();
				if(tok.Kind==AuToken.EKind.CCurl)
					return;

				if(tok.Kind!=AuToken.EKind.Id)
					throw new IOException("Expecting key");
				string key=(string)tok.Data;
				
				// Peeks at the next token and pushes it back, so that the nested call or the value
				// readers see it.
				tok=au.Next();
				au.Unget(tok);
				
				if(tok.Kind==AuToken.EKind.OCurl) {
					LoadImp(dict,au);
					continue;
				}
				
				var sh=PropToSH(key);
				// Array-typed properties are read as a whole structure, while any other value is a
				// single token converted to the property's type.
				if(sh.Item2.IsArray) {
					var val=AuCurl.Load(au,AuType.Get(sh.Item2));
					
					dict[sh.Item1]=val;
				} else {
					tok=au.Next();
					// An unknown name maps to key 0: its token is still consumed so the stream
					// stays in step, but nothing is stored.
					if(sh.Item1!=0)
						dict[sh.Item1]=Converter.Convert(tok.Data,sh.Item2);
				}
			}
		}
		
		static readonly Dictionary<string,Tuple<SH,Type>> sPropToSH=new Dictionary<string,Tuple<SH,Type>>();
		/// <summary>
		/// Option enums used as setting values. Some declare alias names that share another
		/// member's value, such as Any = Partwise or Guard = Box, so both names parse to the same
		/// value.
		/// </summary>
		public enum ELevel { Reduced=-1, Normal, High, };
		public enum ELaserSeq { Partwise, PartwiseNative, InnerFirst, SortByCC, Any = Partwise };
		public enum EErgoSide { Left, Right };
		public enum EDeburrDir { CW, CCW, Skip };
		public enum EHemPosition { Front, Rear, Center };
		public enum EDimTextPos { Horizontal, BreakIn, Over, Under };
		public enum EPunchCJType { TypeA, TypeB, TypeC};
		public enum EJointToolPattern { TypeA, TypeB, TypeC };
		public enum EKB40Frame { V1=1, V2 };
		public enum EKB40Type { V1=1, V2 };
		public enum EBGClampStrategy { Default, StopStop, ClampStop, ClampClamp };
		public enum EChooseCCBy { Maximum, Average, Area };
		public enum EBendSafety { AutoCompute, Normal, Box, NormalStop, BoxStop, None, NoneStop, Gauge, GaugeStop, BoxGauge, BoxGaugeStop,
	// Members the engine uses (added)
	NearNormalStop,
	NearNormal,
	DeltaB,
	Curtain,
	BendGuard,
	DeltaT,
	Guard = Box,
	GuardStop = BoxStop,
 };
		public enum ECornerDetours { None,Round,Loop,RoundLoop,LoopRound };
		public enum ECornerSlugout { Never, Always, IfSheared };
		public enum EFoldFGStrategy { Notch, Corner };
		public enum EOpenPlineProcess { None, Mark, Cut, ByLayer, NotProcessed = None };
		public enum ETextProcess { ByLayer, Mark, Cut, None };
		public enum EPtEntityImport { ImportAll, SkipPtOnPlines, SkipAll };
		public enum EPtEntityToSkip { None, OnPlines, All };
		public enum EMicrojointType { Hard, Soft, Nano, Completely, Partially };
		public enum EState { Show, Hide, Disable, Unknown, Hidden = Hide, Normal = Show, MissingType = Unknown };
		public enum EBendCell { None, BM150, BM60, CELL7000, FanucX, MachineTools, Proma_ECell, Proma_ECell_IR, Corrugate, ROF3, Robot120, Robot160 };
		public enum EGAPStrategy { Ask, Keep3D, Keep2D, NoAdjust, UseSteel };
		public enum ERepFormat { HTML, PDF };
		public enum EElementSort { Optimized, CustomGrid, AutoBelt, ManualBelt, Staggered };
		public enum EBeltSortDir { Auto, XFirst, YFirst, Staggered };
		public enum ESheetLoad { Manual, WithPalletChanger, WithLiftMaster, WithLiftMasterSinglePallet, WithLiftMasterSort, WithLiftMasterSortExt };
		public enum ESheetMeasure { DontMeasure, WithHeightRegulation };
		public enum EAppType { Tangent, Normal, NormalRadius, [Skip] Dimple, Corner, Zero };
		public enum EBendCalc { Default, KFactor, Automatic = Default, Standard = KFactor };
		public enum EBAMethod { Default,ReturnInUDP,ProductTilt,StaticAngle,AirInValley };
		public enum EBATPenalty { TipBack, BGStable, PartRotate, PartFlip, Overbend, RareTools, _Max };
		public enum EVaporization { None, Pierce, PierceAndApproach, FullPath };
		public enum EFootSwitch { FSwitch1 = 1, FSwitch2 = 2, FSwitch1And2 = 3 };
		public enum EClampMove { Never, Manual, Servo };
		public enum EFlatFormat { None, GEO, DXF, [SkipValdano] PDG };
		public enum EZBWPosition { Backward, Forward, Custom };
		public enum ESplineConvert { Off,Lines,Arcs };
		public enum ESplineDecurveStyle { Pitch,Deviation, Fine = Pitch };
		public enum EAddFrames { Never,DontDivideTooling,DontDividePart };
		public enum ETreatment { None, ElectroGalv, HotDipGalv, Galv, Primered, Scaled };
		public enum EShowComponents { None, Unidentified, All, Never = None };
		public enum ESurface { Std, Matte, Ground, FineGround, Polished, HotRolled, ColdRolled, Annealed, Hardened, Anodized, All }
		public enum EBGTransition { Decompression,MutePoint,TDC,TDCStop,DownButton,TDCExternal,_Unknown };
		public enum EBTablePosition { Removed, Down, Up };
		public enum EBGMovePath { ASV, ZthenX, ASW, XthenZ, Medium, Fastest }
		public enum EFilm { None, OneSide, TwoSides };
		public enum ERegripSwivelSide { Left, Right };
		public enum ELaserMacro { None, Inner, InnerOuter, Off = None };
		public enum ELaserProcessSeq { Standard, MarkCut, PierceCut, MarkPierceCut, PierceMarkCut };
		public enum EFanucType { LR10iA_10, M20iD_25,M710iD_50M, FanucX };

		static string[] sDeleted=new[]{
			"RecentBendMC",
			"RecentFoldMC",
			"RecentCutMC",
		};

		/// <summary>
		/// Writes a "(TypeName)" header followed by the property block, or nothing at all when
		/// FX.Diagnostic is set. In incremental mode, only values set on this site and non-empty
		/// nested sheaves are written.
		/// </summary>
		public void Save(StreamWriter sw, bool incremental=false)
		{
			if(FX.Diagnostic)
				return;
			
			var aus=new AuSaveState();
			var t=GetType();
			aus.Write("("+t.Name+")");
			SaveImp(aus,incremental);
			
			foreach(var s in aus.Text)
				sw.WriteLine(s);
		}
		
		void SaveImp(AuSaveState aus, bool incremental)
		{
			aus.Indent("{{");
			
			var t=GetType();
			var flags=BindingFlags.Instance|BindingFlags.Public|BindingFlags.DeclaredOnly;
			// Ordering by metadata token keeps the property order the same from run to run.
			foreach(var pi in t.GetProperties(flags).OrderBy(x => x.MetadataToken)) {
				object val=pi.GetValue(this);
				if(val==null || pi.Name=="SSite")
					continue;
				
				var st=val as Sheaf;
				if(st!=null) {
					if(!incremental || !st.IsEmpty()) {
						aus.Write(pi.Name+":");
						st.SaveImp(aus,incremental);
					}
				} else {
					// Incremental mode skips inherited and default values; without it, the
					// getter's effective value is written, which may come from a parent site.
					if(incremental) {
						var sh=PropToSH(pi.Name).Item1;
						if(Site.SHDict==null || !Site.SHDict.ContainsKey(sh))
							continue;
					}

					aus.Write(pi.Name+":");

					var t2=val.GetType();
					// Arrays go through the structured writer, and scalars are written as quoted
					// ToString text.
					if(t2.IsArray)
						AuCurl.Save(val,aus,t2,null);
					else {
						aus.WriteQ(val.ToString());
						aus.Write("  ");
						aus.CBreak();
					}
				}
			}
			
			aus.Outdent("}}");
			aus.Writeln();
		}

		/// <summary>
		/// Builds the name table on first use. It scans FluxSettings, queues each Sheaf-typed
		/// property type to be scanned in turn, and registers every other property whose name
		/// parses as an SH member. An unknown name warns once and yields key 0 with type object.
		/// </summary>
		static Tuple<SH,Type> PropToSH(string name)
		{
			Tuple<SH,Type> ret;
			if(sPropToSH.IsBlank()) {
				List<Type> types=new List<Type>();
				types.Add(typeof(FluxSettings));
				for(int i=0; i<types.Count; i++) {
					var t=types[i];
					
					const BindingFlags flags=System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.DeclaredOnly;
					foreach(var pi in t.GetProperties(flags)) {
						if(typeof(Sheaf).IsAssignableFrom(pi.PropertyType))
							types.Add(pi.PropertyType);
						else {
							SH sh;
							if(Enum.TryParse<SH>(pi.Name,out sh))
								sPropToSH[pi.Name]=new Tuple<SH,Type>(sh,pi.PropertyType);
						}
					}
				}
			}
			
			if(!sPropToSH.TryGetValue(name,out ret)) {
				Debug.WarnOnce("Sheaf.Load, unknown property "+name);
				return new Tuple<SH,Type>(0,typeof(object));
			} else
				return ret;
		}

		/// <summary>
		/// Caches, for each SH key, the EProp named "SH" plus the key name, or the default when no
		/// such member exists.
		/// </summary>
		static readonly Dictionary<SH,EProp> sSHProp=new Dictionary<SH,EProp>();

		
		
		
		/// <summary>
		/// Stores the value on this site and creates the dictionary on first use. If the site
		/// raises notifications and an EProp exists for the key, the effective value is compared
		/// first. When they are equal, even through inheritance, nothing is stored and no listener
		/// is told. Example: if the parent holds 3, Set(key, 3) leaves the site's own dictionary
		/// untouched. Keys without an EProp are always stored.
		/// </summary>
		public void Set<T>(SH name, T value)
		{
			if(Site.SHDict==null)
				Site.SHDict=new Dictionary<SH,object>();
			
//			return fast if no changes
			bool stored=false;
			var ipc=Site as INotifyPropChanged;
			if(ipc!=null) { lock(sSHProp) {
				EProp prop;
				if(!sSHProp.TryGetValue(name,out prop)) {
					// A failed parse leaves the default, which is cached as well, so later calls
					// skip the parse.
					Enum.TryParse<EProp>("SH"+name,out prop);
					
					sSHProp[name]=prop;
				}
				
				if(prop!=default(EProp)) {
					object val=Get<T>(name);
					if(object.Equals(val,value))
						return;
					
					Site.SHDict[name]=value;
					ipc.PFire(prop);
					stored=true;
				}
			}}
			
			if(!stored)
				Site.SHDict[name]=value;
				
			// A site that is an ISheafEditListener hears about every value that is stored.
			if(Site is ISheafEditListener sheafUpdated)
				sheafUpdated.OnSheafModified(name);
		}

		/// <summary>
		/// Returns the first value found from this site upward through its parents, converting with
		/// BA.Convert when it is not already a T, and default(T) when no site holds the key.
		/// </summary>
		protected T Get<T>(SH name)
		{
			var sheaf=Site;
			do {
				var dict=sheaf.SHDict;
				object o;
				if(dict!=null && dict.TryGetValue(name,out o))
					return o is T ? (T)o : BA.Convert<T>(o);
				
				sheaf=sheaf.SHParent;
			} while(sheaf!=null);
			
			return default(T);
		}
		/// <summary>
		/// Removes only the local value, so Get then falls back to a parent's value or the default.
		/// </summary>
		public void Clear(SH name)
		{
			Site.SHDict?.Remove(name);
		}
		/// <summary>
		/// Returns the nearest site in the chain that stores the key, or null when none does.
		/// </summary>
		public ISheafSite GetSource(SH name)
		{
			ISheafSite ret = Site;
			while(ret!=null && (ret.SHDict==null || !ret.SHDict.ContainsKey(name)))
				ret=ret.SHParent;
			return ret;
		}
		
		protected bool GetB(SH name)						{ return Get<bool>(name); }
		protected Color32 GetClr(SH name)					{ return Get<Color32>(name); }
		protected float GetF(SH name)						{ return Get<float>(name); }
		protected string GetS(SH name)						{ return Get<string>(name); }
		protected int GetN(SH name)							{ return Get<int>(name); }
		protected short GetSH(SH name)						{ return Get<short>(name); }
		protected FTolerance GetFT(SH name)					{ return Get<FTolerance>(name); }
		
	}
}
