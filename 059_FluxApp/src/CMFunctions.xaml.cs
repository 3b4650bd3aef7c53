/*
 * Edits four numbered functions stored in the machine's Extra dictionary under "CMFunc1" to
 * "CMFunc4", each as one string: a state character ('-' for disabled, else a digit) followed by
 * the name. The constructor finds each row's check box, text box and combo box by name and fills
 * them from that string. Each handler rewrites only its part through SetCMFEncoding, which sets
 * the dirty flag when the stored value changes. Run shows the dialog modally and returns that
 * flag.
 */
using System.Windows;
using System.Windows.Controls;


namespace Flux.App;


public partial class CMFunctions : Window
{
	private CheckBox[] mEnable = new CheckBox[4];
	private TextBox[] mName = new TextBox[4];
	private ComboBox[] mState = new ComboBox[4];
	private bool mDirty;
	private BendMachine mMC;


	public CMFunctions(Window owner, BendMachine bmc)
	{
		Owner = owner;
		mMC = bmc;
		InitializeComponent();
		ALib.InitWindow(this, FXWindow.EFlag.Dialog);

		cOK.Click += (s, e) => Close();

		string[] states = [4014.XL(), 4015.XL()];

		for (int i = 1; i <= 4; i++)
		{
			string s = GetCMFEncoding(i);
			// A leading '-' disables the row, and any other first character enables it.
			bool b = s[0] != '-';
			var cEnable = mEnable[i - 1] = this.GetField<CheckBox>($"Enable{i}");
			cEnable.IsChecked = b;
			cEnable.Checked += OnEnableChanged;
			cEnable.Unchecked += OnEnableChanged;

			var cName = mName[i - 1] = this.GetField<TextBox>($"Name{i}");
			cName.Text = s[1..];
			cName.IsEnabled = b;
			cName.TextChanged += OnNameChanged;

			var cState = mState[i - 1] = this.GetField<ComboBox>($"State{i}");
			cState.ItemsSource = states;
			// '0' gives index 0 and '1' gives 1; '-' gives -3 and clamps to 0.
			cState.SelectedIndex = (s[0] - '0').Clamp(0, 1);
			cState.IsEnabled = b;
			cState.SelectionChanged += OnStateChanged;
		}
	}


	private void OnStateChanged(object sender, SelectionChangedEventArgs e)
	{
		var cState = (ComboBox)sender;
		if (cState.IsEnabled)
		{
			string name = cState.Name;
			// The last character of the control name is the row number, so "State3" gives 3.
			int n = name[^1..].ToInt();
			int k = cState.SelectedIndex.Clamp(0, 1);
			char[] cmf = GetCMFEncoding(n).ToCharArray();
			cmf[0] = (char)('0' + k);
			SetCMFEncoding(n, new(cmf));
		}
	}

	private void OnNameChanged(object sender, TextChangedEventArgs e)
	{
		var cName = (TextBox)sender;
		string name = cName.Name;
		int n = name[^1..].ToInt();
		string s = cName.Text;

		// A name shorter than two characters is marked red and is not stored.
		if (s.IsBlank() || s.Length < 2)
		{
			cName.Background = FBrush.CtrlErrBgrd;
			return;
		}
		cName.Background = FBrush.CtrlBgrd;

		string cmf = GetCMFEncoding(n);
		SetCMFEncoding(n, cmf[0] + s);
	}

	string GetCMFEncoding(int n)
	{
		string s = mMC.Extra.SafeGet($"CMFunc{n}", $"-CMF_{n}");
		// A stored value shorter than two characters falls back to the disabled default, so s[0]
		// and s[1..] are always valid.
		if (s.Length < 2)
		{
			s = $"-CMF_{n}";
		}
		return s;
	}

	void SetCMFEncoding(int n, string value)
	{
		if (value != GetCMFEncoding(n))
		{
			mMC.Extra[$"CMFunc{n}"] = value;
			mDirty = true;
		}
	}

	public bool Changed => mDirty;


	private void OnEnableChanged(object sender, RoutedEventArgs e)
	{
		var cEnable = (CheckBox)sender;
		bool b = cEnable.IsChecked ?? false;
		string name = cEnable.Name;
		int n = name[^1..].ToInt();
		char[] cmf = GetCMFEncoding(n).ToCharArray();
		cmf[0] = b ? '1' : '-';
		SetCMFEncoding(n, new(cmf));
		mName[n - 1].IsEnabled = mState[n - 1].IsEnabled = b;
		// Disabling sets index 0, but the disabled combo box ignores that event, so the '-' stays.
		mState[n - 1].SelectedIndex = b ? 1 : 0;
	}

	public static bool Run(Window owner, BendMachine bmc)
	{
		var wnd = new CMFunctions(owner, bmc);
		wnd.ShowDialog();
		return wnd.Changed;
	}
}
