/*
 * Navigation element that runs its action when an unmodified arrow key matches its direction: Up,
 * Down, Left for Prev, Right for Next. Only the Up element may be ganged, and a ganged copy takes
 * action and direction from its first member.
 */
using System.Windows.Input;

namespace Dradetor;

public class GNavigate : GElement
{
	[Flags]
	public enum EDir
	{
		Up = 1,
		Down = 8,
		Prev = 2,
		Next = 4,
	}


	//............................................
	public GNavigate(EDir dir, EGTag tag, Action act)
		: base(tag)
	{
		Action = act;
		Dir = dir;
		// Rank is 100 plus the flag value, so Up is 101, Prev 102, Next 104 and Down 108.
		Rank = 100 + (int)dir;
		NoGang = (dir != EDir.Up);
	}

	public GNavigate(IEnumerable<GNavigate> gang)
		: base(gang)
	{
		var nav = (GNavigate)Gang.First();
		Action = nav.Action;
		Dir = nav.Dir;
	}


	//............................................
	public bool KeyWatch(Key key)
	{
		bool hit = false;
		switch (key)
		{
			case Key.Up: hit = (Dir == EDir.Up); break;
			case Key.Down: hit = (Dir == EDir.Down); break;
			case Key.Left: hit = (Dir == EDir.Prev); break;
			case Key.Right: hit = (Dir == EDir.Next); break;

		}//switch
		if (hit && !UI.CtrlPressed && !UI.ShiftPressed && !UI.AltPressed)
		{
			Action();
			return true;
		}
		return false;
	}

	public Action Action
	{ get; private set; }

	public EDir Dir
	{ get; private set; }

}//GNavigate
