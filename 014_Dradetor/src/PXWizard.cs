/*
 * Hosts a step wizard: a PXWizardPanel docked beside a BladePanel of result blades, with toolbar
 * commands pushed to the host while the page is mounted. Every step change passes through
 * OnWizardStepChange, which calls the virtual OnNextStep or OnPrevStep and keeps mFrames in line
 * with the blades. A forward step records how many blades it pushed, and stepping back pops that
 * many. Push, Show and UpdateTitle manage the blades, and the static Run methods mount a concrete
 * wizard on the UI stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dradetor;
using Dradetor.Controls;

namespace Dradetor;

public class PXWizard : UserControl
{
	/// <summary>
	/// A stack of blade counts, one per forward step, popped when stepping back.
	/// </summary>
	readonly System.Collections.Generic.List<int> mFrames = [];
	protected readonly System.Collections.Generic.List<ECmd> mCmds = [ECmd.WizNext, ECmd.WizPrev, ECmd.WizReset, ECmd.Find, ECmd.Back];
	/// <summary>
	/// Created once and reused, so the Pop on unload names the same handler that the Pushes
	/// registered.
	/// </summary>
	CmdHandler? mHandler;
	readonly DockPanel Panel;
	protected PXWizardPanel mWizard;
	protected EGTag[] mSteps;
	readonly BladePanel VS = new() { ShowCloseBtn = false };
	readonly string mTitle;
	public string Title => mTitle;

	public PXWizard(string title)
		: this(title, null)
	{
	}

	public PXWizard(string title, EGTag[]? steps)
	{
		if (steps == null)
			steps = [EGTag.First, EGTag.Second, EGTag.Last];
		mSteps = steps;
		mTitle = title;
		Loaded += (a, b) => mWizard.Start();
		Panel = new DockPanel();
		mWizard = new PXWizardPanel(mSteps, OnWizardStepChange)
		{
			NextTBCmd = ECmd.WizNext,
			PrevTBCmd = ECmd.WizPrev,
		}.SetMargin(100, 15);
		Panel.Add(mWizard);
		Panel.Add(VS);
		Content = Panel;
		mWizard.Restarting += OnRestart;
		KeyNotify.Listen(KeyNotify.EClient.TechAgent, KeyWatch);
		Unloaded += (a, b) => KeyNotify.StopListening(KeyWatch);
	}

	public event Action? Closed;

	protected virtual bool KeyWatch(Key key)
	{
		return KeyPressed?.Invoke(key) ?? false;
	}

	protected event Func<Key, bool>? KeyPressed;

	protected virtual bool OnCommand(ECmd cmd, object[]? args)
	{
		switch (cmd)
		{
			case ECmd.WizNext:
				mWizard.Step(1);
				return true;
			case ECmd.WizPrev:
				mWizard.Step(-1);
				return true;
			case ECmd.Back:
				// While a next step remains, leaving needs confirmation; declining keeps the
				// wizard open and still reports the command as handled.
				if (mWizard.Next != EGTag.None) {
					if (!Hook.Ask(XLator.XL(Str.Question_ReallyQuit), XLator.XL(Str.Discard_WorkMsg)))
						return true;
				}
				UI.PopStack(VS);
				return true;
			case ECmd.WizReset:
				mWizard.Reset();
				return true;
		}
		return false;
	}

	/// <summary>
	/// Demo steps that each push one placeholder blade; with apply false they only answer whether
	/// the step may be entered.
	/// </summary>
	protected virtual async Task<bool> OnNextStep(EGTag to, bool apply)
	{
		switch (to)
		{
			case EGTag.First:
				if (!apply)
					return true;
				RemoveCmd(ECmd.WizReset);
				Push(new Border(), Str.BlankStr, 1);
				await Task.Delay(0);
				return true;
			case EGTag.Second:
				if (!apply) {
					mWizard.StepProgressSize = 1;
					return true;
				}
				mWizard.StepProgressSize = 50;
				Push(new Border(), Str.BlankStr, 2);
				for (var i = 0; i < 50; i++)
					mWizard.ReportOne();
				return true;
			case EGTag.Last:
				if (!apply)
					return true;
				Push(new Border(), Str.BlankStr, 3);
				mWizard.CanRestart = mWizard.IterationNumber < 2;
				return true;
		}
		return false;
	}

	protected virtual bool OnPrevStep(EGTag to)
	{
		return true;
	}

	protected virtual void OnRestart()
	{
		VS.Clear();
		// Both are cleared together so the frame counts keep matching the blades.
		mFrames.Clear();
	}

	/// <summary>
	/// Resends the whole command array, not a delta; a command already present is ignored.
	/// </summary>
	protected void AddCmd(ECmd cmd)
	{
		if (mCmds.Contains(cmd))
			return;
		mCmds.Add(cmd);
		PX.IssueCmd(ECmd.Push, [mCmds.ToArray(), mHandler ?? (mHandler = new CmdHandler(OnCommand))]);
	}

	protected void EnableCmd(ECmd cmd, bool enable = true)
	{
		if (!mCmds.Contains(cmd))
			return;
		PX.IssueCmd(enable ? ECmd.Enable : ECmd.Disable, [cmd]);
	}

	protected void RemoveCmd(ECmd cmd)
	{
		if (!mCmds.Contains(cmd))
			return;
		mCmds.Remove(cmd);
		PX.IssueCmd(ECmd.Push, [mCmds.ToArray(), mHandler ?? (mHandler = new CmdHandler(OnCommand))]);
	}

	/// <summary>
	/// Wraps elem once in a DockPanel with an optional Markdown title and caches that panel in
	/// elem.Tag; pushing an element that is already shown only rewrites its title.
	/// </summary>
	protected void Push(FrameworkElement elem, Str title, int count = 0)
	{
		void OnContainerUnloaded(object sender, System.Windows.RoutedEventArgs i)
		{
			// Dropping the Tag links here makes a later Push of the same element build a fresh
			// container.
			var panel = (DockPanel)sender;
			panel.Children.OfType<FrameworkElement>().ForEach(x => x.Tag = null);
			panel.Children.Clear();
			panel.Unloaded -= OnContainerUnloaded;
		}
		if (elem.Tag is not DockPanel sp)
		{
			sp = new DockPanel();
			if (title != default)
			{
				var ttl = $"*{XLator.XL(title)}*";
				if (count > 0)
					ttl += $"  `{count}`";
				sp.Add(new Border
				{
					Child = Markdown.Render(ttl)
				}.SetMargin(2));
			}
			sp.Add(elem);
			BladePanel.SetBladeWidth(sp, BladePanel.GetBladeWidth(elem));
			elem.Tag = sp;
		}
		if (!VS.Contains(sp))
		{
			VS.Push(sp);
			sp.Unloaded += OnContainerUnloaded;
		}
		else
		{
			UpdateTitle(elem, title, $"{count}");
		}
	}

	protected void Show(FrameworkElement elem)
	{
		if (elem.Tag is not DockPanel sp)
			return;
		VS.Show(sp);
	}

	protected void BlankPage()
	{
		var spacer = new Border();
		BladePanel.SetBladeWidth(spacer, 0);
		VS.Push(spacer);
	}

	/// <summary>
	/// Replaces the header Border that Push placed first in the container; elements that were never
	/// pushed are ignored.
	/// </summary>
	protected void UpdateTitle(FrameworkElement elem, Str title, string text)
	{
		if (elem.Tag is not DockPanel sp)
			return;
		var ttl = $"*{XLator.XL(title)}*";
		if (!StringExtensions.IsBlank(text))
			ttl += "  `" + text + "`";
		var md = Markdown.Render(ttl);
		DockPanel.SetDock(md, Dock.Top);
		((Border)sp.Children[0]).Child = md;
	}

	async Task<bool> OnWizardStepChange(EGTag from, EGTag to, bool apply)
	{
		if (to == EGTag.Close)
		{
			if (apply)
			{
				Closed?.Invoke();
				UI.PopStack(VS);
			}
			return true;
		}
		var result = false;
		// Query only: entering the next step defers to OnNextStep, and going back is allowed only
		// after a recorded forward step.
		if (!apply) {
			if (to == mWizard.Next)
				return await OnNextStep(to, apply);
			return mFrames.Count > 0;
		}
		// VS.Count is sampled before OnNextStep, so the difference is what this step pushed; for
		// example, 2 blades before and 3 after records 1.
		var nFrames = VS.Count;
		if (from == mWizard.Prev)
		{
			result = await OnNextStep(to, apply);
			mFrames.Add(VS.Count - nFrames);
			// Reset is withdrawn on the final step unless the hook allowed a restart.
			if (to == mSteps.Final() && !mWizard.CanRestart)
				RemoveCmd(ECmd.WizReset);
		}
		else if (from == mWizard.Next)
		{
			var last = mFrames.RemoveLast();
			if (last > 0)
			{
				Enumerable.Range(0, last).ForEach(_ => VS.Pop());
				PX.PumpMessages();
			}
			result = OnPrevStep(to);
		}
		return result;
	}

	/// <summary>
	/// The Pop tied to Unloaded undoes the command Push made here.
	/// </summary>
	static void MountPage(PXWizard page)
	{
		UI.KillInspectors();
		UI.PushStack(page.VS);
		PX.IssueCmd(ECmd.Push, [page.mCmds.ToArray(), page.mHandler ?? (page.mHandler = new CmdHandler(page.OnCommand))]);
		page.Unloaded += (a, b) => PX.IssueCmd(ECmd.Pop, [page.mHandler ?? (page.mHandler = new CmdHandler(page.OnCommand))]);
	}

	public static void RunAddParts(IEnumerable<Layout> lyts)
	{
		// Empty input mounts nothing.
		if (lyts.IsBlank())
			return;
		MountPage(new AddPartsToLayoutWizard(lyts));
	}
	public static void AdaptLayouts(IEnumerable<Layout> lyts)
	{
		if (lyts.IsBlank())
			return;
		MountPage(new AdaptCompactWizard(lyts));
	}

	public static void RunInteractiveNesting(List<Plannable> all)
	{
		if (all.IsBlank())
			return;
		MountPage(new InteractiveNestingWizard(all));
	}

	public static void NestAssembly(Assy assy)
	{
		MountPage(new AssyNestingWizard(assy));
	}
}
