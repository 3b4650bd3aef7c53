/*
 * Adapts Act.SlidingTimer to a WPF DispatcherTimer. The action runs once, after the set delay
 * passes with no Slide call. It is queued on the timer's dispatcher.
 */
using System;
using System.Windows.Threading;

namespace Dradetor {
  /// <summary>
  /// This is used by Act.SlidingTimer class, when a ui timer instance is needed
  /// </summary>
  internal class SlidingTimer : Act.SlidingTimer {
    private DispatcherTimer mTimer;

    #region Life

    public SlidingTimer(Action act, int ms, Dispatcher disp = null) : base(act) {
      Init(ms, disp);
    }

    public SlidingTimer(Action<object> act, object arg, int ms, Dispatcher disp = null) : base(act, arg) {
      Init(ms, disp);
    }

    private void Init(int ms, Dispatcher disp) {
      // Stores the requested delay before clamping, so a zero or negative value is kept in mDelay.
      mDelay = ms;

      // Clamps the delay so the timer interval is at least 1 ms.
      if(ms <= 0) ms = 1;

      if(disp == null)
        disp = PX.MainWin.Dispatcher;

      // Background priority lets the tick wait until higher-priority dispatcher work, such as
      // input and rendering, is done.
      mTimer = new DispatcherTimer(DispatcherPriority.Background,
        disp)
      {
        Interval = TimeSpan.FromMilliseconds(ms)
      };

      mTimer.Tick += Timer_Tick;

      // The countdown starts as soon as the timer is constructed.
      Start();
    }
    #endregion

    #region Overrides

    public override void Fire() {
      SlideCount = 0;
      if(mHasArgs)
        mTimer.Dispatcher.BeginInvoke(mAct, Arg);
      else
        mTimer.Dispatcher.BeginInvoke(mAct);
    }

    /// <summary>
    /// Restarting the timer resets the countdown. With 300 ms, a Slide at 200 ms pushes the tick to
    /// 500 ms.
    /// </summary>
    public override void Slide() {
      lock(_sync) {
        SlideCount++;
        mTimer.Stop();
        mTimer.Start();
      }
    }

    public override void Start() {
      lock(_sync) mTimer.Start();
    }

    public override void Stop() {
      lock(_sync) {
        base.Stop();

        mTimer.Stop();
        mTimer.Tick -= Timer_Tick;
      }
    }
    #endregion

    /// <summary>
    /// Stop runs before Fire and unhooks Timer_Tick, so each timer fires at most once.
    /// </summary>
    private void Timer_Tick(object sender, EventArgs e) {
      Stop();
      Fire();
    }
  }
}
