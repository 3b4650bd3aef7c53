namespace CF.My
{
    [global::Microsoft.VisualBasic.HideModuleName(), global::Microsoft.VisualBasic.CompilerServices.StandardModule(), global::System.CodeDom.Compiler.GeneratedCode("MyTemplate", "8.0.0.0")]
    internal sealed class MyProject
    {
        private readonly static global::CF.My.MyProject.ThreadSafeObjectProvider<global::CF.My.MyComputer> m_ComputerObjectProvider = new global::CF.My.MyProject.ThreadSafeObjectProvider<global::CF.My.MyComputer>();

        [global::System.ComponentModel.Design.HelpKeyword("My.Computer")]
        internal static global::CF.My.MyComputer Computer
        {
            [global::System.Diagnostics.DebuggerHidden()]
            get { return m_ComputerObjectProvider.GetInstance; }
        }

        private readonly static global::CF.My.MyProject.ThreadSafeObjectProvider<global::CF.My.MyApplication> m_AppObjectProvider = new global::CF.My.MyProject.ThreadSafeObjectProvider<global::CF.My.MyApplication>();

        [global::System.ComponentModel.Design.HelpKeyword("My.Application")]
        internal static global::CF.My.MyApplication Application
        {
            [global::System.Diagnostics.DebuggerHidden()]
            get { return m_AppObjectProvider.GetInstance; }
        }

        private readonly static global::CF.My.MyProject.ThreadSafeObjectProvider<global::Microsoft.VisualBasic.ApplicationServices.User> m_UserObjectProvider = new global::CF.My.MyProject.ThreadSafeObjectProvider<global::Microsoft.VisualBasic.ApplicationServices.User>();

        [global::System.ComponentModel.Design.HelpKeyword("My.User")]
        internal static global::Microsoft.VisualBasic.ApplicationServices.User User
        {
            [global::System.Diagnostics.DebuggerHidden()]
            get { return m_UserObjectProvider.GetInstance; }
        }

        [global::Microsoft.VisualBasic.MyGroupCollection("System.Windows.Forms.Form", "Create__Instance__", "Dispose__Instance__", "My.MyProject.Forms")]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        internal sealed class MyForms
        {
            public global::CF.Form1 m_Form1;

            public global::CF.Form1 Form1
            {
                [global::System.Diagnostics.DebuggerNonUserCode()]
                get
                {
                    this.m_Form1 = Create__Instance__(this.m_Form1);
                    return this.m_Form1;
                }
                [global::System.Diagnostics.DebuggerNonUserCode()]
                set
                {
                    if ((object)value != (object)this.m_Form1)
                    {
                        if (value != null)
                            throw new global::System.ArgumentException("Property can only be set to Nothing");
                        this.Dispose__Instance__(ref this.m_Form1);
                    }
                }
            }

            [global::System.Diagnostics.DebuggerHidden()]
            private static T Create__Instance__<T>(T Instance) where T : global::System.Windows.Forms.Form, new()
            {
                bool SetProjectError(global::System.Exception exception)
                {
                    global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(exception);
                    return true;
                }

                if (Instance == null || Instance.IsDisposed)
                {
                    if (m_FormBeingCreated != null)
                    {
                        if (m_FormBeingCreated.ContainsKey(typeof(T)) == true)
                        {
                            throw new global::System.InvalidOperationException(global::Microsoft.VisualBasic.CompilerServices.Utils.GetResourceString("WinForms_RecursiveFormCreate", new string[] { }));
                        }
                    }
                    else
                    {
                        m_FormBeingCreated = new global::System.Collections.Hashtable();
                    }
                    m_FormBeingCreated.Add(typeof(T), null);
                    try
                    {
                        return new T();
                    }
                    catch (global::System.Reflection.TargetInvocationException ex)
                    when (SetProjectError(ex) && (ex.InnerException != null))
                    {
                        string resourceString = global::Microsoft.VisualBasic.CompilerServices.Utils.GetResourceString("WinForms_SeeInnerException", new string[] { ex.InnerException.Message });
                        throw new global::System.InvalidOperationException(resourceString, ex.InnerException);
                    }
                    finally
                    {
                        m_FormBeingCreated.Remove(typeof(T));
                    }
                }
                return Instance;
            }

            [global::System.Diagnostics.DebuggerHidden()]
            private void Dispose__Instance__<T>(ref T instance) where T : global::System.Windows.Forms.Form
            {
                instance.Dispose();
                instance = null;
            }

            [global::System.ThreadStatic()]
            private static global::System.Collections.Hashtable m_FormBeingCreated;

            [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never), global::System.Diagnostics.DebuggerHidden()]
            public MyForms() : base()
            {
            }

            [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
            public override bool Equals(object o)
            {
                return base.Equals(global::System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(o));
            }

            [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
            internal new global::System.Type GetType()
            {
                return typeof(global::CF.My.MyProject.MyForms);
            }

            [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
            public override string ToString()
            {
                return base.ToString();
            }
        }

        private static global::CF.My.MyProject.ThreadSafeObjectProvider<global::CF.My.MyProject.MyForms> m_MyFormsObjectProvider = new global::CF.My.MyProject.ThreadSafeObjectProvider<global::CF.My.MyProject.MyForms>();

        [global::System.ComponentModel.Design.HelpKeyword("My.Forms")]
        internal static global::CF.My.MyProject.MyForms Forms
        {
            [global::System.Diagnostics.DebuggerHidden()]
            get { return m_MyFormsObjectProvider.GetInstance; }
        }

        [global::Microsoft.VisualBasic.MyGroupCollection("System.Web.Services.Protocols.SoapHttpClientProtocol", "Create__Instance__", "Dispose__Instance__", "")]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        internal sealed class MyWebServices
        {
            [global::System.Diagnostics.DebuggerHidden()]
            [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
            public MyWebServices() : base()
            {
            }

            [global::System.Diagnostics.DebuggerHidden()]
            [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
            public override bool Equals(object o)
            {
                return base.Equals(global::System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(o));
            }

            [global::System.Diagnostics.DebuggerHidden()]
            [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            [global::System.Diagnostics.DebuggerHidden()]
            [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
            internal new global::System.Type GetType()
            {
                return typeof(global::CF.My.MyProject.MyWebServices);
            }

            [global::System.Diagnostics.DebuggerHidden()]
            [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
            public override string ToString()
            {
                return base.ToString();
            }

            [global::System.Diagnostics.DebuggerHidden()]
            private static T Create__Instance__<T>(T instance) where T : new()
            {
                if ((object)instance == null)
                {
                    return new T();
                }
                return instance;
            }

            [global::System.Diagnostics.DebuggerHidden()]
            private void Dispose__Instance__<T>(ref T instance)
            {
                instance = default(T);
            }
        }

        private readonly static global::CF.My.MyProject.ThreadSafeObjectProvider<global::CF.My.MyProject.MyWebServices> m_MyWebServicesObjectProvider = new global::CF.My.MyProject.ThreadSafeObjectProvider<global::CF.My.MyProject.MyWebServices>();

        [global::System.ComponentModel.Design.HelpKeyword("My.WebServices")]
        internal static global::CF.My.MyProject.MyWebServices WebServices
        {
            [global::System.Diagnostics.DebuggerHidden()]
            get { return m_MyWebServicesObjectProvider.GetInstance; }
        }

        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never), global::System.Runtime.InteropServices.ComVisible(false)]
        internal sealed class ThreadSafeObjectProvider<T> where T : new()
        {
            [global::System.ThreadStatic()]
            private static T m_ThreadStaticValue;

            internal T GetInstance
            {
                [global::System.Diagnostics.DebuggerHidden()]
                get
                {
                    if ((object)m_ThreadStaticValue == null)
                    {
                        m_ThreadStaticValue = new T();
                    }
                    return m_ThreadStaticValue;
                }
            }

            [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never), global::System.Diagnostics.DebuggerHidden()]
            public ThreadSafeObjectProvider()
            {
            }
        }
    }
}
