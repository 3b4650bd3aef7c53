/*
 * Defines what the host needs from a document editor: name, icon, skins, unit and modified state,
 * plus activation, closing, saving and property editing. The HandleEditCmd extension returns false
 * for every command.
 */
using System.Collections.Generic;

namespace Flux;

public interface IFluxDocEditor : INotifyPropChanged
    {
        bool Diagnostic { get; }
        string DocName { get; set; }
        string DocDescription { get; }
        string DocIcon { get; }
        IList<string> DocSkins { get; }
        string DocSkin { get; set; }
        object Doc { get; }
        void Activate(bool active);
        void Closed();
        void EditProps(int idx);
        bool Modified { get; }
        bool Closing();
        bool Save();
        string SaveAs();
        void StopDiagnostic();
        void Switch(int n);
        EUnit Unit { get; }
    }

/// <summary>
/// The edit commands of an <see cref="IFluxDocEditor"/>.
/// </summary>
public static class FluxDocEditor
{
        /// <summary>
        /// Returns false for every command, and with execute set to true it runs nothing.
        /// </summary>
        public static bool HandleEditCmd(this IFluxDocEditor editor, EEditCmd cmd, bool execute) => false;
}
