/*
 * Holds the text, command type and client id that each button returns from GetButtonDescription
 * for the Button base to build its definition from.
 */
using Inventor;

namespace PxInventor.Addin;

public class ButtonDescriptionContainer
{
    public string DisplayName { get; set; }
    public string InternalName { get; set; }
    public CommandTypesEnum CommandType { get; set; }
    public string ClientId { get; set; }
    public string Description { get; set; }
    public string Tooltip { get; set; }
    public ButtonDisplayEnum ButtonDisplayType { get; set; }
}
