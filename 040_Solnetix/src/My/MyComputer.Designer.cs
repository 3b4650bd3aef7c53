namespace Solnetix.My {
    
    /// <summary>
    /// My.Computer of Solnetix.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never), System.CodeDom.Compiler.GeneratedCode("MyTemplate", "11.0.0.0")]
    internal class MyComputer : Microsoft.VisualBasic.Devices.Computer {
        
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never), System.Diagnostics.DebuggerHidden()]
        public MyComputer() : base() {
        }
    }
}
