/*
 * Shows a PXWizard inside a modal dialog owned by the main window, and the page's Closed event
 * closes the dialog. The Run methods return false for empty input or a cancelled dialog and true
 * otherwise.
 */
using System;
using System.Collections.Generic;

namespace Dradetor;

class WizardDlg : PXWindow
{
	WizardDlg(Enum title) => Init(XLator.XL(title), EFlag.DefaultDlg);

	void SetPage(PXWizard page)
	{
		page.Closed += () => Close();
		Panel.SetMargin(6, 2).Add(page);
	}

	static bool RunPage(Enum title, PXWizard page)
	{
		UI.KillInspectors();
		WizardDlg dlg = new WizardDlg(title) { Owner = PX.MainWin };
		dlg.SetPage(page);
		PX.RunDialog(dlg);
		if (dlg.Cancelled)
			return false;
		return true;
	}

	public static bool RunAddParts(IEnumerable<Layout> lyts)
	{
		if (lyts.IsBlank())
			return false;
		return RunPage(Str.AddPartsToLayout, new AddPartsToLayoutWizard(lyts));
	}

	public static bool RunInteractiveNesting(List<Plannable> all)
	{
		if (all.IsBlank())
			return false;
		return RunPage(Str.InteractiveNesting, new InteractiveNestingWizard(all));
	}
}
