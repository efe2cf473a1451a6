/*
 * Exposes the Visual Basic My.Computer, My.Application and My.User objects, plus My.WebServices
 * through a fourth provider, as static properties. Each property reads GetInstance from its own
 * ThreadSafeObjectProvider. That provider builds the object with its parameterless constructor the
 * first time a given thread asks, then hands that same object back to that thread afterwards.
 * Threads never share an instance, so no locking is used.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace My {
    /// <summary>
    /// Class MyProject.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("MyTemplate", "14.0.0.0")]
    [global::Microsoft.VisualBasic.CompilerServices.StandardModuleAttribute()]
    [global::Microsoft.VisualBasic.HideModuleNameAttribute()]
    internal sealed partial class MyProject {
        /// <summary>
        /// The providers hold no instance data of their own. The cached object lives in a static
        /// field of the closed generic type, so two providers for the same T would return the same
        /// per-thread object.
        /// </summary>
        private static readonly ThreadSafeObjectProvider<MyComputer> m_ComputerObjectProvider = new ThreadSafeObjectProvider<MyComputer>();
        
        private static readonly ThreadSafeObjectProvider<MyApplication> m_AppObjectProvider = new ThreadSafeObjectProvider<MyApplication>();
        
        private static readonly ThreadSafeObjectProvider<global::Microsoft.VisualBasic.ApplicationServices.User> m_UserObjectProvider = new ThreadSafeObjectProvider<global::Microsoft.VisualBasic.ApplicationServices.User>();
        
        /// <summary>
        /// Read only by the WebServices property, which is declared alongside MyWebServices.
        /// </summary>
        private static readonly ThreadSafeObjectProvider<MyWebServices> m_MyWebServicesObjectProvider = new ThreadSafeObjectProvider<MyWebServices>();
        
        [global::System.ComponentModel.Design.HelpKeywordAttribute("My.Computer")]
        internal static MyComputer Computer {
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            get {
                return m_ComputerObjectProvider.GetInstance;
            }
        }
        
        [global::System.ComponentModel.Design.HelpKeywordAttribute("My.Application")]
        internal static MyApplication Application {
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            get {
                return m_AppObjectProvider.GetInstance;
            }
        }

        [global::System.ComponentModel.Design.HelpKeywordAttribute("My.User")]
        internal static global::Microsoft.VisualBasic.ApplicationServices.User User {
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            get {
                return m_UserObjectProvider.GetInstance;
            }
        }
        
        [EditorBrowsable(EditorBrowsableState.Never)]
        [ComVisible(false)]
        internal sealed class ThreadSafeObjectProvider<T> where T : new() {
            /// <summary>
            /// ThreadStatic gives every thread its own copy of this field, starting at default(T).
            /// That is null for the class types used here.
            /// </summary>
            [global::System.ThreadStatic()]
            private static T m_ThreadStaticValue;
            
            internal T GetInstance {
                [global::System.Diagnostics.DebuggerHiddenAttribute()]
                get {
                    // The first read on a thread constructs T; later reads on that thread return
                    // the cached object.
                    if ((m_ThreadStaticValue == null)) {
                        m_ThreadStaticValue = new T();
                    }
                    return m_ThreadStaticValue;
                }
            }
            
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            [EditorBrowsable(EditorBrowsableState.Never)]
            public ThreadSafeObjectProvider() {
            }
        }
    }
}
