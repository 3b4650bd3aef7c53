/*
 * Tests the OK status flag on a status value or a tooling, and stamps or clears a tooling's
 * user-edit marks.
 */
namespace Dradetor; 

public static class ToolingExtensions {
	public static bool OK( this St st) 
		=> st.HasFlag(St.OK);

	public static bool OK(this Tooling? tooling) 
		=> tooling!=null && tooling.Status.HasFlag(St.OK);

	public static void UpdateUserEditedTS( this Tooling tooling, Part part, bool doupdate) {
		if (doupdate) {
			// Clearing below resets only the tooling; part.UserEdited keeps whatever value it had.
			tooling.UserEdited = part.UserEdited = true;
			tooling.TSModified = DB.TSNow;
			tooling.AuthorName = DB.UserName;
			}
		else {
			tooling.UserEdited = false;
			tooling.TSModified = 0;
			tooling.AuthorName = "";
			}
		}
	}
