/*
 * Draws a wizard header: a row of numbered step circles joined by bars, with Prev and Next buttons
 * beside it. The outer panel wraps a nested StepProgress that holds the current step index. The
 * buttons run StepProgress commands. Their query pass asks the handler with its flag false; their
 * execute pass moves the index and raises StepChanged. The panel's StepChanged handler calls the
 * handler with true and, on the last step, turns Next into Restart or Close. StepProgress stays
 * busy, with both moves disabled, from FireStepChanged until that handler calls EndBusy, and Start
 * must run before the buttons get commands.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Dradetor.Controls {

public class PXWizardPanel : UserControl  {

  /// <summary>
  /// Makes Start run only once per iteration, so the handler gets one opening call; Reset clears it
  /// before calling Start again.
  /// </summary>
  private bool mReady;
  private readonly StepProgress P;
  private readonly Button NextBtn;
  private readonly Button PrevBtn;
  /// <summary>
  /// Called as (from, to, flag): with false the bool result decides whether a move is allowed; with
  /// true it announces a move and the result is discarded.
  /// </summary>
  private readonly Func<EGTag,EGTag,bool,Task<bool>> mCB;

  public PXWizardPanel(EGTag[] steps, Func<EGTag,EGTag,bool,Task<bool>> handler) {
    mCB=handler;
    DockPanel dp=new DockPanel{ LastChildFill=true }.Set(VerticalAlignment.Top);
    P    =new StepProgress(CanChangeStep,steps).Set(HorizontalAlignment.Stretch).Set(VerticalAlignment.Center);
    PrevBtn=UI.MakeButton(EGTag.Prev).SetWidth(60).SetMargin(6,0,2,2).Set(VerticalAlignment.Top);
    NextBtn=UI.MakeButton(EGTag.Next).SetWidth(60).SetMargin(2,0,2,2).Set(VerticalAlignment.Top);
    NextBtn.Focusable=PrevBtn.Focusable=false;
    UpdateTips();
    // The handler is async, so the finally runs EndBusy only after the awaited handler task
    // completes, and navigation stays blocked until then.
    P.StepChanged+=async(from,to) => {
      try {
      UpdateTips();
      // Cleared before awaiting so the last step shows a check mark unless the restart branch sets
      // it again.
      P.RestartAgain=false;
      _ = await mCB(from,to,true);
      if (to==steps.Last()) {
        // CanRestart is used up here, so a later arrival at the last step offers Close unless the
        // caller sets it again.
        if (CanRestart) {
          P.RestartAgain=true;
          NextBtn.Content=XLator.XL(EGTag.Restart);
          NextBtn.SetTooltip(XLator.XL((Str)531,EGTag.Restart));
          NextBtn.Command=new RelayCommand(TriggerRestart);
          PrevBtn.Command=RelayCommand.Disable;
          if (PrevTBCmd!=ECmd.None) PX.IssueCmd(ECmd.DeactivateCommand,PrevTBCmd);
          PrevBtn.ToolTip=null;
          CanRestart = false;
        } else {
          NextBtn.Content=XLator.XL(EGTag.Close);
          NextBtn.SetTooltip(XLator.XL((Str)531,EGTag.Close));
          NextBtn.Command=new RelayCommand(TriggerClose);
          PrevBtn.Command=RelayCommand.Disable;
          if (PrevTBCmd!=ECmd.None) PX.IssueCmd(ECmd.DeactivateCommand,PrevTBCmd);
          PrevBtn.ToolTip=null;
        }
      }
      } finally { P.EndBusy(); }
    };
    // Both buttons dock right, Next outermost, and the progress bar fills what is left because
    // LastChildFill is true.
    dp.Add(NextBtn,Dock.Right).Add(PrevBtn,Dock.Right).Add(P,Dock.Left);
    Content=dp;   
  }
  public EGTag Current => P.Current;
  public EGTag Next => P.Next;
  public EGTag Prev => P.Prev;
  public ECmd NextTBCmd { get => P.NextTBCmd; set => P.NextTBCmd=value; }
  public ECmd PrevTBCmd { get => P.PrevTBCmd; set => P.PrevTBCmd=value; }
  public bool CanRestart { get; set; }
  public int IterationNumber { get; private set; }
  public int StepProgressSize { set => P.StepSize=value; } 
  public bool ShowNavBtns { get => PrevBtn.Visibility==Visibility.Visible;
    set => PrevBtn.Visibility = NextBtn.Visibility = value ? Visibility.Visible : Visibility.Collapsed; 
  }
    
  /// <summary>
  /// Returns false on the report that completes the current sub-progress.
  /// </summary>
  public bool ReportOne() => P.ReportOne();
  /// <summary>
  /// Returns false at step 0 or while busy. The commands are nulled so the buttons do nothing while
  /// Restarting runs and messages are pumped; Start then restores them.
  /// </summary>
  public bool Reset() {
    if (!P.CanReset) return false;
    mReady=false;
    P.Reset();
    NextBtn.Command=null;
    PrevBtn.Command=null;
    Restarting?.Invoke();
    PX.PumpMessages();
    Start();
    return true;
  }
  public void Start() {
    if (mReady) return;
    mReady=true;
    ++IterationNumber;
    // Not awaited; at step 0 Prev is EGTag.None, so the opening call goes from None to the first
    // step.
    _=mCB(Prev,Current,true);
    PrevBtn.Content=XLator.XL(EGTag.Prev);
    NextBtn.Content=XLator.XL(EGTag.Next);
    PrevBtn.Command=P.CmdPrev;
    NextBtn.Command=P.CmdNext;
  }
  /// <summary>
  /// Only the sign of n counts: one step forward or back; zero does nothing.
  /// </summary>
  public void Step(int n=1) {
    if (n>0 && NextBtn.Command?.CanExecute(null)==true) NextBtn.Command.Execute(null);
    else if (n<0 && PrevBtn.Command?.CanExecute(null)==true) PrevBtn.Command.Execute(null);
  }
  /// <summary>
  /// With exec false only the toolbar command is activated and true is reported; with exec true the
  /// handler is told of a move from Current to EGTag.Close.
  /// </summary>
  private bool TriggerClose(bool exec) {
    if (!exec) {
      if (NextTBCmd!=ECmd.None) PX.IssueCmd(ECmd.ExecuteCommand,NextTBCmd);
      return true;
    }
    _=mCB(Current,EGTag.Close,true);
    return true; 
  }
  private bool TriggerRestart(bool exec) {
    if (!exec) {
      if (NextTBCmd!=ECmd.None) PX.IssueCmd(ECmd.ExecuteCommand,NextTBCmd);
      return true;
    }
    Reset();
    return true; 
  }
  public event Action Restarting;
  /// <summary>
  /// Blocks on the handler's task so the command query pass gets a synchronous answer.
  /// </summary>
  private bool CanChangeStep(EGTag from,EGTag to) => mCB(from,to,false).GetAwaiter().GetResult();
  /// <summary>
  /// A tooltip is removed when there is no neighbouring step in that direction.
  /// </summary>
  private void UpdateTips() {
    NextBtn.SetTooltip(P.Next==EGTag.None ? null : XLator.XL((Str)531,P.Next));
    PrevBtn.SetTooltip(P.Prev==EGTag.None ? null : XLator.XL((Str)532,P.Prev));
  }

private class StepProgress : Border {

  public StepProgress(Func<EGTag,EGTag,bool> pred,params EGTag[] steps) {
    mPred=pred;
    Steps=steps;
    mTxts=steps.Select(x => UI.MakeFormattedText(XLator.XL(x),Theme.EFont.Std,null,Theme.StdFontSize-1)).ToArray();
    // Half the width of the first and last labels, rounded, becomes a negative margin so those
    // labels, centred under the outer circles, can overhang the control.
    mLeftMargin=(int)(mTxts[0].Width/2+0.5);
    mRightMargin=(int)(mTxts.Last().Width/2+0.5);
    Margin=new Thickness(-mLeftMargin+1,1,-mRightMargin+1,1);
    // Circle diameter is 2*R = 22, plus the tallest label and 2.
    Height=mTxts.Max(x => x.Height)+2*R+2;
    MinWidth=(mTxts.Sum(x => x.Width+2))+mTxts.Max(x => x.Width);
    Focusable=false;
  }
  public EGTag Current => Steps[N];
  public EGTag Next => N>=Steps.Length-1 ? EGTag.None : Steps[N+1];
  public EGTag Prev => N<=0 ? EGTag.None : Steps[N-1];
  public ICommand CmdPrev => new RelayCommand(GoPrev);
  public ICommand CmdNext => new RelayCommand(GoNext);
  public event Action<EGTag,EGTag> StepChanged;
  public ECmd NextTBCmd;
  public ECmd PrevTBCmd;
  public bool RestartAgain;
  /// <summary>
  /// Changing the size starts a fresh sub-progress at 0, and commands are requeried because
  /// AnythingPending depends on it.
  /// </summary>
  public int StepSize { set { 
    if (mStepSize==value) return;
    mStepSize = value;
    mStepValue=0;
    CommandManager.InvalidateRequerySuggested();
  } }
  /// <summary>
  /// With size 3, the first two calls return true; the third reaches 3, resets value and size to 0
  /// and returns false.
  /// </summary>
  public bool ReportOne() {
    bool upd=true;
    if (++mStepValue>=mStepSize) {
      mStepValue = mStepSize = 0;
      upd=false;
    }
    InvalidateVisual();
    UpdateLayout();
    PX.PumpMessages();
    return upd;
  }
  public void Reset() {
    N=0;
    CommandManager.InvalidateRequerySuggested();
    InvalidateVisual();
  }
  public readonly EGTag[] Steps;
  private readonly FormattedText[] mTxts;
  private readonly int mLeftMargin,mRightMargin;
  private int mStepSize;
  private double mStepValue;
  private IDisposable mBusy;
  private int N=0;
  private const int R=11;
  private readonly Func<EGTag,EGTag,bool> mPred; 
  private static readonly Pen Dark=Brushes.Gray.ToPen(0.7,true);
  /// <summary>
  /// In the query pass the finally mirrors the result onto NextTBCmd, activating or deactivating
  /// it.
  /// </summary>
  private bool GoNext(bool exec) {
    bool fOk=false;
    try { 
      if (N>= Steps.Length-1) return fOk=false;
      if (!exec) return fOk = !AnythingPending && (mPred?.Invoke(Current,Next) ?? true);
      var p=Current;
      ++N;
      if (mStepSize>0 && mStepValue==0) mStepValue=0.000001;
      // Any sub-progress ends when the step advances.
      StepSize=0;
      FireStepChanged(p,Current);
      InvalidateVisual();
      return fOk=true;
    } finally {
      if (!exec) {
        if (NextTBCmd!=ECmd.None) 
          PX.IssueCmd(fOk ? ECmd.ExecuteCommand : ECmd.DeactivateCommand,NextTBCmd);
      }
    }
  }
  /// <summary>
  /// The query pass also updates the Reset toolbar command from CanReset.
  /// </summary>
  private bool GoPrev(bool exec) {
    bool fOk=false;
    try {
      if (N==0) return false;
      if (!exec) return fOk=!AnythingPending && (mPred?.Invoke(Current,Prev) ?? true);
      var p=Current;
    --N;
      FireStepChanged(p,Current);
      InvalidateVisual();
      return fOk=true;
    } finally { 
      if (!exec) {
        if (PrevTBCmd!=ECmd.None) 
          PX.IssueCmd(fOk ? ECmd.ExecuteCommand : ECmd.DeactivateCommand,PrevTBCmd);
        PX.IssueCmd(CanReset ? ECmd.ExecuteCommand : ECmd.DeactivateCommand,ECmd.Reset);
      }
    }
  }
  private void FireStepChanged(EGTag from,EGTag to) {
    // Holds the hourglass and marks the panel busy for the whole handler; the handler clears it
    // through EndBusy when it completes, and commands are requeried.
    mBusy=Hourglass.Here;
    try {
      StepChanged?.Invoke(from,to);
    } catch {
      EndBusy();
      throw;
    }
    // With no subscriber, nothing else would call EndBusy.
    if (StepChanged==null) EndBusy();
  }
  internal void EndBusy() {
    mBusy?.Dispose();
    mBusy=null;
    CommandManager.InvalidateRequerySuggested();
  }
  /// <summary>
  /// Busy while a step handler runs, or while a sub-progress is part way, 0 &lt; value &lt; size.
  /// </summary>
  private bool AnythingPending => mBusy!=null || (mStepValue>0 && mStepValue<mStepSize);
  internal bool CanReset => N!=0 && !AnythingPending;
	protected override void OnRender(DrawingContext dc) {
    double x,y,dx;
    base.OnRender(dc);
    if (Steps.IsBlank()) return;
    x = mLeftMargin+1;
    y = R;
    // Gap between circle starts is the width minus one diameter, both margins and 3, split over
    // Length-1 gaps: width 300, margins 20 and 20 gives 235/3 ≈ 78.3 for four steps.
    dx = (ActualWidth-(2*R+mLeftMargin+mRightMargin+3))/(Steps.Length-1);
    var Light=Brushes.DarkGray;
		for (int n=0;n<Steps.Length;n++) {
      // Steps before the current one are green.
      var cl=(n<N ? Brushes.Green : Light)!;
      double x1=x+dx;
      DrawLabel(n,dc,cl,x+R);
      x += 2*R;
      if (n<Steps.Length-1) {
        // The bar into the current step shows sub-progress: with dx 78, size 4 and value 1, dtx is
        // 19.5, so green reaches x+19.5, a yellow tip runs from x+9.5, and the rest is light.
        if (mStepSize>0 && mStepValue>0 && n==(N-1)) {
          var dtx=dx/mStepSize;
          var x2=x+dtx*mStepValue;
          DrawRect(Brushes.Green,x,x2);
          var x3=x2-Math.Min(10,dtx*3);
          if (x3<x) x3=x;
          DrawRect(Brushes.Yellow,x3,x2);
          DrawRect(Light,x2,x1);
        } else DrawRect(cl,x,x1);
      }
      x=x1;
    }
    void DrawRect(Brush color,double xFrom,double xTo) {
      dc.DrawRectangle(color,Dark,new(new(xFrom,y-2),new Point(xTo,y+2)));
    }
  }

  /// <summary>
  /// The current step is yellow while no sub-progress is shown. On the last step it shows a restart
  /// symbol if RestartAgain is set, otherwise a green check mark. The label under the circle is
  /// bold for the current step.
  /// </summary>
  private void DrawLabel(int n,DrawingContext dc,Brush fill,double x) {
    var txt=(n+1).ToString();
    // Used as the font size of the number inside the circle.
    double dy=R-1;
    double yOff=1;
    double xOff=0;
    if (n==N) {
      if (mStepValue==0) {
        fill=Brushes.Yellow;
        if (n==Steps.Length-1) {
          if (RestartAgain) {
            txt = '⟲'.ToString();
            dy=R+10;
            xOff=-1;
            yOff=-0.5;
          } else {
            fill=Brushes.Green;
            txt = '✔'.ToString();
          }
        }
      }
    }
    var pt=new Point(x,R);
    dc.DrawEllipse(fill,Dark,pt,R,R);
    // Text is black on bright fills and white otherwise; an unknown brightness counts as not
    // bright.
    var it=fill.IsBright() ?? false ? "Black" : "White";
    var ft=UI.MakeFormattedText(txt,Theme.EFont.Std,it+",Bold",dy);
    var ctr=UI.GetExtents(ft).Center;
    pt.Offset(xOff-ctr.X,yOff-ctr.Y);
    dc.DrawText(ft,pt);
    ft=mTxts[n];
    ft.SetFontWeight(n==N ? FontWeights.Bold : FontWeights.Normal);
    pt=new Point(x-ft.Width/2,2*R);
    dc.DrawText(ft,pt);
  }
}
}
}
