/*
 * Holds report items and renders them onto a page device. Items are sorted top to bottom, hidden
 * ones are dropped by reading the bool property named by VisibilityPath, and page-number labels
 * are redrawn on each page change. In Render view, an item that grows or shrinks moves every later
 * item by the same amount. All item bounds are restored after rendering, and Current points to
 * this report only while Render runs.
 */
using static Flux.AuStream;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;

namespace Flux;

[HubModify] public sealed class Report : INotifyPropChanged, ISheafSite
{
    object            _ambient;
    public enum EView { Design, LiveDesign, Render, Designing = Design }
    EView             mView;
    string            mFilename;
    RISubreport       _subReport;
    Dictionary<string,object> mSource;
    public static Report Current;

    public Report(Dictionary<string,object> source) { mSource=source; }
    Report() {}
    readonly AList<RItem> mItems=new AList<RItem>();
    /// <summary>
    /// While a subreport is being edited, its items take the place of the top-level list.
    /// </summary>
    public AList<RItem> Container => _subReport?.Items??mItems;

    
    /// <summary>
    /// Only the top level and one level of subreports are searched; an item found in neither gives
    /// null.
    /// </summary>
    public AList<RItem> GetContainer(RItem item)
    {
        if(mItems.Contains(item)) return mItems;
        var q=mItems.OfType<RISubreport>().Where(a=>a.Items.Contains(item)).FirstOrDefault();
        return q?.Items;
    }

    public void Remove(RItem item)
    {
        // Removing a subreport clears its items and ends subreport editing.
        if(item is RISubreport r) {r.Items.Clear(); EditingSubreport=null;}    // leave editmode
        var c=GetContainer(item);
        c?.Remove(item);
    }


    public static Report Load(string file)
    {
        if(file==null) return null;
        try
        {
            using var stm=BA.OpenRead(file);
            if(stm is null) return null;
            // The extension is matched without case. An unknown extension gives null, and so does
            // any exception while loading.
            var ret=Path.GetExtension(file).ToLower() switch
            {
                ".ftrep" => (Report)AuCurl.Load(stm),
                ".fxrep" => (Report)AuStream.Load(stm),
                _        => null,
            };
            if(ret is not null) ret.Filename=file;
            return ret;
        }catch(Exception)
        {}
        return null;
    }

    [JetBrains.Annotations.NoReorder] public object Ambient { get=>_ambient; set => _ambient=value; }
    [JetBrains.Annotations.NoReorder] public AList<RItem> Items => mItems;
    /// <summary>
    /// DirectEdit fires only on a real change to a view other than Render.
    /// </summary>
    [JetBrains.Annotations.NoReorder] public EView View { get=>mView; set    { if(mView!=value) { mView=value; if(value!=EView.Render) PFire(EProp.DirectEdit); } } }
    /// <summary>
    /// Each read builds a new ReportSettings over this report.
    /// </summary>
    [JetBrains.Annotations.NoReorder] public ReportSettings Settings => new(this);
    [JetBrains.Annotations.NoReorder] public string Filename { get=>mFilename; set=>mFilename=value; }
    [JetBrains.Annotations.NoReorder] public RISubreport EditingSubreport { get=>_subReport; set    { if(_subReport!=value) { _subReport=value; PFire(EProp.DesSel); } } }
    [JetBrains.Annotations.NoReorder] public Dictionary<string,object> Source { get=>mSource; set => mSource=value; }

    PropChangedHandler mPCHandler;
    public void PWatch(PropChangedHandler handler,[CallerFilePath] string file="",[CallerLineNumber] int line=0) => BA.PWatch(ref mPCHandler,handler,file,line);
    public void PUnwatch(PropChangedHandler handler) => BA.PUnwatch(ref mPCHandler,handler);
    public void PFire(EProp prop) => mPCHandler.Fire(this,prop);

    [PostLoad]
    void PostLoad() { mItems.ForEach(a => { a.Owner=this; }); }

    public void Render(IPageDevice dev)
    {
        Current =this;
        var itemSettings=Settings.RItemDefault;
        // The build number is left out of the header when BA.Testing is set.
        var header="Rendered by Flux"+(BA.Testing ? "" : (" "+FX.BuildNo));
        dev.StartDoc(header,itemSettings.FontFamily,itemSettings.FontSize);
        var pageSize=Settings.PageSize;
        var margin=Settings.RepMargin;

        dev.UsableRect=new Bound2(margin.Left,margin.Top,pageSize.X-margin.Right,pageSize.Y-margin.Bottom);
        
        // Items are ordered by YMin, then YMax, then XMin, which is the order the shifting loop
        // below relies on.
        var sItems = mItems.OrderBy(a => a.Bound.YMin).ThenBy(a => a.Bound.YMax).ThenBy(a => a.Bound.XMin).ToList();

        var items = sItems.Where(a => !a.VisibilityPath.IsBlank()).ToList();
        foreach (var item in items)
        {
            var visibilityObj = item.GetVisibilitySource();
            // Use Reflection to extract value
            var x = (bool)visibilityObj.GetType().GetProperty(item.VisibilityPath).GetValue(visibilityObj, null);
            if (!x)
                sItems.Remove(item);
        }

        var pglist=mItems.OfType<RILabel>().Where(a=>a.IsPageNo).ToList();      // this is so we can render foot-of-page items before knowing the number etc of pages
        var pgItem=pglist.FirstOrDefault();
        if(pgItem!=null)
        {
            // Page-number labels leave the normal flow, and only the first one is drawn on each
            // PageChanged event.
            pglist.ForEach(a=>{sItems.Remove(a);});
            dev.PageChanged+=(_,_)=>
                             {
                                 dev.StartItem(pgItem);
                                 pgItem.Render(dev,mView);
                                 dev.EndItem();
                             };
        }

        dev.StartPage(pageSize.X,pageSize.Y);

        // Bounds are saved here because the shifting loop below moves later items.
        var backup=new Dictionary<RItem,Bound2>();
        foreach(var item in sItems) backup[item]=item.Bound;

        for(int i=0;i<sItems.Count;i++)
        {
            var item=sItems[i];
            var bound=item.Bound;

            dev.StartItem(item);
            var yMax=item.Render(dev,mView);    // needed for flex frames
            dev.EndItem();

            // For example, if Bound.YMax is 100 and Render returns 130, every later item moves
            // down 30.
            float yHeightChange=yMax-item.Bound.YMax;
            item.Bound=bound;

            // Nothing shifts when the change is zero, when Render returns zero, or outside Render
            // view.
            if(yHeightChange.IsZero()||yMax.IsZero()||mView!=EView.Render) continue;
            for(int j=i+1;j<sItems.Count;j++) sItems[j].Bound=sItems[j].Bound.Translated(0,yHeightChange);
        }

        dev.EndPage();
        dev.EndDoc();
        Current=null;
        
        // Every item's bound is restored to its value from before rendering.
        foreach(var q in backup) q.Key.Bound=q.Value;
    }

    string   ISheafSite.SHName   => "Report";
    /// <summary>
    /// Report settings in the sheaf chain fall back to the global settings site.
    /// </summary>
    ISheafSite ISheafSite.SHParent => FX.Settings.Site;
    Dictionary<SH,object> ISheafSite.SHDict { get=>mSHDict; set=>mSHDict=value; }
    Dictionary<SH,object> mSHDict;
}
