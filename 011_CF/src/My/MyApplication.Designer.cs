namespace CF.My
{
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never), global::System.CodeDom.Compiler.GeneratedCode("MyTemplate", "8.0.0.0")]
    internal class MyApplication : global::Microsoft.VisualBasic.ApplicationServices.WindowsFormsApplicationBase
    {
        private static global::System.Collections.Generic.List<global::System.WeakReference> __ENCList = new global::System.Collections.Generic.List<global::System.WeakReference>();

        [global::System.Diagnostics.DebuggerNonUserCode()]
        private static void __ENCAddToList(object value)
        {
            global::System.Collections.Generic.List<global::System.WeakReference> listLock = __ENCList;
            global::System.Threading.Monitor.Enter(listLock);
            try
            {
                if (__ENCList.Count == __ENCList.Capacity)
                {
                    // Scan for dead items
                    int liveIndex = 0;
                    int index;
                    for (index = 0; index <= __ENCList.Count - 1; index++)
                    {
                        global::System.WeakReference reference = __ENCList[index];
                        if (reference.IsAlive)
                        {
                            if (index != liveIndex)
                                __ENCList[liveIndex] = __ENCList[index];
                            liveIndex += 1;
                        }
                    }
                    __ENCList.RemoveRange(liveIndex, __ENCList.Count - liveIndex);
                    __ENCList.Capacity = __ENCList.Count;
                }

                __ENCList.Add(new global::System.WeakReference(global::System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(value)));
            }
            finally
            {
                global::System.Threading.Monitor.Exit(listLock);
            }
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining | global::System.Runtime.CompilerServices.MethodImplOptions.NoOptimization), global::System.STAThread(), global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced), global::System.Diagnostics.DebuggerHidden()]
        internal static void Main(string[] Args)
        {
            try
            {
                global::System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(global::Microsoft.VisualBasic.ApplicationServices.WindowsFormsApplicationBase.UseCompatibleTextRendering);
            }
            finally
            {
            }
            global::CF.My.MyProject.Application.Run(Args);
        }

        [global::System.Diagnostics.DebuggerStepThrough()]
        public MyApplication() : 
                base(global::Microsoft.VisualBasic.ApplicationServices.AuthenticationMode.Windows)
        {
            __ENCAddToList(this);
            this.IsSingleInstance = true;
            this.EnableVisualStyles = true;
            this.SaveMySettingsOnExit = true;
            this.ShutdownStyle = global::Microsoft.VisualBasic.ApplicationServices.ShutdownMode.AfterMainFormCloses;
        }

        [global::System.Diagnostics.DebuggerStepThrough()]
        protected override void OnCreateMainForm()
        {
            this.MainForm = global::CF.My.MyProject.Forms.Form1;
        }
    }
}
